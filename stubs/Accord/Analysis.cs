// Stand-in for Accord.Statistics (not served by the registry): only the names the files use.
// The clusters' PCA is computed with MathNet.Numerics in EphysDataArray.RecalculateClusters.
namespace Accord.Statistics.Analysis
{
    public class PrincipalComponentAnalysis { }

    public class IndependentComponentAnalysis { }
}
