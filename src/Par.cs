using System;

namespace Zensaro.CytoIVD.Annotation
{
    /// <summary>
    /// A pseudo-autosomal region: chromosome name (such as "chrX") and its start and stop positions.
    /// </summary>
    public class Par
    {
        public string chr { get; set; }
        public UInt32 start { get; set; }
        public UInt32 stop { get; set; }
    }
}
