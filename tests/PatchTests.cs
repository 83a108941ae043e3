/*
 * Tests the wizard's install, uninstall and error paths against a fake 1 MiB game exe that each
 * test instance writes into its own temp folder and registers under GameKey. The static
 * constructor sets MONO_REGISTRY_PATH before any registry call, so under Mono the run uses a
 * registry file of its own. Each test opens a frmISD, steps it with Wizard, answers any dialog it
 * opens, then compares files byte for byte with Game, which builds both the expected original and
 * the expected patched image. Dispose restores the working directory and deletes the folder, and
 * because tests share the registry key, parallel runs are disabled for the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ISD_Lasers.Tests
{
	//Runs the wizard on a TIE95.exe of the test's own, registered in a Mono registry of the test run's own
	public class PatchTests : IDisposable
	{
		const string GameKey = @"Software\LucasArts Entertainment Company LLC\TIE95\1.0";
		/// <summary>
		/// Offsets and Values are read as pairs by index, so both must keep the same length and
		/// order
		/// </summary>
		static readonly int[] Offsets = { 0xDD89D, 0xEE831, 0xEE833, 0xEE834, 0xEE847, 0xEE848, 0xEE849, 0xEE84B, 0xEE84D, 0xEE84E, 0xEE84F, 0xEE850, 0xEE851 };
		static readonly byte[] Values = { 0x36, 0x35, 0x57, 0x03, 0x34, 0x00, 0x45, 0x21, 0x04, 0x00, 0xFA, 0x00, 0x7D };
		/// <summary>
		/// The Guid gives each test instance a folder of its own, so one test's files never reach
		/// another
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "ISD_Lasers.Tests." + Guid.NewGuid());
		readonly string exe;
		readonly string backup;
		readonly string workingDir = Directory.GetCurrentDirectory();

		static PatchTests()
		{
			// A static constructor runs before the first instance, so even the first Register
			// already uses this file
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ISD_Lasers.Tests.registry"));
		}

		public PatchTests()
		{
			exe = Path.Combine(dir, "TIE95.exe");
			backup = Path.Combine(dir, @"Backup\ISD_Lasers\TIE95.exe");
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(exe, Game(0xAA, false));
			Register(exe);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(workingDir);
			Directory.Delete(dir, true);
		}

		static byte[] Game(byte fill, bool patched)
		{
			// Game(0xAA, true) is 0x100000 bytes of 0xAA except 0x36 at 0xDD89D, 0x35 at 0xEE831
			// and so on for each pair; the largest offset, 0xEE851, lies inside the buffer
			byte[] bytes = new byte[0x100000];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = fill;
			for (int i = 0; patched && i < Offsets.Length; i++)
				bytes[Offsets[i]] = Values[i];
			return bytes;
		}

		static void Register(string path)
		{
			// Deleting without throwing clears any key an earlier test left; with a null path no
			// key remains, which is how the default-path case is set up
			Registry.LocalMachine.DeleteSubKeyTree(GameKey, false);
			if (path != null)
				Registry.LocalMachine.CreateSubKey(GameKey).SetValue("Executable", path);
		}

		//Shows the wizard and goes to the path page; returns the caption of the dialog that opened on the way, if any
		static string ToPathPage(frmISD form)
		{
			form.Show();
			Wizard.Click(form, "cmdNext");
			Wizard.Agree(form, true);
			// Leaving the disclaimer page opens an error box when no game is registered, so this
			// click runs inside Answer to close it with OK
			return Wizard.Answer(DialogResult.OK, delegate { Wizard.Click(form, "cmdNext"); });
		}

		//Runs the wizard through to the patch, answering the dialog that opens there
		static string Install(DialogResult answer)
		{
			using (frmISD form = new frmISD())
			{
				ToPathPage(form);
				Wizard.Click(form, "cmdNext");
				// Returns null when the patch runs with no prompt, else the caption of the backup
				// or error box, closed with answer
				return Wizard.Answer(answer, delegate { Wizard.Click(form, "cmdNext"); });
			}
		}

		[Fact]
		public void FindsTheGameInTheRegistryOrKeepsTheDefaultPath()
		{
			using (frmISD form = new frmISD())
			{
				Assert.Null(ToPathPage(form));
				Assert.Equal(3, form.Page);
				Assert.True(form.Controls["txtPath"].Visible);
				Assert.Equal(exe, form.Controls["txtPath"].Text);
			}
			// With no registered exe the wizard shows an Error box and keeps its default path
			Register(null);
			using (frmISD form = new frmISD())
			{
				Assert.Equal("Error", ToPathPage(form));
				Assert.Equal(3, form.Page);
				Assert.Equal(@"C:\Program Files\Lucasarts\TIE95\TIE95.exe", form.Controls["txtPath"].Text);
			}
		}

		[Fact]
		public void BackWalksFromThePatchPageToTheDisclaimer()
		{
			using (frmISD form = new frmISD())
			{
				ToPathPage(form);
				Wizard.Click(form, "cmdNext");
				Wizard.Click(form, "cmdBack");
				Assert.Equal(3, form.Page);
				Assert.True(form.Controls["txtPath"].Visible);
				Assert.False(form.Controls["lblPatch"].Visible);
				Wizard.Click(form, "cmdBack");
				Assert.Equal(2, form.Page);
				Assert.True(form.Controls["chkDisc"].Visible);
				Assert.False(form.Controls["txtPath"].Visible);
			}
		}

		[Fact]
		public void BrowsePutsTheChosenExeInThePathBox()
		{
			string other = Path.Combine(dir, "other", "TIE95.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(other));
			File.WriteAllBytes(other, new byte[1]);
			using (frmISD form = new frmISD())
			{
				ToPathPage(form);
				//Mono's dialog opens in the folder it last used, kept in the user's home; a run from a clone since deleted left one that is gone
				OpenFileDialog openTIE = (OpenFileDialog)typeof(frmISD).GetField("openTIE", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				openTIE.InitialDirectory = workingDir;
				Wizard.Dialog(delegate { Wizard.Click(form, "cmdOpen"); }, delegate(Form dialog)
				{
					// Types the path into the editable combo box and presses Open, as a user of
					// the dialog would
					foreach (Control control in dialog.Controls)
						if (control is ComboBox && ((ComboBox)control).DropDownStyle == ComboBoxStyle.DropDown)
							control.Text = other;
					foreach (Control control in dialog.Controls)
						if (control.Text == "Open")
							((Button)control).PerformClick();
				});
				Assert.Equal(other, form.Controls["txtPath"].Text);
			}
		}

		[Fact]
		public void InstallBacksUpThenPatchesTheListedBytes()
		{
			using (frmISD form = new frmISD())
			{
				ToPathPage(form);
				Wizard.Click(form, "cmdNext");
				Assert.True(form.Controls["lblPatch"].Visible);
				Assert.Null(Wizard.Answer(DialogResult.OK, delegate { Wizard.Click(form, "cmdNext"); }));
				// The backup keeps the original bytes while only the listed offsets change in the
				// exe
				Assert.Equal(Game(0xAA, false), File.ReadAllBytes(backup));
				Assert.Equal(Game(0xAA, true), File.ReadAllBytes(exe));
				Assert.True(form.Controls["cmdFinish"].Enabled);
				Assert.False(form.Controls["cmdCancel"].Enabled);
			}
		}

		[Fact]
		public void ExistingBackupOffersUninstall()
		{
			Install(DialogResult.OK);
			//No patches the exe again and keeps the first backup
			File.WriteAllBytes(exe, Game(0xBB, false));
			Assert.Equal("Backup detected", Install(DialogResult.No));
			Assert.Equal(Game(0xBB, true), File.ReadAllBytes(exe));
			Assert.Equal(Game(0xAA, false), File.ReadAllBytes(backup));
			//Yes restores the backup and removes it
			Assert.Equal("Backup detected", Install(DialogResult.Yes));
			Assert.Equal(Game(0xAA, false), File.ReadAllBytes(exe));
			Assert.False(File.Exists(backup));
			Assert.False(Directory.Exists(Path.Combine(dir, @"Backup\ISD_Lasers")));
			//Yes with the saved exe missing shows the error and leaves the exe as it is
			Directory.CreateDirectory(Path.Combine(dir, @"Backup\ISD_Lasers"));
			Assert.Equal("Error", Install(DialogResult.Yes));
			Assert.Equal(Game(0xAA, false), File.ReadAllBytes(exe));
		}

		[Fact]
		public void UnpatchablePathGoesBackToThePathPage()
		{
			// The registered path lies in a folder that does not exist, so the patch fails
			Register(Path.Combine(dir, "missing", "TIE95.exe"));
			using (frmISD form = new frmISD())
			{
				ToPathPage(form);
				Wizard.Click(form, "cmdNext");
				Assert.Equal("Error", Wizard.Answer(DialogResult.OK, delegate { Wizard.Click(form, "cmdNext"); }));
				Assert.Equal(3, form.Page);
				Assert.True(form.Controls["txtPath"].Visible);
				Assert.False(form.Controls["lblPatch"].Visible);
				Assert.True(form.Controls["cmdNext"].Enabled);
				Assert.False(form.Controls["cmdFinish"].Enabled);
			}
		}
	}
}
