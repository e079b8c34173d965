/*
 * Builds the docked analysis window by running its designer-generated layout code.
 */
namespace MiteVex
{
	public partial class DockAnalysis
	{
		public DockAnalysis()
		{
			this.InitializeComponent();
		}
	}
}
