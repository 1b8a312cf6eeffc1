/*
 * A diagnostic window for a device opened through Module1. It shows the device's status and
 * version, switches a registry Logging flag, opens or mails the log directory, and calibrates the
 * fingerprint sensor. When Module1 flags a command-line run, Load clicks the requested buttons in
 * a fixed order and then Exit. Failures go to Environment.ExitCode: 31 when a requested button is
 * disabled, 30 when sending fails, 29 when calibration fails and 2 when calibration is canceled.
 * ushUpdateButtons must run after every state change, because the buttons' Enabled flags gate both
 * the window and the command-line path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ushcvdiag
{
	public partial class Form1 : Form
	{
		private TextBox textBoxStatus;

		private TextBox textBoxVersion;

		private Label labelStatus;

		private Label labelVersion;

		private GroupBox groupBoxDisplay;

		private Button buttonStatus;

		private Button buttonEnable;

		private Button buttonDisable;

		private Button buttonCalibrate;

		private Button buttonExit;

		private GroupBox groupBoxLogs;

		private Label labelLogDir;

		private Button buttonSend;

		private TextBox textBoxLogDir;

		private GroupBox groupBoxUtilities;

		private Button buttonOpen;

		private TextBox textBoxMessage;

		/// <summary>
		/// Name of the status log that ushUpdateStatus appends to inside logDir.
		/// </summary>
		private static string logFileName = "CVStatus.log";

		/// <summary>
		/// The log directory sits under the user's temp path, so it can differ from one account to
		/// another.
		/// </summary>
		private static string logDir = Path.Combine(Path.GetTempPath(), "CVLogs");

		/// <summary>
		/// Full key path including the hive, in the form Registry.GetValue and Registry.SetValue
		/// expect.
		/// </summary>
		private static string regKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ushcvdiag";

		private System.ComponentModel.Container components;

		public Form1()
		{
			this.InitializeComponent();
			// The controls exist only after InitializeComponent, and the buttons get their state
			// here before Load runs ushCheckCommandLine, which reads their Enabled flags.
			this.textBoxLogDir.Text = logDir;
			this.ushUpdateButtons();
		}

		/// <summary>
		/// Enable Log only while logging is off, Disable Log only while it is on, Open only while
		/// the log directory exists, Send only while it holds a file.
		/// </summary>
		private void ushUpdateButtons()
		{
			// A DWORD comes back as a boxed int, so logging counts as on only when the value is
			// exactly 1; a missing value yields the default 0, and a missing key yields null, so
			// both read as off.
			bool logging = 1.Equals(Registry.GetValue(regKey, "Logging", 0));
			this.buttonEnable.Enabled = !logging;
			this.buttonDisable.Enabled = logging;
			this.buttonOpen.Enabled = Directory.Exists(logDir);
			// The && stops GetFiles from running on a directory that does not exist.
			this.buttonSend.Enabled = this.buttonOpen.Enabled && Directory.GetFiles(logDir).Length > 0;
		}

		private void DisposeComponents()
		{
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The finally still runs the base disposal if disposing the components throws.
				try
				{
					this.DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		/// <summary>
		/// Writes a header, then each line of verStr indented by three spaces, then a blank line.
		/// For "A\nB", the first pass writes "   A" and moves start to 2; the second finds no '\n',
		/// writes "   B" and stops. A trailing '\n' produces no empty line, and an empty verStr
		/// writes only the header and the blank line.
		/// </summary>
		private void ushWriteVersion(StreamWriter sw, string verStr)
		{
			int start = 0;
			sw.WriteLine("ControlVault Version String:");
			if (0 < verStr.Length)
			{
				do
				{
					int end = verStr.IndexOf('\n', start);
					if (end < 0)
					{
						end = verStr.Length;
					}
					sw.WriteLine(string.Concat("   ", verStr.Substring(start, end - start)));
					start = end + 1;
				}
				while (start < verStr.Length);
			}
			sw.WriteLine();
		}

		private void ushCheckCommandLine()
		{
			if (Module1.gcvdCommandLine)
			{
				// Status runs first, so its log file exists and Send is enabled before the Send
				// step checks it.
				if (Module1.gcvdStatus)
				{
					this.buttonStatus.PerformClick();
					Module1.gcvdStatus = false;
				}
				if (Module1.gcvdEnableLogging)
				{
					if (!this.buttonEnable.Enabled)
					{
						// Asking to enable logging while it is already on, or for any other
						// disabled button, is reported only through this exit code.
						Environment.ExitCode = 31;
					}
					else
					{
						this.buttonEnable.PerformClick();
					}
					Module1.gcvdEnableLogging = false;
				}
				if (Module1.gcvdDisableLogging)
				{
					if (!this.buttonDisable.Enabled)
					{
						Environment.ExitCode = 31;
					}
					else
					{
						this.buttonDisable.PerformClick();
					}
					Module1.gcvdDisableLogging = false;
				}
				if (Module1.gcvdHaveEmailAddr)
				{
					if (!this.buttonSend.Enabled)
					{
						Environment.ExitCode = 31;
					}
					else
					{
						this.buttonSend.PerformClick();
					}
					Module1.gcvdHaveEmailAddr = false;
				}
				if (Module1.gcvdCalibrate)
				{
					if (!this.buttonCalibrate.Enabled)
					{
						Environment.ExitCode = 31;
					}
					else
					{
						this.buttonCalibrate.PerformClick();
					}
					Module1.gcvdCalibrate = false;
				}
				// A command-line run always ends by closing the window, whether or not the earlier
				// steps succeeded.
				this.buttonExit.PerformClick();
				Module1.gcvdCommandLine = false;
			}
		}

		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(Form1));
			this.textBoxStatus = new TextBox();
			this.textBoxVersion = new TextBox();
			this.labelStatus = new Label();
			this.labelVersion = new Label();
			this.groupBoxDisplay = new GroupBox();
			this.buttonStatus = new Button();
			this.buttonEnable = new Button();
			this.buttonDisable = new Button();
			this.buttonCalibrate = new Button();
			this.buttonExit = new Button();
			this.groupBoxLogs = new GroupBox();
			this.buttonOpen = new Button();
			this.textBoxLogDir = new TextBox();
			this.labelLogDir = new Label();
			this.buttonSend = new Button();
			this.groupBoxUtilities = new GroupBox();
			this.textBoxMessage = new TextBox();
			this.groupBoxDisplay.SuspendLayout();
			this.groupBoxLogs.SuspendLayout();
			this.groupBoxUtilities.SuspendLayout();
			base.SuspendLayout();
			this.textBoxStatus.BackColor = SystemColors.Control;
			this.textBoxStatus.BorderStyle = BorderStyle.None;
			this.textBoxStatus.Location = new Point(284, 16);
			this.textBoxStatus.Name = "textBoxStatus";
			this.textBoxStatus.Size = new Size(237, 13);
			this.textBoxStatus.TabIndex = 1;
			this.textBoxStatus.TabStop = false;
			this.textBoxStatus.Text = "Unknown";
			this.textBoxStatus.TextAlign = HorizontalAlignment.Right;
			this.textBoxVersion.BackColor = SystemColors.Control;
			this.textBoxVersion.BorderStyle = BorderStyle.None;
			this.textBoxVersion.Location = new Point(284, 35);
			this.textBoxVersion.Name = "textBoxVersion";
			this.textBoxVersion.Size = new Size(237, 13);
			this.textBoxVersion.TabIndex = 2;
			this.textBoxVersion.TabStop = false;
			this.textBoxVersion.Text = "Unknown";
			this.textBoxVersion.TextAlign = HorizontalAlignment.Right;
			this.labelStatus.AutoSize = true;
			this.labelStatus.Location = new Point(6, 16);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new Size(100, 13);
			this.labelStatus.TabIndex = 3;
			this.labelStatus.Text = "ControlVault Status:";
			this.labelVersion.AutoSize = true;
			this.labelVersion.Location = new Point(6, 35);
			this.labelVersion.Name = "labelVersion";
			this.labelVersion.Size = new Size(105, 13);
			this.labelVersion.TabIndex = 4;
			this.labelVersion.Text = "ControlVault Version:";
			this.groupBoxDisplay.Controls.Add(this.textBoxVersion);
			this.groupBoxDisplay.Controls.Add(this.labelVersion);
			this.groupBoxDisplay.Controls.Add(this.textBoxStatus);
			this.groupBoxDisplay.Controls.Add(this.labelStatus);
			this.groupBoxDisplay.Controls.Add(this.buttonStatus);
			this.groupBoxDisplay.Location = new Point(1, 0);
			this.groupBoxDisplay.Name = "groupBoxDisplay";
			this.groupBoxDisplay.Size = new Size(528, 90);
			this.groupBoxDisplay.TabIndex = 5;
			this.groupBoxDisplay.TabStop = false;
			this.groupBoxDisplay.Text = "Status";
			this.buttonStatus.Location = new Point(446, 57);
			this.buttonStatus.Name = "buttonStatus";
			this.buttonStatus.Size = new Size(75, 23);
			this.buttonStatus.TabIndex = 2;
			this.buttonStatus.Text = "Status";
			this.buttonStatus.UseVisualStyleBackColor = true;
			this.buttonStatus.Click += new EventHandler(this.buttonStatus_Click);
			this.buttonEnable.Location = new Point(203, 39);
			this.buttonEnable.Name = "buttonEnable";
			this.buttonEnable.Size = new Size(75, 23);
			this.buttonEnable.TabIndex = 3;
			this.buttonEnable.Text = "Enable Log";
			this.buttonEnable.UseVisualStyleBackColor = true;
			this.buttonEnable.Click += new EventHandler(this.buttonEnable_Click);
			this.buttonDisable.Location = new Point(284, 39);
			this.buttonDisable.Name = "buttonDisable";
			this.buttonDisable.Size = new Size(75, 23);
			this.buttonDisable.TabIndex = 4;
			this.buttonDisable.Text = "Disable Log";
			this.buttonDisable.UseVisualStyleBackColor = true;
			this.buttonDisable.Click += new EventHandler(this.buttonDisable_Click);
			this.buttonCalibrate.Location = new Point(446, 11);
			this.buttonCalibrate.Name = "buttonCalibrate";
			this.buttonCalibrate.Size = new Size(75, 23);
			this.buttonCalibrate.TabIndex = 7;
			this.buttonCalibrate.Text = "Calibrate FP";
			this.buttonCalibrate.UseVisualStyleBackColor = true;
			this.buttonCalibrate.Click += new EventHandler(this.buttonCalibrate_Click);
			this.buttonExit.Location = new Point(447, 225);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new Size(75, 23);
			this.buttonExit.TabIndex = 1;
			this.buttonExit.Text = "Exit";
			this.buttonExit.UseVisualStyleBackColor = true;
			this.buttonExit.Click += new EventHandler(this.buttonExit_Click);
			this.groupBoxLogs.Controls.Add(this.buttonOpen);
			this.groupBoxLogs.Controls.Add(this.textBoxLogDir);
			this.groupBoxLogs.Controls.Add(this.labelLogDir);
			this.groupBoxLogs.Controls.Add(this.buttonSend);
			this.groupBoxLogs.Controls.Add(this.buttonDisable);
			this.groupBoxLogs.Controls.Add(this.buttonEnable);
			this.groupBoxLogs.Location = new Point(1, 96);
			this.groupBoxLogs.Name = "groupBoxLogs";
			this.groupBoxLogs.Size = new Size(528, 72);
			this.groupBoxLogs.TabIndex = 6;
			this.groupBoxLogs.TabStop = false;
			this.groupBoxLogs.Text = "Log Collection";
			this.buttonOpen.Location = new Point(365, 39);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.Size = new Size(75, 23);
			this.buttonOpen.TabIndex = 5;
			this.buttonOpen.Text = "Open";
			this.buttonOpen.UseVisualStyleBackColor = true;
			this.buttonOpen.Click += new EventHandler(this.buttonOpen_Click);
			this.textBoxLogDir.BackColor = SystemColors.Control;
			this.textBoxLogDir.BorderStyle = BorderStyle.None;
			this.textBoxLogDir.Location = new Point(99, 16);
			this.textBoxLogDir.Name = "textBoxLogDir";
			this.textBoxLogDir.Size = new Size(419, 13);
			this.textBoxLogDir.TabIndex = 7;
			this.textBoxLogDir.TabStop = false;
			this.textBoxLogDir.Text = "Unknown";
			this.textBoxLogDir.TextAlign = HorizontalAlignment.Right;
			this.labelLogDir.AutoSize = true;
			this.labelLogDir.Location = new Point(6, 16);
			this.labelLogDir.Name = "labelLogDir";
			this.labelLogDir.Size = new Size(73, 13);
			this.labelLogDir.TabIndex = 5;
			this.labelLogDir.Text = "Log Directory:";
			this.buttonSend.Location = new Point(446, 39);
			this.buttonSend.Name = "buttonSend";
			this.buttonSend.Size = new Size(75, 23);
			this.buttonSend.TabIndex = 6;
			this.buttonSend.Text = "Send";
			this.buttonSend.UseVisualStyleBackColor = true;
			this.buttonSend.Click += new EventHandler(this.buttonSend_Click);
			this.groupBoxUtilities.Controls.Add(this.buttonCalibrate);
			this.groupBoxUtilities.Location = new Point(1, 174);
			this.groupBoxUtilities.Name = "groupBoxUtilities";
			this.groupBoxUtilities.Size = new Size(528, 40);
			this.groupBoxUtilities.TabIndex = 7;
			this.groupBoxUtilities.TabStop = false;
			this.groupBoxUtilities.Text = "Utilities";
			this.textBoxMessage.BackColor = SystemColors.Control;
			this.textBoxMessage.BorderStyle = BorderStyle.None;
			this.textBoxMessage.Location = new Point(10, 230);
			this.textBoxMessage.Name = "textBoxMessage";
			this.textBoxMessage.Size = new Size(431, 13);
			this.textBoxMessage.TabIndex = 8;
			this.textBoxMessage.TabStop = false;
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(531, 255);
			base.Controls.Add(this.textBoxMessage);
			base.Controls.Add(this.groupBoxUtilities);
			base.Controls.Add(this.groupBoxLogs);
			base.Controls.Add(this.buttonExit);
			base.Controls.Add(this.groupBoxDisplay);
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximumSize = new Size(539, 289);
			base.MinimumSize = new Size(539, 289);
			base.Name = "Form1";
			this.Text = "CV Diag";
			base.Load += new EventHandler(this.Form1_Load);
			this.groupBoxDisplay.ResumeLayout(false);
			this.groupBoxDisplay.PerformLayout();
			this.groupBoxLogs.ResumeLayout(false);
			this.groupBoxLogs.PerformLayout();
			this.groupBoxUtilities.ResumeLayout(false);
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			this.ushCheckCommandLine();
		}

		private void buttonStatus_Click(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			this.textBoxMessage.Text = "Updating Status Box and ControlVault Status Log.";
			// The call is synchronous, so the wait cursor and the first message stay in place
			// until the device and the log have been handled.
			this.ushUpdateStatus();
			this.Cursor = Cursors.Default;
			this.textBoxMessage.Text = "Status Box and ControlVault Status Log Updated.";
		}

		/// <summary>
		/// Shows the device's status and the first line of its version, then appends the date and
		/// time, the status and the version block to the status log in the log directory.
		/// </summary>
		private void ushUpdateStatus()
		{
			string status;
			string verStr = "";
			uint handle = Module1.ushOpenDevice();
			// A zero handle is treated as no device: the status becomes "Not Found" and the
			// version stays empty.
			if (handle == 0u)
			{
				status = "Not Found";
			}
			else
			{
				StringBuilder buffer = new StringBuilder(1024);
				// The buffer's capacity of 1024 is passed as its size limit, and a nonzero result
				// is shown as "Error n".
				uint result = Module1.cv_get_version(handle, buffer, (uint)buffer.Capacity);
				if (result != 0u)
				{
					status = string.Concat("Error ", result);
				}
				else
				{
					status = "Ready";
					verStr = buffer.ToString();
				}
				// The handle is closed on both branches once it has been opened.
				Module1.cv_close(handle);
			}
			this.textBoxStatus.Text = status;
			int lineEnd = verStr.IndexOf('\n');
			// Shows only the first line, so "1.2\nbuild 7" displays "1.2".
			this.textBoxVersion.Text = (verStr.Length == 0 ? "Unknown" : (lineEnd < 0 ? verStr : verStr.Substring(0, lineEnd)));
			// CreateDirectory does nothing if the directory exists, and AppendText creates the log
			// file on first use.
			Directory.CreateDirectory(logDir);
			using (StreamWriter sw = File.AppendText(Path.Combine(logDir, logFileName)))
			{
				sw.WriteLine(DateTime.Now.ToString());
				sw.WriteLine(string.Concat(this.labelStatus.Text, " ", status));
				this.ushWriteVersion(sw, verStr);
			}
			// The directory and file may have just been created, so Open and Send can now become
			// enabled.
			this.ushUpdateButtons();
		}

		private void buttonEnable_Click(object sender, EventArgs e)
		{
			// Writes the DWORD 1 that ushUpdateButtons tests for.
			Registry.SetValue(regKey, "Logging", 1, RegistryValueKind.DWord);
			Directory.CreateDirectory(logDir);
			this.ushUpdateButtons();
			this.textBoxMessage.Text = "ControlVault Logging Enabled.";
		}

		private void buttonDisable_Click(object sender, EventArgs e)
		{
			Registry.SetValue(regKey, "Logging", 0, RegistryValueKind.DWord);
			this.ushUpdateButtons();
			this.textBoxMessage.Text = "ControlVault Logging Disabled.";
		}

		private void buttonOpen_Click(object sender, EventArgs e)
		{
			Process.Start("explorer.exe", logDir);
		}

		/// <summary>
		/// Mails every file of the log directory through Simple MAPI: from the command line to the
		/// given address with no dialog, from the window through the mail client's compose dialog.
		/// </summary>
		private void buttonSend_Click(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			this.textBoxMessage.Text = "Sending ControlVault Logs.";
			string[] files = Directory.GetFiles(logDir);
			Module1.MapiMessage message = new Module1.MapiMessage();
			message.lpszSubject = "CV Diag Logs";
			message.lpszNoteText = string.Concat("ControlVault logs from ", logDir, ".");
			// MAPI expects a contiguous array of unmanaged structs, so entry i lives at offset i *
			// size.
			int size = Marshal.SizeOf(typeof(Module1.MapiFileDesc));
			message.nFileCount = (uint)files.Length;
			message.lpFiles = Marshal.AllocHGlobal(size * files.Length);
			for (int i = 0; i < files.Length; i++)
			{
				Module1.MapiFileDesc file = new Module1.MapiFileDesc();
				// Position -1 attaches the file without placing it in the note.
				file.nPosition = uint.MaxValue;
				file.lpszPathName = files[i];
				file.lpszFileName = Path.GetFileName(files[i]);
				// The block is freshly allocated, so there is no old structure to delete first.
				Marshal.StructureToPtr(file, message.lpFiles + i * size, false);
			}
			if (Module1.gcvdEmailAddr != null)
			{
				Module1.MapiRecipDesc recip = new Module1.MapiRecipDesc();
				// MAPI_TO
				recip.ulRecipClass = 1u;
				recip.lpszName = Module1.gcvdEmailAddr;
				recip.lpszAddress = string.Concat("SMTP:", Module1.gcvdEmailAddr);
				message.nRecipCount = 1u;
				message.lpRecips = Marshal.AllocHGlobal(Marshal.SizeOf(recip));
				Marshal.StructureToPtr(recip, message.lpRecips, false);
			}
			// The window lets the mail client log on and compose (MAPI_LOGON_UI | MAPI_DIALOG).
			uint result = Module1.MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, (Module1.gcvdCommandLine ? 0u : 9u), 0u);
			// DestroyStructure frees the unmanaged strings that StructureToPtr allocated, and it
			// must run before the block holding them is freed.
			for (int i = 0; i < files.Length; i++)
			{
				Marshal.DestroyStructure(message.lpFiles + i * size, typeof(Module1.MapiFileDesc));
			}
			Marshal.FreeHGlobal(message.lpFiles);
			// Recipient memory exists only when an address was given above.
			if (message.lpRecips != IntPtr.Zero)
			{
				Marshal.DestroyStructure(message.lpRecips, typeof(Module1.MapiRecipDesc));
				Marshal.FreeHGlobal(message.lpRecips);
			}
			if (result != 0u)
			{
				if (!Module1.gcvdCommandLine)
				{
					MessageBox.Show("Error occurred while sending the logs.", "CV Diag");
				}
				this.textBoxMessage.Text = "Error occurred while sending the logs.";
				Environment.ExitCode = 30;
			}
			else
			{
				this.textBoxMessage.Text = "ControlVault Logs Sent.";
			}
			this.Cursor = Cursors.Default;
		}

		private void buttonCalibrate_Click(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			this.textBoxMessage.Text = "";
			// A command-line run skips the confirmation prompt and the cleanliness reminder.
			bool proceed = Module1.gcvdCommandLine;
			if (!proceed)
			{
				string question = "This operation will calibrate the Upek Fingerprint Sensor.\r\n\r\nCalibration only needs to be done once and is normally done in the Torritix factory.\r\n\r\nDo you wish to continue?\r\n";
				proceed = MessageBox.Show(question, "CV Diag", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
			}
			if (!proceed)
			{
				this.textBoxMessage.Text = "Fingerprint Calibration canceled.";
				Environment.ExitCode = 2;
			}
			else
			{
				this.textBoxMessage.Text = "Going to Calibrate Fingerprint Sensor.";
				if (!Module1.gcvdCommandLine)
				{
					MessageBox.Show("Verify that fingerprint sensor is clean and nothing is touching the sensor during calibration.", "CV Diag");
				}
				uint handle = Module1.ushOpenDevice();
				if (handle == 0u)
				{
					if (!Module1.gcvdCommandLine)
					{
						MessageBox.Show("Error occurred during Calibration.", "CV Diag");
					}
					this.textBoxMessage.Text = "Error occurred during Calibration.";
					Environment.ExitCode = 29;
				}
				else
				{
					uint result = Module1.cv_fingerprint_calibrate(handle);
					// Keeps the raw calibration result in Module1 alongside the exit code.
					Module1.gUshReturnCode = result;
					if (result != 0u)
					{
						Module1.cv_close(handle);
						if (!Module1.gcvdCommandLine)
						{
							MessageBox.Show("Error occurred during Calibration.", "CV Diag");
						}
						this.textBoxMessage.Text = "Error occurred during Calibration.";
						Environment.ExitCode = 29;
					}
					else
					{
						Module1.cv_close(handle);
						this.textBoxMessage.Text = "Fingerprint Calibration successful.";
						// Success sets the exit code to 0, replacing any code an earlier step of
						// the same run had set.
						Environment.ExitCode = 0;
					}
				}
			}
			this.Cursor = Cursors.Default;
		}

		private void buttonExit_Click(object sender, EventArgs e)
		{
			// Application.Exit ends the message loop, and Close then closes this form.
			Application.Exit();
			this.Close();
		}
	}
}
