/*
 * A small modal-style window shows up to three message lines, a progress bar and a percentage, and
 * mirrors the progress on the taskbar. Callers open it with ProgressDialogOpen and then call the
 * Progress overloads from the UI thread; each call pumps messages with Application.DoEvents so the
 * window repaints while the caller keeps working. Abort is a flag that callers set and poll;
 * disposing the form hides the taskbar progress and closes the window that hosts it.
 */
using System;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	internal class ProgressForm : BaseForm, IProgress, IDisposable
	{
		ProgressBar m_progress;
		Label m_percentText;
		Label[] m_labels;
		/// <summary>
		/// Volatile so a value set from another thread is seen by the code that polls Abort.
		/// </summary>
		private volatile bool m_abort;

		public ProgressForm()
		{
			Width = 200;
			EndCreate();

			Label label1 = new Label();
			Label label2 = new Label();
			Label label3 = new Label();
			m_progress = new ProgressBar();
			m_percentText = new Label();

			this.m_content.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_content
			// 
			this.m_content.BackColor = Platform.AppStyle.ListBackground;
			this.m_content.Controls.Add(this.m_percentText);
			this.m_content.Controls.Add(this.m_progress);
			this.m_content.Controls.Add(label3);
			this.m_content.Controls.Add(label2);
			this.m_content.Controls.Add(label1);

			label1.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Bold);
			label1.Bounds = new System.Drawing.Rectangle(20, 43, 160, 35);
			label2.Bounds = new System.Drawing.Rectangle(20, 78, 160, 30);
			label3.Bounds = new System.Drawing.Rectangle(20, 108, 160, 30);
			label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			label2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			label3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			m_progress.Bounds = new System.Drawing.Rectangle(20, 201, 120, 20);
			m_progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			m_percentText.Font = new System.Drawing.Font("Tahoma", 9, System.Drawing.FontStyle.Bold);
			m_percentText.Bounds = new System.Drawing.Rectangle(140, 203, 43, 20);
			m_percentText.Text = "0%";
			m_percentText.TextAlign = System.Drawing.ContentAlignment.TopRight;
			m_percentText.Anchor = AnchorStyles.Top | AnchorStyles.Right;

			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

			this.BackColor = System.Drawing.Color.White;
			this.m_content.ResumeLayout(false);
			this.ResumeLayout(false);

			// Order matters: Progress(string[], int) fills these from message[0] downward, so the
			// first message lands in the bold top label.
			m_labels = new[] {label1, label2, label3};
		}

		#region IProgress Members

		private void AbortAction()
		{
		}

		public static ProgressForm ProgressDialogOpen(string caption)
		{
			var progress = new ProgressForm { Text = caption	};
			progress.Show();
			progress.Update();
			// Pumps pending messages once so the window is painted before the caller starts
			// blocking work.
			Application.DoEvents();
			return progress;
		}


		public void Progress(int percent)
		{
			// Repeated values return early, skipping the taskbar update, repaint and message pump.
			if (m_progress.Value == percent)
				return;
			TaskbarItem.ShowProgress(true);
			TaskbarItem.SetProgress(percent, m_progress.Maximum);
			m_progress.Value = percent;
			m_progress.Update();
			int p;
			// With Maximum 200 and value 50 this gives 50 * 100 / 200 = 25; for Maximum 10000 or
			// more it divides first, e.g. 250000 / (1000000 / 100) = 25, keeping percent * 100
			// from overflowing.
			if (m_progress.Maximum < 10000)
				p = percent * 100 / m_progress.Maximum;
			else
				p = percent / (m_progress.Maximum / 100);
			m_percentText.Text = string.Format("{0}%", p);
			Application.DoEvents();
		}
		
		public void Progress(int val, int range)
		{
			if (m_progress.Maximum != range)
				m_progress.Maximum = range;
			Progress(val);
		}

		public void Progress(string[] message, int percent)
		{
			// More than three messages throws; fewer leave the remaining labels with their old
			// text.
			for (int i = 0; i < message.Length; i++)
				m_labels[i].Text = message[i];
			Progress(percent);
		}

		public bool Abort
		{
			get { return m_abort; }
			set { m_abort = value; }
		}

		public bool IsBackground
		{
			get { return false; }
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			TaskbarItem.ShowProgress(false);

			// Captured before base.Dispose so the hosting window can still be reached after this
			// form is disposed.
			var topLevel = TopLevelControl;

			base.Dispose(disposing);

			if (disposing && topLevel != null && !topLevel.IsDisposed)
			{
				//this is needed on Mac
				var form = topLevel as Form;
				if (form != null && form != AppForm.Instance)
				{
					form.Controls.Clear();
					form.Close();
				}
				else
				{
					topLevel.Dispose();
				}
			}
		}

	}
}
