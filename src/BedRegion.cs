using System;

namespace Zensaro.CytoIVD.BED
{
    /// <summary>
    /// A clinical region from a BED file, on the reader's chromosome numbers (24 for X, 25 for Y).
    /// </summary>
    public class BedRegion
    {
        public byte Chromosome { get; set; }
        public UInt32 Start { get; set; }
        public UInt32 End { get; set; }
    }
}
