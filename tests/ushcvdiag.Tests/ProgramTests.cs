/*
 * Each test starts the built program as a child process, waits for it, and then checks its exit
 * code, its combined console output, the CVStatus.log it writes and the messages left in the
 * outbox. Start builds the environment and Finish waits and fills output. Run joins the two for
 * option-driven runs. Window tests first run /status so that a log exists, then start with no
 * options and click buttons with xdotool. Expected codes are 29 for failed calibration, 30 for a
 * failed send and 31 for an unneeded logging switch or empty log folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ushcvdiag.Tests
{
	/// <summary>
	/// Runs the built ushcvdiag.exe under mono as a user would, each test in its own temp
	/// folder (log directory, registry, mail outbox), with the stand-ins of stubs/ on PATH and LD_LIBRARY_PATH.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Climbs five levels from the test output directory to reach the stubs folder.
		/// </summary>
		private static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets a fresh GUID-named folder.
		/// </summary>
		private readonly string temp = Path.Combine(Path.GetTempPath(), "ushcvdiag-" + Guid.NewGuid().ToString("N"));

		private readonly string logDir;

		private readonly string outbox;

		private string output;

		public ProgramTests()
		{
			// Only a path here. The tests expect the program to create CVLogs under TMPDIR and use
			// its existence to tell whether logging was ever enabled.
			logDir = Path.Combine(temp, "CVLogs");
			outbox = Path.Combine(temp, "outbox");
			// Creating the outbox also creates temp, which Dispose relies on when it deletes the
			// folder.
			Directory.CreateDirectory(outbox);
		}

		public void Dispose()
		{
			Directory.Delete(temp, true);
		}

		private Process Start(string args, params string[] env)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ushcvdiag.exe") + "\" " + args);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.EnvironmentVariables["TMPDIR"] = temp;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
			start.EnvironmentVariables["MAPI_OUTBOX"] = outbox;
			start.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			start.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
			// env holds name, value pairs, so an odd count throws here.
			for (int i = 0; i < env.Length; i += 2)
			{
				// Applied after the defaults, so a pair can override them, as the failed-send test
				// does with MAPI_OUTBOX.
				start.EnvironmentVariables[env[i]] = env[i + 1];
			}
			return Process.Start(start);
		}

		private int Finish(Process process)
		{
			// A window that never closes is killed so the test does not hang, and the assert then
			// fails.
			bool exited = process.WaitForExit(60000);
			if (!exited)
			{
				process.Kill();
			}
			Assert.True(exited, "the program did not close by itself");
			output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			return process.ExitCode;
		}

		private static void Click(string name)
		{
			// Waits for a visible window whose title is exactly name, then clicks 10,10 inside it.
			Process xdotool = Process.Start("xdotool", "search --sync --onlyvisible --name \"^" + name + "$\" mousemove --window %1 10 10 click 1");
			Assert.True(xdotool.WaitForExit(30000), "no button " + name);
		}

		private void ClickInWindowAfterStatus(string name)
		{
			// This run writes the status log, giving Open and Send a file to work with.
			Run("/status");
			Process program = Start("");
			Click(name);
			Click("Exit");
			Assert.Equal(0, Finish(program));
		}

		private string OutboxMessage()
		{
			return File.ReadAllText(Directory.GetFiles(outbox).Single());
		}

		private int Run(string args, params string[] env)
		{
			return Finish(Start(args, env));
		}

		[Fact]
		public void CommandLineRunClosesByItself()
		{
			// The mixed case and dash check option normalisation, and the output becomes the
			// failure message.
			Assert.True(0 == Run("-STATUS"), output);
		}

		[Fact]
		public void BadOptionsExitOneWithUsage()
		{
			Assert.Equal(1, Run("/status /bogus"));
			Assert.Contains("usage:", output);
			Assert.Equal(1, Run("/email:"));
			// Neither run got past option parsing, so no log folder exists.
			Assert.False(Directory.Exists(logDir));
		}

		[Fact]
		public void StatusAppendsVersionBlocks()
		{
			// The assertions show each version line indented three spaces and a blank line closing
			// each block. "A\nB" gives "   A\n   B\n\n", and an empty version gives no lines.
			Assert.Equal(0, Run("/status", "CV_STUB_VERSION", "A\\nB"));
			Run("/status", "CV_STUB_VERSION", "C\\n");
			Run("/status", "CV_STUB_VERSION", "");
			Run("/status", "CV_STUB_ABSENT", "1");
			string log = File.ReadAllText(Path.Combine(logDir, "CVStatus.log"));
			Assert.Contains("ControlVault Status: Ready\nControlVault Version String:\n   A\n   B\n\n", log);
			Assert.Contains("Version String:\n   C\n\n", log);
			Assert.Contains("ControlVault Status: Ready\nControlVault Version String:\n\n", log);
			Assert.EndsWith("ControlVault Status: Not Found\nControlVault Version String:\n\n", log);
		}

		[Fact]
		public void CalibrateExitCodes()
		{
			Assert.Equal(0, Run("/calibrate"));
			// An absent device and a failing calibrate status both give 29.
			Assert.Equal(29, Run("/calibrate", "CV_STUB_ABSENT", "1"));
			Assert.Equal(29, Run("/calibrate", "CV_STUB_CALIBRATE", "5"));
		}

		[Fact]
		public void LoggingSwitchesOnlyFromTheOtherState()
		{
			// Logging starts disabled, so asking for the current state exits 31.
			Assert.Equal(31, Run("/disablelog"));
			Assert.Equal(0, Run("/enablelog"));
			Assert.True(Directory.Exists(logDir));
			Assert.Equal(31, Run("/enablelog"));
			Assert.Equal(0, Run("/disablelog"));
			Assert.Equal(31, Run("-DisableLog"));
		}

		[Fact]
		public void OpenShowsLogDirectoryInFileBrowser()
		{
			ClickInWindowAfterStatus("Open");
			Assert.Contains(logDir + "\n", output);
			Assert.Contains("CVStatus.log", output);
		}

		[Fact]
		public void EmailMailsLogFilesToAddress()
		{
			Assert.Equal(0, Run("/status /email:a@example.org"));
			string message = OutboxMessage();
			// The command-line address is sent with an SMTP: prefix.
			Assert.StartsWith("To: SMTP:a@example.org\nSubject: CV Diag Logs\n", message);
			Assert.Contains("Attachment: " + Path.Combine(logDir, "CVStatus.log"), message);
		}

		[Fact]
		public void EmailFailsWithEmptyLogDirectoryOrFailedSend()
		{
			// /enablelog leaves an empty log folder, so there is nothing to mail and the run exits
			// 31.
			Assert.Equal(31, Run("/enablelog /email:a@example.org"));
			// Pointing the outbox at a missing folder makes the send fail with 30.
			Assert.Equal(30, Run("/status /email:a@example.org", "MAPI_OUTBOX", Path.Combine(temp, "missing")));
			Assert.Empty(Directory.GetFiles(outbox));
		}

		[Fact]
		public void SendFromWindowUsesComposeDialog()
		{
			ClickInWindowAfterStatus("Send");
			string message = OutboxMessage();
			// A send from the window has no address, so it goes through the compose dialog.
			Assert.StartsWith("To: (compose dialog)\nSubject: CV Diag Logs\n", message);
		}
	}
}
