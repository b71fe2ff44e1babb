using System;

namespace Zensaro.CytoIVD.ResultsFile
{
	/// <summary>
	/// One loss-of-heterozygosity segment on a chromosome, bounded by start and stop positions and
	/// the markers it spans.
	/// </summary>
	public  class LOHSegment
	{


		/// <summary>
		/// Chromosome value. 
		/// </summary>
        public byte Chromosome { get; set; }

		/// <summary>
		/// Segment start pos.
		/// </summary>
        public UInt32 StartPosition { get; set; }

		/// <summary>
		/// Segment end pos.
		/// </summary>
        public UInt32 StopPosition { get; set; }

		/// <summary>
		/// Marker Count.
		/// </summary>
		public Int32 MarkerCount { get; set; }

		/// <summary>
		/// LOH
		/// </summary>
		public Byte LOH { get; set; }

	}
	/// <summary>
	/// Summary data for a probe set.
	/// </summary>
	public class CopyNumberSet
	{
		#region Public Properties
        /// <summary>
        /// Name of the probe set this summary row belongs to.
        /// </summary>
        public string ProbeSetName { get; set; }

		/// <summary>
		/// Chromosome value. 
		/// </summary>
		public byte Chromosome { get; set; }

		/// <summary>
		/// Position of the probe in the genome.
		/// </summary>
        public double Position { get; set; }

		/// <summary>
		/// The relation of copies in the sample to those in reference.
        /// </summary>
        public double Log2Ratio { get; set; }

        /// <summary>
        /// smoothed signal value computed from log2ratio.
        /// </summary>
        public double SmoothSignal { get; set; }

		#endregion Public Properties
	}
}
