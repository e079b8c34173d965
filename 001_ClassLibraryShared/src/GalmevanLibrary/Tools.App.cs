using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace GalmevanLibrary
{
	public static partial class Tools
	{
		/// <summary>A message box that stays above every other window.</summary>
		public static DialogResult MessageBoxTopMost(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK)
		{
			using (var owner = new Form { TopMost = true, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, Size = new Size(1, 1), StartPosition = FormStartPosition.CenterScreen })
			{
				owner.Show();
				return MessageBox.Show(owner, text, caption, buttons);
			}
		}

		/// <summary>
		/// A message that does not block the caller: it stays on top and, with a timeout
		/// (milliseconds, 0 for none), closes by itself. It opens on the thread of the program's
		/// first window, or on a thread of its own when no window is open.
		/// </summary>
		public static void ModelessMessageBox(string text, int timeoutMilliseconds, string caption)
		{
			Form owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (owner != null && owner.IsHandleCreated && !owner.IsDisposed)
			{
				owner.BeginInvoke(new Action(() => NewMessageForm(text, timeoutMilliseconds, caption).Show()));
				return;
			}
			var thread = new Thread(() => Application.Run(NewMessageForm(text, timeoutMilliseconds, caption)));
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		static Form NewMessageForm(string text, int timeoutMilliseconds, string caption)
		{
			var form = new Form { Text = caption, TopMost = true, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(420, 150) };
			var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
			form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(10) });
			form.Controls.Add(ok);
			form.AcceptButton = ok;
			ok.Click += (s, e) => form.Close();
			if (timeoutMilliseconds > 0)
			{
				var timer = new System.Windows.Forms.Timer { Interval = timeoutMilliseconds };
				timer.Tick += (s, e) => { timer.Stop(); form.Close(); };
				form.FormClosed += (s, e) => timer.Dispose();
				timer.Start();
			}
			return form;
		}

		public static int GetNumberCpuCores()
		{
			return Environment.ProcessorCount;
		}
	}
}
