using System.Collections.Generic;

namespace Zensaro.CytoIVD.ResultsFile
{
	/// <summary>
	/// Delegates implementing IResulstFileProcessor interface.  
	/// </summary>
	public interface IResultsFileProcessor
	{
		/// <summary>
		/// The event is throwed after reading a single chromsome copy number set data form the Chip results file.
		/// </summary>
        event ResultsFileProcessorEventHandler ReadCopynumberSetsCompleted;

		/// <summary>
		/// The event is throwed after reading a single chromsome allele peak set data form the Chip results file.
		/// </summary>
        event ResultsFileProcessorEventHandler ReadAllelePeaksSetsCompleted;

		/// <summary>
		/// The event is throwed after reading a single chromsome segments data form the Chip results file.
		/// </summary>
        event ResultsFileProcessorEventHandler ReadSegmentsCompleted;
		
		/// <summary>
		/// This event is received to obtain operation status and error.
		/// </summary>
        event ResultsFileProcessorEventHandler Error;

        /// <summary>
        /// The gender of the output cychp
        /// </summary>
        byte Gender { get; }

		#region Methods
		/// <summary>
		/// Open the results file
		/// </summary>
		/// 
		bool Open();

		/// <summary>
		/// Close the results file
		/// </summary>
		/// 
		bool Close();

		/// <summary>		
		/// Set the name of the CHP or RCP or Segments CSV file to process.
		/// </summary>
		string ResultsFileName { get; set; }

		/// <summary>
		/// Read the specified chromsome copy number sets data form the Chip results file.
		/// </summary>
		/// <param name="chromosome">Specifies which Chromsome to read results for</param>
		List<CopyNumberSet> ReadCopyNumberSets(byte chromosome);

        /// <summary>
        /// Reads every chromosome at once, keyed by chromosome number, instead of one call per
        /// chromosome.
        /// </summary>
        Dictionary<byte, List<CopyNumberSet>> ReadAllCopyNumberSets();

        /// <summary>
        /// Read the specified chromsome Allele and copy number data form the Chip results file.
        /// </summary>
        /// <param name="chromosome">Specifies which Chromsome to read results for</param>
        /// 
        List<AllelePeaksSet> ReadAllelePeaksSets(byte chromosome);
        /// <summary>
        /// All chromosomes' allele peak sets keyed by chromosome number.
        /// </summary>
        Dictionary<byte, List<AllelePeaksSet>> ReadAllAllelePeaksSets();

        /// <summary>
        /// Read the all of the copy number segments from the results file.
        /// </summary>
        List<CNSegment> ReadCNSegments(byte chromosome);
        /// <summary>
        /// All chromosomes' copy-number segments keyed by chromosome number.
        /// </summary>
        Dictionary<byte, List<CNSegment>> ReadAllCNSegments();

        /// <summary>
        /// Read the all of the LOH segments from the results file.
        /// </summary>
        List<LOHSegment> ReadLOHSegments(byte chromosome);
        /// <summary>
        /// All chromosomes' LOH segments keyed by chromosome number.
        /// </summary>
        Dictionary<byte, List<LOHSegment>> ReadAllLOHSegments();

        /// <summary>
        /// Looks up an analysis parameter in the results file by its name and returns its value as
        /// text.
        /// </summary>
        string FindParameterFromCychp(string paraName);

		#endregion Public Methods
	}
}
