/*
 * Supplies layout pieces for tabbed graph views: a struct that bundles what a tab needs, a user
 * control split into one left panel and two stacked right panels, and a base for spectrum graph
 * tabs. Callers fill the panels that the control hands out.
 */
using System.Windows.Forms;

using System.ComponentModel;

namespace App
{
	/// <summary>
	/// Groups a tab's data source, tab control, title, two context menus and enabled flag; the
	/// constructor copies each argument into its field.
	/// </summary>
	struct TabDescriptor
	{
		public ParallelPortLatencyTester DataSource;

		public TabControl tabControl;
		public string Title;

		public ContextMenuStrip PrimaryContextMenu;
		public ContextMenuStrip SecondaryContextMenu;

		public bool IsEnabled;
		public TabDescriptor(ParallelPortLatencyTester source, TabControl control, string title, ContextMenuStrip primaryMenu, ContextMenuStrip secondaryMenu, bool enabled)
		{
			DataSource = source;
			tabControl = control;
			Title = title;
			PrimaryContextMenu = primaryMenu;
			SecondaryContextMenu = secondaryMenu;
			IsEnabled = enabled;
		}
	}



	/// <summary>
	/// splitContainer1 splits the control into left and right halves, and its right half holds
	/// splitContainerRight, which is split horizontally into upper and lower panels.
	/// </summary>
	class PaneledViewControl : UserControl
	{
		private System.ComponentModel.IContainer components = null;

		public PaneledViewControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The three panel accessors return panels that exist once InitializeComponent has run;
		/// callers add their own controls to them.
		/// </summary>
		public Panel UpperRightPanel
		{
			get
			{
				return splitContainerRight.Panel1;
			}
		}

		public Panel GetLowerRightPanel()
		{
			return splitContainerRight.Panel2;
		}

		public Panel GetLeftPanel()
		{
			return splitContainer1.Panel1;
		}
		#region Designer code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// 设计器支持所需的方法 - 不要修改
		/// 使用代码编辑器修改此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.splitContainerRight = new System.Windows.Forms.SplitContainer();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerRight)).BeginInit();
			this.splitContainerRight.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.splitContainerRight);
			this.splitContainer1.Size = new System.Drawing.Size(445, 399);
			this.splitContainer1.SplitterDistance = 275;
			this.splitContainer1.TabIndex = 0;
			// 
			// splitContainerRight
			// 
			this.splitContainerRight.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainerRight.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerRight.Location = new System.Drawing.Point(0, 0);
			this.splitContainerRight.Name = "splitContainerRight";
			this.splitContainerRight.Orientation = System.Windows.Forms.Orientation.Horizontal;
			this.splitContainerRight.Size = new System.Drawing.Size(166, 399);
			this.splitContainerRight.SplitterDistance = 203;
			this.splitContainerRight.TabIndex = 0;
			// 
			// ControlPaneledView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Name = "ControlPaneledView";
			this.Size = new System.Drawing.Size(445, 399);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerRight)).EndInit();
			this.splitContainerRight.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.SplitContainer splitContainerRight;
		#endregion
	}



	/// <summary>
	/// Binds GraphTabControl to TraceChannelControl traces, with a constructor that only calls the
	/// base.
	/// </summary>
	class SpectrumPlotBase : GraphTabControl<TraceChannelControl>
	{
		public SpectrumPlotBase() : base()
		{
		}
	}
}
