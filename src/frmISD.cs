/*
 * Runs a five-step wizard form that backs up and byte-patches a game executable, or restores it
 * from an earlier backup. The Page field records the current step, and CmdNextClick and
 * CmdBackClick show and hide groups of controls as they move Page forward or back. Going from step
 * 2 to step 3 fills the path box from a registry value, and the user may replace that path through
 * the file dialog. Leaving step 4 sets Page to 5 and calls Backup, which then calls Patch or
 * Uninst; if any of these three fails, it calls CmdBackClick to return to the path step.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;//We need this to get the LucasArts Install data from the reg
namespace ISD_Lasers
{
	public class frmISD : System.Windows.Forms.Form
	{
		private System.Windows.Forms.OpenFileDialog openTIE;
		private System.Windows.Forms.Button cmdBack;
		/// <summary>
		/// Holds the full path of the executable; the registry lookup and the file dialog write it,
		/// and Backup and Patch read it.
		/// </summary>
		private System.Windows.Forms.TextBox txtPath;
		private System.Windows.Forms.Label lblStart;
		private System.Windows.Forms.Label lblTitle;
		private System.Windows.Forms.CheckBox chkDisc;
		private System.Windows.Forms.Button cmdNext;
		private System.Windows.Forms.Label lblPatch;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Label lblPath;
		private System.Windows.Forms.Button cmdFinish;
		private System.Windows.Forms.Button cmdOpen;
		private System.Windows.Forms.TextBox txtDisc;
		//Page number we're on - starts at 1
		public int Page = 1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public frmISD()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmISD));
			this.txtDisc = new System.Windows.Forms.TextBox();
			this.cmdOpen = new System.Windows.Forms.Button();
			this.cmdFinish = new System.Windows.Forms.Button();
			this.lblPath = new System.Windows.Forms.Label();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.lblPatch = new System.Windows.Forms.Label();
			this.cmdNext = new System.Windows.Forms.Button();
			this.chkDisc = new System.Windows.Forms.CheckBox();
			this.lblTitle = new System.Windows.Forms.Label();
			this.lblStart = new System.Windows.Forms.Label();
			this.txtPath = new System.Windows.Forms.TextBox();
			this.cmdBack = new System.Windows.Forms.Button();
			this.openTIE = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// 
			// txtDisc
			// 
			this.txtDisc.ForeColor = System.Drawing.SystemColors.WindowText;
			this.txtDisc.Location = new System.Drawing.Point(32, 59);
			this.txtDisc.Multiline = true;
			this.txtDisc.Name = "txtDisc";
			this.txtDisc.ReadOnly = true;
			this.txtDisc.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtDisc.Size = new System.Drawing.Size(304, 67);
			this.txtDisc.TabIndex = 10;
			this.txtDisc.Text = "This patch is not made by, distributed, or supported by LucasArts or Totally Games.  \r\n" +
				"This file has been tested and declared functional by the GALVATRO.  The GALVATRO and the Northwind Fleet cannot be held responsible for unwanted effects due to its use or misuse.\r\n" +
				"Please report any problems to patch-support@mailhost.example";
			this.txtDisc.Visible = false;
			// 
			// cmdOpen
			// 
			this.cmdOpen.Location = new System.Drawing.Point(352, 111);
			this.cmdOpen.Name = "cmdOpen";
			this.cmdOpen.Size = new System.Drawing.Size(20, 19);
			this.cmdOpen.TabIndex = 9;
			this.cmdOpen.Text = "...";
			this.cmdOpen.Visible = false;
			this.cmdOpen.Click += new System.EventHandler(this.CmdOpenClick);
			// 
			// cmdFinish
			// 
			this.cmdFinish.Enabled = false;
			this.cmdFinish.Location = new System.Drawing.Point(320, 171);
			this.cmdFinish.Name = "cmdFinish";
			this.cmdFinish.Size = new System.Drawing.Size(80, 30);
			this.cmdFinish.TabIndex = 5;
			this.cmdFinish.Text = "&Finish";
			this.cmdFinish.Click += new System.EventHandler(this.CmdFinishClick);
			// 
			// lblPath
			// 
			this.lblPath.Location = new System.Drawing.Point(24, 97);
			this.lblPath.Name = "lblPath";
			this.lblPath.Size = new System.Drawing.Size(200, 14);
			this.lblPath.TabIndex = 10;
			this.lblPath.Text = "Please select the location of the exe:";
			this.lblPath.Visible = false;
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(8, 171);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(80, 30);
			this.cmdCancel.TabIndex = 3;
			this.cmdCancel.Text = "&Cancel";
			this.cmdCancel.Click += new System.EventHandler(this.CmdCancelClick);
			// 
			// lblPatch
			// 
			this.lblPatch.Location = new System.Drawing.Point(32, 82);
			this.lblPatch.Name = "lblPatch";
			this.lblPatch.Size = new System.Drawing.Size(336, 15);
			this.lblPatch.TabIndex = 11;
			this.lblPatch.Text = "TIE95.exe will be patched now.  Press \'Next\' to continue...";
			this.lblPatch.Visible = false;
			// 
			// cmdNext
			// 
			this.cmdNext.Location = new System.Drawing.Point(216, 171);
			this.cmdNext.Name = "cmdNext";
			this.cmdNext.Size = new System.Drawing.Size(80, 30);
			this.cmdNext.TabIndex = 2;
			this.cmdNext.Text = "&Next =>";
			this.cmdNext.Click += new System.EventHandler(this.CmdNextClick);
			// 
			// chkDisc
			// 
			this.chkDisc.Location = new System.Drawing.Point(40, 141);
			this.chkDisc.Name = "chkDisc";
			this.chkDisc.Size = new System.Drawing.Size(160, 15);
			this.chkDisc.TabIndex = 7;
			this.chkDisc.Text = "I agree to the terms above";
			this.chkDisc.Visible = false;
			this.chkDisc.CheckedChanged += new System.EventHandler(this.ChkDiscCheckedChanged);
			// 
			// lblTitle
			// 
			this.lblTitle.Font = new System.Drawing.Font("EPISODE I", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTitle.Location = new System.Drawing.Point(8, 7);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new System.Drawing.Size(392, 52);
			this.lblTitle.TabIndex = 0;
			this.lblTitle.Text = "GALVATRO ISD Laser Patch";
			this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// lblStart
			// 
			this.lblStart.Location = new System.Drawing.Point(24, 67);
			this.lblStart.Name = "lblStart";
			this.lblStart.Size = new System.Drawing.Size(368, 82);
			this.lblStart.TabIndex = 1;
			this.lblStart.Text = "=======================================================\n\t\t\tThis program will install" +
				" the GALVATRO ISD Laser patch for TIE95";
			// 
			// txtPath
			// 
			this.txtPath.Location = new System.Drawing.Point(24, 111);
			this.txtPath.Name = "txtPath";
			this.txtPath.Size = new System.Drawing.Size(296, 20);
			this.txtPath.TabIndex = 8;
			this.txtPath.Text = @"C:\Program Files\Lucasarts\TIE95\TIE95.exe";
			this.txtPath.Visible = false;
			// 
			// cmdBack
			// 
			this.cmdBack.Enabled = false;
			this.cmdBack.Location = new System.Drawing.Point(112, 171);
			this.cmdBack.Name = "cmdBack";
			this.cmdBack.Size = new System.Drawing.Size(80, 30);
			this.cmdBack.TabIndex = 4;
			this.cmdBack.Text = "<= &Back";
			this.cmdBack.Click += new System.EventHandler(this.CmdBackClick);
			// 
			// openTIE
			// 
			this.openTIE.Filter = "TIE95.exe|TIE95.exe";
			this.openTIE.FileOk += new System.ComponentModel.CancelEventHandler(this.OpenTIEFileOk);
			// 
			// frmISD
			// 
			this.AcceptButton = this.cmdNext;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(408, 204);
			this.Controls.Add(this.lblPath);
			this.Controls.Add(this.lblPatch);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.cmdBack);
			this.Controls.Add(this.cmdNext);
			this.Controls.Add(this.cmdFinish);
			this.Controls.Add(this.chkDisc);
			this.Controls.Add(this.txtPath);
			this.Controls.Add(this.txtDisc);
			this.Controls.Add(this.cmdOpen);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.lblStart);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmISD";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TIE95 ISD Laser Patch";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new frmISD());
		}

		//Just checks if they've accepted the agreement
		private void ChkDiscCheckedChanged(object sender, System.EventArgs e)
		{
			// Next stays disabled on the agreement page until this box is ticked, so step 3 can't
			// be reached without agreeing.
			if(chkDisc.Checked)
			{
				cmdNext.Enabled = true;
				cmdNext.Focus();
			}
			else
				cmdNext.Enabled = false;
		}
		//Takes care of going back one page
		private void CmdBackClick(object sender, System.EventArgs e)
		{
			switch(Page)
			{
				// Page 1 has nothing before it, and Back is disabled there.
				default:
					break;
					//Previously on the second page - back to the first, must disable back button
				case 2:
					cmdNext.Enabled = true;
					cmdBack.Enabled = false;
					txtDisc.Visible = false;
					chkDisc.Visible = false;
					lblStart.Visible = true;
					Page = 1;
					break;
					//Previously on the third page - back to the second
				case 3:
					txtPath.Visible = false;
					lblPath.Visible = false;
					cmdOpen.Visible = false;
					txtDisc.Visible = true;
					chkDisc.Visible = true;
					Page = 2;
					break;
					//Previously the fourth page - back to the third
				case 4:
					lblPatch.Visible = false;
					txtPath.Visible = true;
					lblPath.Visible = true;
					cmdOpen.Visible = true;
					Page = 3;
					break;
					//Previously working on the finish page - back to the path page
				case 5:
					lblPatch.Visible = false;
					// Backup and Patch overwrite this label's text, so it is reset here before the
					// user can advance to step 4 again.
					lblPatch.Text = "TIE95.exe will be patched now.  Press 'Next' to continue...";
					cmdNext.Enabled = true;
					txtPath.Visible = true;
					lblPath.Visible = true;
					cmdOpen.Visible = true;
					cmdFinish.Enabled = false;
					cmdCancel.Enabled = true;
					Page = 3;
					break;

			}
		}

		private void CmdCancelClick(object sender, System.EventArgs e)
		{
			// Button2 makes No the default, so pressing Enter doesn't exit by accident.
			DialogResult dr = MessageBox.Show("Are you sure you want to cancel the installation?", "Cancel?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
			if (dr == DialogResult.Yes)
				Application.Exit();
		}

		private void CmdFinishClick(object sender, System.EventArgs e)
		{
			Application.Exit();
		}
		//Go to the next page; this is rather more complicated
		private void CmdNextClick(object sender, System.EventArgs e)
		{
			switch(Page)
			{
					//If on the very first page, must activate the BACK buttons, and disable the next until the checkbox below is checked
				case 1:
					lblStart.Visible = false;
					cmdBack.Enabled = true;
					txtDisc.Visible = true;
					// Clearing the box on each visit forces a fresh agreement after going back to
					// page 1.
					chkDisc.Checked = false;
					chkDisc.Visible = true;
					chkDisc.Focus();
					cmdNext.Enabled = false;
					Page = 2;
					break;
					//If going from page 2 to three, must do all the aplicable stuff in registry to find TIE95 dir
				case 2:

					//open the registry key and check if it exists
					RegistryKey myKey;
					myKey = Registry.LocalMachine.OpenSubKey(@"Software\LucasArts Entertainment Company LLC\TIE95\1.0");
						if (myKey == null)
							MessageBox.Show("TIE installation not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						else
						{
							// Replaces the default path with the registry's Executable value; if
							// the key is missing, the default text stays and the user can browse
							// instead.
							txtPath.Text = myKey.GetValue("Executable").ToString();
							myKey.Close();
						}
					txtDisc.Visible = false;
					chkDisc.Visible = false;
					txtPath.Visible = true;
					cmdOpen.Visible = true;
					lblPath.Visible = true;
					Page = 3;
					break;
					//Finished with page three - continues on to page 4(start patching)
				case 3:
					txtPath.Visible = false;
					cmdOpen.Visible = false;
					lblPath.Visible = false;
					lblPatch.Visible = true;
					Page = 4;
					break;
					//We're done with the fourth page too. We disable the next button, make the backup and do the patch
				case 4:
					lblPatch.Text = "Creating backup...";
					cmdNext.Enabled = false;
					// Page is set to 5 before Backup so that a failing step's call to CmdBackClick
					// takes the case 5 branch and restores the path page.
					Page = 5;
					Backup();
					break;
			}
		}
		//Show the open dialog
		private void CmdOpenClick(object sender, System.EventArgs e)
		{
			openTIE.ShowDialog();
		}
		//Puts the chosen exe path into the text box
		private void OpenTIEFileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			txtPath.Text = openTIE.FileName;
		}

		private void Patch()
		{
			lblPatch.Text = "Patching...";
			try
			{								
				// OpenWrite doesn't truncate an existing file, so only the bytes written below
				// change and the rest of the executable is kept.
				using (FileStream fsTIE = File.OpenWrite(txtPath.Text))
				{
				
					// WriteByte advances the position by one, so the bytes written after each
					// Position assignment fill consecutive offsets.
					fsTIE.Position = 0xDD89D;
					fsTIE.WriteByte(0x36);

					fsTIE.Position = 0xEE831;
					fsTIE.WriteByte(0x35);
					fsTIE.Position = 0xEE833;
					fsTIE.WriteByte(0x57);
					fsTIE.WriteByte(0x03);

					fsTIE.Position = 0xEE847;
					fsTIE.WriteByte(0x34);
					fsTIE.WriteByte(0x00);
					fsTIE.WriteByte(0x45);

					fsTIE.Position = 0xEE84B;
					fsTIE.WriteByte(0x21);

					fsTIE.Position = 0xEE84D;
					fsTIE.WriteByte(0x04);
					fsTIE.WriteByte(0x00);
					fsTIE.WriteByte(0xFA);
					fsTIE.WriteByte(0x00);
					fsTIE.WriteByte(0x7D);
				
					fsTIE.Close();
				}
				cmdFinish.Enabled = true;
				// Cancel is disabled once the file has changed, leaving Finish as the way out.
				cmdCancel.Enabled = false;
				lblPatch.Text = "Patch successful. Hit 'Finish' to exit.";
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// With Page at 5 this returns the wizard to the path step, so the user can pick
				// another file and retry.
				CmdBackClick("Patch error", new System.EventArgs());
			}
		}
		
		private void Backup()
		{
			try
			{
				// Drops the last nine characters, the length of the file name the dialog filters
				// for, leaving the folder with its trailing separator.
				string dir = txtPath.Text.Remove(txtPath.Text.Length - 9, 9);
				// Setting the working directory here lets the relative backup paths below and in
				// Uninst resolve inside the game folder.
				Directory.SetCurrentDirectory(dir);
				if(!Directory.Exists(@"Backup\ISD_Lasers"))
					Directory.CreateDirectory(@"Backup\ISD_Lasers");
				else
				{
					// An existing backup folder is taken as a sign of an earlier install; this
					// message text is the marker checked in the catch block.
					throw new Exception("Installed");
				}
				// The unpatched file is copied before Patch runs, so Uninst has an original to
				// restore.
				File.Copy(txtPath.Text, @"Backup\ISD_Lasers\TIE95.exe");
				Patch();
			}
			catch(Exception e)
			{
				if (e.Message == "Installed")
				{
					DialogResult dr = MessageBox.Show("Previous installation detected.  Uninstall?", "Backup detected", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					// Yes restores the backup; No patches the current file again and leaves the
					// existing backup in place.
					if(dr == DialogResult.Yes)
						Uninst();
					else
						Patch();
				}
				else
				{
					MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					CmdBackClick("backup error", new EventArgs());
				}
			}
		}

		private void Uninst()
		{
			try
			{
				// Relies on the current directory set by Backup; overwrite is true because the
				// patched executable is still in place.
				File.Copy(@"Backup\ISD_Lasers\TIE95.exe", "TIE95.exe", true);
				File.Delete(@"Backup\ISD_Lasers\TIE95.exe");
				// A non-recursive Directory.Delete needs an empty folder, so the backup file is
				// deleted first.
				Directory.Delete(@"Backup\ISD_Lasers");
				cmdFinish.Enabled = true;
				cmdCancel.Enabled = false;
				lblPatch.Text = "Uninstall successful. Hit 'Finish' to exit.";
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				CmdBackClick("Uninstall error", new EventArgs());
			}
		}
	}
}
