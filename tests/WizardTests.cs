/*
 * Checks the first two wizard pages: Next is enabled only while the disclaimer box is checked,
 * going Back to the welcome page clears that agreement, and answering No to the cancel prompt
 * leaves the form open on page two.
 */
using System.Windows.Forms;
using Xunit;

namespace ISD_Lasers.Tests
{
	public class WizardTests
	{
		[Fact]
		public void WelcomeDisclaimerBackAndCancel()
		{
			using (frmISD form = new frmISD())
			{
				form.Show();
				Control.ControlCollection controls = form.Controls;
				Assert.True(controls["lblStart"].Visible);
				Assert.False(controls["cmdBack"].Enabled);
				Assert.False(controls["cmdFinish"].Enabled);

				Wizard.Click(form, "cmdNext");
				Assert.True(controls["txtDisc"].Visible);
				Assert.False(controls["lblStart"].Visible);
				Assert.False(controls["cmdNext"].Enabled);
				Wizard.Agree(form, true);
				Assert.True(controls["cmdNext"].Enabled);
				Wizard.Agree(form, false);
				Assert.False(controls["cmdNext"].Enabled);

				Wizard.Agree(form, true);
				Wizard.Click(form, "cmdBack");
				Assert.Equal(1, form.Page);
				Assert.True(controls["lblStart"].Visible);
				Assert.False(controls["txtDisc"].Visible);
				Assert.False(controls["cmdBack"].Enabled);
				Wizard.Click(form, "cmdNext");
				// Returning to the disclaimer resets the box, so agreement must be given again
				// before Next works
				Assert.False(((CheckBox)controls["chkDisc"]).Checked);
				Assert.False(controls["cmdNext"].Enabled);

				// Answering No makes the cancel prompt return without closing the form
				Assert.Equal("Cancel?", Wizard.Answer(DialogResult.No, delegate { Wizard.Click(form, "cmdCancel"); }));
				Assert.True(form.Visible);
				Assert.Equal(2, form.Page);
				Assert.True(controls["txtDisc"].Visible);
			}
		}
	}
}
