using System.Collections.Generic;
using System.Windows.Forms;
using ClassLibraryShared;

namespace ChannelPanels
{
	/// <summary>Side panel of the sorter: gives each control its tool tip, switched with the program's tool-tip setting.</summary>
	public class SpikeControlBase : UserControl
	{
		public class ToolTipTarget
		{
			public Control Control;
			public string Text;

			public ToolTipTarget(Control control, string text)
			{
				Control = control;
				Text = text;
			}
		}

		protected Dictionary<ToolTip, ToolTipTarget> tooltipsAndControls;
		protected Dictionary<ToolTip, ToolTipTarget> ToolTipTargets { get { return tooltipsAndControls; } set { tooltipsAndControls = value; } }

		protected void InitializeToolTips()
		{
			// Without targets nothing subscribes, so OnChangedEnabledToolTip never sees a null
			// dictionary.
			if (tooltipsAndControls == null)
				return;
			foreach (KeyValuePair<ToolTip, ToolTipTarget> pair in tooltipsAndControls)
				pair.Key.SetToolTip(pair.Value.Control, pair.Value.Text);
			// Each call adds another handler to this static event, so call it once per control.
			EventAggregator.ChangedEnabledToolTip += OnChangedEnabledToolTip;
		}

		void OnChangedEnabledToolTip(bool enabled)
		{
			foreach (ToolTip tip in tooltipsAndControls.Keys)
				tip.Active = enabled;
		}
	}
}
