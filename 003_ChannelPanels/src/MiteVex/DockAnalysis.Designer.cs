using System.Windows.Forms;
using System.Drawing;

namespace MiteVex
{
	public partial class DockAnalysis : WeifenLuo.WinFormsUI.Docking.DockContent
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DockAnalysis));
			this.controlAnalysis1 = new MiteVex.ControlAnalysis();
			this.SuspendLayout();
			// 
			// controlAnalysis1
			// 
			this.controlAnalysis1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.controlAnalysis1.Location = new System.Drawing.Point(0, 2);
			this.controlAnalysis1.Name = "controlAnalysis1";
			this.controlAnalysis1.Size = new System.Drawing.Size(750, 467);
			this.controlAnalysis1.TabIndex = 0;
			// 
			// DockAnalysis
			// 
			this.ClientSize = new System.Drawing.Size(750, 471);
			this.CloseButton = false;
			this.CloseButtonVisible = false;
			this.Controls.Add(this.controlAnalysis1);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.HideOnClose = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "DockAnalysis";
			this.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
			this.ShowHint = WeifenLuo.WinFormsUI.Docking.DockState.DockBottomAutoHide;
			this.TabText = "";
			this.Text = "Output";
			this.ResumeLayout(false);
		}

		private ControlAnalysis controlAnalysis1;
	}
}
