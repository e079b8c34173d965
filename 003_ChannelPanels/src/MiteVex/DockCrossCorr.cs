/*
 * Builds the docked cross-correlogram window by running its designer-generated layout code.
 */
namespace MiteVex
{
	public partial class DockCrossCorr
	{
		public DockCrossCorr()
		{
			this.InitializeComponent();
		}
	}
}
