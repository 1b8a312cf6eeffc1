/*
 * Reads the command-line options into public static flags, then runs Form1 and returns whatever
 * Environment.ExitCode holds once the window closes. Because Main sets every flag before
 * Application.Run starts, the flags are fixed for the whole run. The file also declares the device
 * library entry points, Simple MAPI send-mail interop types and a device-open helper.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using std;
using ushcvdiag;

internal class Module1
{
	public static bool gcvdCommandLine;

	public static bool gcvdStatus;

	public static bool gcvdEnableLogging;

	public static bool gcvdDisableLogging;

	public static bool gcvdHaveEmailAddr;

	public static bool gcvdCalibrate;

	public static string gcvdEmailAddr;

	public static uint gUshReturnCode;

	[DllImport("cv")]
	public static extern uint cv_open(out uint handle);

	[DllImport("cv")]
	public static extern uint cv_close(uint handle);

	[DllImport("cv")]
	public static extern uint cv_fingerprint_calibrate(uint handle);

	[DllImport("cv")]
	public static extern uint cv_get_version(uint handle, StringBuilder buffer, uint size);

	/// <summary>
	/// Simple MAPI, from the mail client. Returns 0 when the message was handed over.
	/// </summary>
	[DllImport("mapi32", CharSet = CharSet.Ansi)]
	public static extern uint MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, uint flags, uint reserved);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public class MapiMessage
	{
		public uint ulReserved;
		public string lpszSubject;
		public string lpszNoteText;
		public string lpszMessageType;
		public string lpszDateReceived;
		public string lpszConversationID;
		public uint flFlags;
		public IntPtr lpOriginator;
		public uint nRecipCount;
		public IntPtr lpRecips;
		public uint nFileCount;
		public IntPtr lpFiles;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct MapiRecipDesc
	{
		public uint ulReserved;
		public uint ulRecipClass;
		public string lpszName;
		public string lpszAddress;
		public uint ulEIDSize;
		public IntPtr lpEntryID;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct MapiFileDesc
	{
		public uint ulReserved;
		public uint flFlags;
		public uint nPosition;
		public string lpszPathName;
		public string lpszFileName;
		public IntPtr lpFileType;
	}

	/// <summary>
	/// Opens a device session and returns its handle, or 0 when the open fails.
	/// </summary>
	public static uint ushOpenDevice()
	{
		uint handle;
		// Any nonzero status from cv_open counts as failure and is reported as handle 0.
		if (cv_open(out handle) != 0u)
		{
			return 0u;
		}
		return handle;
	}

	public unsafe static void ushCopyNativeValue(PointerCopyB* destination, PointerCopyB* source)
	{
		// Copies exactly one struct's worth of bytes, so both pointers must address at least
		// sizeof(PointerCopyB) bytes.
		Buffer.MemoryCopy(source, destination, sizeof(PointerCopyB), sizeof(PointerCopyB));
	}

	public unsafe static void ushCopyNativeValue(PointerCopyA* destination, PointerCopyA* source)
	{
		Buffer.MemoryCopy(source, destination, sizeof(PointerCopyA), sizeof(PointerCopyA));
	}

	/// <summary>
	/// Options: /status /enablelog /disablelog /email:ADDRESS /calibrate, any case, '-' for '/'.
	/// Any option runs the window in command-line mode; an unknown one exits 1 with no window.
	/// </summary>
	[STAThread]
	public static int Main(string[] args)
	{
		foreach (string arg in args)
		{
			// The lowercased copy is used only for matching, so the address taken from arg keeps
			// its original case.
			string option = arg.ToLowerInvariant();
			if (option.StartsWith("-"))
			{
				// For example, "-Status" becomes "/status", so both prefixes reach the same
				// comparisons.
				option = "/" + option.Substring(1);
			}
			if (option == "/status")
			{
				gcvdStatus = true;
			}
			else if (option == "/enablelog")
			{
				gcvdEnableLogging = true;
			}
			else if (option == "/disablelog")
			{
				gcvdDisableLogging = true;
			}
			else if (option == "/calibrate")
			{
				gcvdCalibrate = true;
			}
			else if (option.StartsWith("/email:") && option.Length > 7)
			{
				gcvdEmailAddr = arg.Substring(7);
				gcvdHaveEmailAddr = true;
			}
			else
			{
				Console.Error.WriteLine("usage: ushcvdiag [/status] [/enablelog] [/disablelog] [/email:ADDRESS] [/calibrate]");
				// Returns before Application.Run, so no window opens even if earlier options were
				// valid.
				return 1;
			}
			// Reached only after a recognised option, so with no arguments the window runs
			// interactively.
			gcvdCommandLine = true;
		}
		Application.Run(new Form1());
		return Environment.ExitCode;
	}
}
