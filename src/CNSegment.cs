using System;
using System.Collections.Generic;
using Zensaro.CytoIVD.BED;

namespace Zensaro.CytoIVD.ResultsFile
{
    public enum TypeCNState
    {
        Normal,
        Gain,
        Loss
    }

 	public  class CNSegment : System.ICloneable
	{

        /// <summary>
        /// Chromosome this segment lies on, matching the byte keys used by the reader's
        /// per-chromosome dictionaries.
        /// </summary>
        public byte Chromosome { get; set; }

		/// <summary>
		/// chromosome start pos.
		/// </summary>
        public UInt32 StartPosition { get; set; }

		/// <summary>
		/// chromosome end pos.
		/// </summary>
        public UInt32 StopPosition { get; set; }

        /// <summary>
        /// The relation of copies in the sample to those in reference. Log2(value) = 0 means Copy number relation.
        /// </summary>
        public double State { get; set; }

        /// <summary>
        /// Gain, loss or normal call for the segment; kept alongside State rather than derived from
        /// it here.
        /// </summary>
        public TypeCNState Type { get; set; }

		/// <summary>
		/// Marker Count.
		/// </summary>
		public Int32 MarkerCount { get; set; }

		/// <summary>
		/// Flags and clinical overlap list are set by the caller; this class only carries them.
		/// </summary>
		public bool IsTherePar { get; set; }
        public bool IsThereOverlap { get; set; }
        public List<BedRegion> OverlappedClinicalRegions { get; set; }

		#region ICloneable Members

        /// <summary>
        /// Shallow copy: the new segment shares the same OverlappedClinicalRegions list instance,
        /// so adding or removing regions on either copy shows in both.
        /// </summary>
        public object Clone()
        {
            CNSegment m = new CNSegment
            {
                Chromosome = this.Chromosome,
                StartPosition = this.StartPosition,
                StopPosition = this.StopPosition,
                State = this.State,
                Type = this.Type,
                MarkerCount = this.MarkerCount,
                IsTherePar = this.IsTherePar,
                IsThereOverlap = this.IsThereOverlap,
                OverlappedClinicalRegions = this.OverlappedClinicalRegions
            };

            return m;
        }

		#endregion

	}
}
