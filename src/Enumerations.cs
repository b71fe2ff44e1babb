/*
 * Declares two enums nested inside a holder class, one naming groups of results data and one
 * naming copy-number datasets.
 */
namespace Zensaro.CytoIVD.ResultsFile
{
    public class Enumerations
    {
        public enum EnumDataGroup
        {
            Chromosomes,
            ProbeSets,
            AlgorithmData,
            Segments
        }

        public enum EnumDataSet
        {
            #region "Copy Number related datasets"
            /// <summary>
            /// With no explicit values, Summary is 0 and each later member counts up by one, so
            /// inserting a member renumbers every member after it.
            /// </summary>
            Summary,
            CopyNumber,
            AllelePeaks,
            CN,
            LOH,
            CNNeutralLOH,
            NormalDiploid,
            Mosaicism
            #endregion
        }
    }
}
