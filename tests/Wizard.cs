using System;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ISD_Lasers.Tests
{
	//Drives a shown frmISD through its own controls, as a user would
	public static class Wizard
	{
		public static void Click(frmISD form, string name)
		{
			((Button)form.Controls[name]).PerformClick();
		}

		public static void Agree(frmISD form, bool agree)
		{
			((CheckBox)form.Controls["chkDisc"]).Checked = agree;
		}

		//Runs the action while a timer hands each dialog it opens to reply; returns the last one's caption, or null when none opened
		public static string Dialog(Action action, Action<Form> reply)
		{
			string caption = null;
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form dialog in Application.OpenForms)
					if (!(dialog is frmISD))
					{
						caption = dialog.Text;
						reply(dialog);
						//Replying closes the dialog, which changes the collection
						break;
					}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Dispose();
			}
			return caption;
		}

		public static string Answer(DialogResult answer, Action action)
		{
			return Dialog(action, delegate(Form dialog) { dialog.DialogResult = answer; });
		}
	}
}
