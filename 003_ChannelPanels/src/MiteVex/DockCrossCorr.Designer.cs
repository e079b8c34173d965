using System.Windows.Forms;
using System.Drawing;

namespace MiteVex
{
	public partial class DockCrossCorr : WeifenLuo.WinFormsUI.Docking.DockContent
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DockCrossCorr));
			this.controlCrossCorrelograms1 = new MiteVex.ControlCrossCorrelograms();
			this.SuspendLayout();
			// 
			// controlCrossCorrelograms1
			// 
			this.controlCrossCorrelograms1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.controlCrossCorrelograms1.Location = new System.Drawing.Point(0, 2);
			this.controlCrossCorrelograms1.Name = "controlCrossCorrelograms1";
			this.controlCrossCorrelograms1.Size = new System.Drawing.Size(750, 467);
			this.controlCrossCorrelograms1.TabIndex = 0;
			// 
			// DockCrossCorr
			// 
			this.ClientSize = new System.Drawing.Size(750, 471);
			this.CloseButton = false;
			this.CloseButtonVisible = false;
			this.Controls.Add(this.controlCrossCorrelograms1);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.HideOnClose = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "DockCrossCorr";
			this.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
			this.ShowHint = WeifenLuo.WinFormsUI.Docking.DockState.DockBottomAutoHide;
			this.TabText = "";
			this.Text = "Output";
			this.ResumeLayout(false);
		}

		public ControlCrossCorrelograms controlCrossCorrelograms1;
	}
}
