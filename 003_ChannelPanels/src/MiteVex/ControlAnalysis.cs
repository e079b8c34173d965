using System.Windows.Forms;

namespace MiteVex
{
	/// <summary>Content of the analysis (output) window; the host places its output in it.</summary>
	public class ControlAnalysis : UserControl
	{
	}
}
