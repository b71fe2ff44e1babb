/*
 * Reads copy-number rows, allele peaks, CN segments and LOH segments from a results file through
 * the Calvin data classes, and groups them by chromosome byte: keys 1 to 22, then 24 (chrX) and 25
 * (chrY). Open must succeed first: it opens a read-only stream, loads _calvinData and
 * _calvinReader, and calls GetGender. Every read method checks those two fields and otherwise
 * raises Error and returns null. Each read clears and refills a cached dictionary field, so
 * returned lists are the cached instances themselves. CN segments are also tagged for PAR and
 * BED-region overlap when those maps were supplied, then classed as Gain, Loss or Normal against a
 * normal copy number chosen from chromosome, PAR overlap and _gender. Open turns exceptions into
 * Error and false; the read methods catch nothing beyond their not-opened guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Zensaro.Data.Calvin;

namespace Zensaro.CytoIVD.ResultsFile
{
    public partial class ResultsFileProcessor : IResultsFileProcessor
    {
        #region properties

        /// <summary>
        /// Path used by the next Open; Close sets it to null, so Open then fails until
        /// ResultsFileName is assigned again.
        /// </summary>
        private string _resultFileFullName;

        /// <summary>
        /// Set true only after Open has loaded the data and called GetGender; the read methods test
        /// _calvinData and _calvinReader, not this flag.
        /// </summary>
        private bool _opened;

        /// <summary>
        /// Optional PAR map keyed by chromosome byte. When it is non-null, the CN segment readers
        /// call IsTherePar, which indexes it with each segment's chromosome, so it needs a key for
        /// every chromosome in the segment data.
        /// </summary>
        private Dictionary<byte, List<Zensaro.CytoIVD.Annotation.Par>> _parEntities;

        /// <summary>
        /// Optional BED region map keyed by chromosome byte; only the three-argument constructor
        /// sets it. When non-null, each CN segment's chromosome must be a key here, or the read
        /// throws KeyNotFoundException.
        /// </summary>
        private Dictionary<byte, List<Zensaro.CytoIVD.BED.BedRegion>> _bedEntities;

        /// <summary>
        /// Read-only stream owned by this object; Open closes any earlier one before replacing it,
        /// and Close or a failed Open closes it and drops the reference.
        /// </summary>
        private FileStream _stream;

        /// <summary>
        /// Loaded file contents; assigned together with _calvinReader in Open and cleared together
        /// with it on failure or Close.
        /// </summary>
        private CalvinData _calvinData;

        /// <summary>
        /// Source of row counts and data-set cursors for the readers; it works over _stream, which
        /// stays open until Close or the next Open.
        /// </summary>
        private CalvinProcessor _calvinReader;

        /// <summary>
        /// Setting the path opens nothing; the new value is only used by the next Open call.
        /// </summary>
        public string ResultsFileName
        {
            get
            {
                return _resultFileFullName;
            }
            set
            {
                _resultFileFullName = value;
            }
        }

        /// <summary>
        /// Builds the per-chromosome lists only when the field is null, with keys 1 to 22 plus 24
        /// and 25. No key 23 is created, so a row whose chromosome byte is 0, 23 or above 25 makes
        /// the later indexer throw. Close sets _CNsegmentInfos to null, so the next read rebuilds
        /// it.
        /// </summary>
        private void InitializeCNSegmentDictionary()
        {
            if (_CNsegmentInfos == null)
            {
                _CNsegmentInfos = new Dictionary<byte, List<CNSegment>>();
                // byte i < 23 stops at 22; 24 and 25 are added below and are the two values
                // ConvertIndexToChromosomeName turns into chrX and chrY.
                for (byte i = 1; i < 23; i++)
                {
                    _CNsegmentInfos.Add(i, new List<CNSegment>());
                }
                _CNsegmentInfos.Add(24, new List<CNSegment>());
                _CNsegmentInfos.Add(25, new List<CNSegment>());
            }
        }

        /// <summary>
        /// Same key layout as the CN segment dictionary; once built, the same dictionary and lists
        /// are cleared and reused by later LOH reads.
        /// </summary>
        private void InitializeLOHSegmentDictionary()
        {
            if (_LOHSegments == null)
            {
                _LOHSegments = new Dictionary<byte, List<LOHSegment>>();
                for (byte i = 1; i < 23; i++)
                {
                    _LOHSegments.Add(i, new List<LOHSegment>());
                }
                _LOHSegments.Add(24, new List<LOHSegment>());
                _LOHSegments.Add(25, new List<LOHSegment>());
            }
        }

        /// <summary>
        /// Same key layout; Close nulls _copynumbersets, so it is rebuilt on the first read after
        /// reopening.
        /// </summary>
        private void InitializeCopynumberDictionary()
        {
            if (_copynumbersets == null)
            {
                _copynumbersets = new Dictionary<byte, List<CopyNumberSet>>();
                for (byte i = 1; i < 23; i++)
                {
                    _copynumbersets.Add(i, new List<CopyNumberSet>());
                }
                _copynumbersets.Add(24, new List<CopyNumberSet>());
                _copynumbersets.Add(25, new List<CopyNumberSet>());
            }
        }

        /// <summary>
        /// Same key layout as the other per-chromosome caches; the lists built here are reused by
        /// every later allele-peak read.
        /// </summary>
        private void InitializeAllelePeaksSetDictionary()
        {
            if (_allelePeaksSets == null)
            {
                _allelePeaksSets = new Dictionary<byte, List<AllelePeaksSet>>();
                for (byte i = 1; i < 23; i++)
                {
                    _allelePeaksSets.Add(i, new List<AllelePeaksSet>());
                }
                _allelePeaksSets.Add(24, new List<AllelePeaksSet>());
                _allelePeaksSets.Add(25, new List<AllelePeaksSet>());
            }
        }
        #endregion

        /// <summary>
        /// Stores the path and both lookup maps without opening anything; Open must be called
        /// before any read. The existence check only raises Error, so construction still succeeds
        /// for a missing file, and Open then reports its own failure when the FileStream cannot be
        /// created.
        /// </summary>
        public ResultsFileProcessor(string resultFileFullName, Dictionary<byte, List<Zensaro.CytoIVD.Annotation.Par>> parEntities,
                Dictionary<byte, List<Zensaro.CytoIVD.BED.BedRegion>> bedEntities)
        {
            this._opened = false;
            this._resultFileFullName = resultFileFullName;
            this._parEntities = parEntities;
            this._bedEntities = bedEntities;
            if (!File.Exists(this._resultFileFullName))
            {
                OnError("Result file not exists.");
            }
        }

        /// <summary>
        /// Variant without BED regions: _bedEntities stays null, so CN segment reads skip
        /// IsThereOverlap and do not assign OverlappedClinicalRegions.
        /// </summary>
        public ResultsFileProcessor(string cychpFileFullName,
             Dictionary<byte, List<Zensaro.CytoIVD.Annotation.Par>> paraParEntities)
        {
            this._opened = false;
            this._resultFileFullName = cychpFileFullName;
            this._parEntities = paraParEntities;
            if (!File.Exists(this._resultFileFullName))
            {
                OnError(ConstResource.ResultsFileNotExists);
            }
        }

        /// <summary>
        /// Variant with neither map: CN segment reads skip both IsTherePar and IsThereOverlap, so
        /// GetNormalState sees whatever IsTherePar value a new CNSegment carries.
        /// </summary>
        public ResultsFileProcessor(string cychpFileFullName)
        {
            this._opened = false;
            this._resultFileFullName = cychpFileFullName;
            if (!File.Exists(this._resultFileFullName))
            {
                OnError(ConstResource.ResultsFileNotExists);
            }
        }

        #region events

        /// <summary>
        /// Raised after ReadCopyNumberSets or ReadAllCopyNumberSets has filled the cache, with the
        /// results path formatted into the message.
        /// </summary>
        public event ResultsFileProcessorEventHandler ReadCopynumberSetsCompleted;

        private void OnReadCopynumberInfosCompleted(string message)
        {
            if (this.ReadCopynumberSetsCompleted != null)
            {
                this.ReadCopynumberSetsCompleted(this, new ResultsFileEventArgs() { Message = message });
            }
        }

        /// <summary>
        /// Raised after either allele-peak reader has filled the cache, with the results path in
        /// the message.
        /// </summary>
        public event ResultsFileProcessorEventHandler ReadAllelePeaksSetsCompleted;

        private void OnReadAllelePeaksSetsCompleted(string message)
        {
            if (this.ReadAllelePeaksSetsCompleted != null)
            {
                this.ReadAllelePeaksSetsCompleted(this, new ResultsFileEventArgs() { Message = message });
            }
        }

        /// <summary>
        /// Shared by all four segment readers, CN and LOH alike, and each sends the same message
        /// format, so a handler cannot tell from the event which kind of read finished.
        /// </summary>
        public event ResultsFileProcessorEventHandler ReadSegmentsCompleted;

        private void OnReadSegmentInfosCompleted(string message)
        {
            if (this.ReadSegmentsCompleted != null)
            {
                this.ReadSegmentsCompleted(this, new ResultsFileEventArgs() { Message = message });
            }
        }

        /// <summary>
        /// Carries every failure this class reports: a missing file at construction, Open
        /// exceptions with message and stack trace, and reads or parameter lookups attempted
        /// without loaded data.
        /// </summary>
        public event ResultsFileProcessorEventHandler Error;

        private void OnError(string message)
        {
            if (this.Error != null)
            {
                this.Error(this, new ResultsFileEventArgs() { Message = message });
            }
        }


        /// <summary>
        /// Returns _gender: 0 until something assigns it, 255 after Close; GetNormalState treats
        /// only 0 and 1 specially and uses its default for any other value.
        /// </summary>
        public byte Gender
        {
            get
            {
                return _gender;
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Returns false and raises Error on any failure, with the stream closed and nothing left
        /// to read.
        /// </summary>
        public bool Open()
        {
            // Any exception from opening the stream, loading the data or GetGender lands in the
            // catch block below.
            try
            {
                // Reopening closes the earlier stream first, so calling Open twice does not leave
                // a second handle open.
                if (_stream != null)
                {
                    _stream.Close();
                }
                _stream = new FileStream(_resultFileFullName, FileMode.Open, FileAccess.Read);
                // OpenCalvinData assigns _calvinData through the out parameter and returns the
                // reader; the read methods need both.
                _calvinReader = CalvinProcessor.OpenCalvinData(_stream, out _calvinData);
                // GetGender runs before _opened is set, so an exception from it also takes the
                // failure path.
                GetGender();
                _opened = true;
            }
            catch (Exception ex)
            {
                // Clears the stream and both Calvin objects, so every read method afterwards
                // raises Error and returns null instead of using partly loaded data.
                if (_stream != null)
                {
                    _stream.Close();
                    _stream = null;
                }
                _calvinData = null;
                _calvinReader = null;
                OnError(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passed to GetNormalState for every CN segment read; Close sets it to 255.
        /// </summary>
        private byte _gender;
        /// <summary>
        /// Per-chromosome caches filled by the read methods; each stays null until the first read
        /// calls its Initialize method.
        /// </summary>
        private Dictionary<byte, List<CopyNumberSet>> _copynumbersets = null;
        private Dictionary<byte, List<AllelePeaksSet>> _allelePeaksSets = null;
        private Dictionary<byte, List<CNSegment>> _CNsegmentInfos;
        private Dictionary<byte, List<LOHSegment>> _LOHSegments = null;
        
        /// <summary>
        /// Scans the whole CopyNumber data set in 100,000-row batches and keeps only rows whose
        /// chromosome byte equals the argument.
        /// </summary>
        public List<CopyNumberSet> ReadCopyNumberSets(byte chromosome)
        {
            // Both Calvin objects exist only after a successful Open; otherwise Error is raised
            // and null returned.
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            // Only this chromosome's list is cleared; lists for other chromosomes keep what
            // earlier reads left, and a chromosome byte that is not a key throws here.
            InitializeCopynumberDictionary();
            _copynumbersets[chromosome].Clear();
            //Fetch the number of data set
            DataGroup probeSetDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.ProbeSets.ToString()];
            // Group and data-set names are the enum member names turned into strings, so the file
            // must use exactly those names.
            DataSet copyNumberDataSet = probeSetDataGroup.DataSets[Enumerations.EnumDataSet.CopyNumber.ToString()];

            //Fetch the columns that we are interested in
            Column<byte> chromColumn = (Column<byte>)copyNumberDataSet.Columns["Chromosome"];
            // Each cast fixes the element type the file must store for that column; a column of
            // another type fails the cast with InvalidCastException.
            Column<string> probeSetNameColumn = (Column<string>)copyNumberDataSet.Columns["ProbeSetName"];
            Column<uint> positionColumn = (Column<uint>)copyNumberDataSet.Columns["Position"];
            Column<float> log2RatioColumn = (Column<float>)copyNumberDataSet.Columns["Log2Ratio"];
            Column<float> smoothSignalColumn = (Column<float>)copyNumberDataSet.Columns["SmoothSignal"];

            //Read in 100,000 rows at a time
            int numRows = 100000;
            // totalRows bounds the batch loop below; numRows is also handed to OpenDataSet along
            // with the names.
            uint totalRows = _calvinReader.GetDataSetRowCount(probeSetDataGroup.Name, copyNumberDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(probeSetDataGroup.Name, copyNumberDataSet.Name, (uint)numRows))
            {
                //Read through all the rows
                for (int i = 0; i < totalRows; i += numRows)
                {
                    // Row is set to one before the batch start so the first NextRow lands on row
                    // i; with i = 0, Row starts at -1 and, stepping one per NextRow, the batch
                    // reads rows 0 through 99,999.
                    int startRow = i - 1;
                    cursor.Row = startRow;
                    //Each iteration will read 100,000 rows at a time
                    while (cursor.HasNextRow() && cursor.Row < startRow + numRows)
                    {
                        cursor.NextRow();

                        // Every row is fetched and then filtered here, so reading one chromosome
                        // costs a full scan of the data set.
                        if (chromosome == cursor.GetColumnValue<byte>(chromColumn))
                        {
                            CopyNumberSet copySet = new CopyNumberSet()
                            {
                                ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                                Position = cursor.GetColumnValue<uint>(positionColumn)
                            };
                            copySet.Log2Ratio = cursor.GetColumnValue<float>(log2RatioColumn);
                            copySet.SmoothSignal = cursor.GetColumnValue<float>(smoothSignalColumn);
                            copySet.Chromosome = chromosome;
                            _copynumbersets[chromosome].Add(copySet);
                        }
                    }
                }
            }

            if (ReadCopynumberSetsCompleted != null)
            {
                OnReadCopynumberInfosCompleted(string.Format(ConstResource.CopyNumberFileInfo, _resultFileFullName));
            }

            // Returns the cached list itself, so a later read of the same chromosome clears the
            // list a caller may still hold.
            return _copynumbersets[chromosome];
        }

        public Dictionary<byte, List<CopyNumberSet>> ReadAllCopyNumberSets()
        {
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            InitializeCopynumberDictionary();
            // Every list is cleared first so a repeated call does not double the rows; the
            // dictionary itself is reused, not rebuilt.
            foreach (var item in _copynumbersets.Values)
            {
                item.Clear();
            }
            //Fetch the number of data set
            DataGroup probeSetDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.ProbeSets.ToString()];
            DataSet copyNumberDataSet = probeSetDataGroup.DataSets[Enumerations.EnumDataSet.CopyNumber.ToString()];

            //Fetch the columns that we are interested in
            Column<byte> chromColumn = (Column<byte>)copyNumberDataSet.Columns["Chromosome"];
            Column<string> probeSetNameColumn = (Column<string>)copyNumberDataSet.Columns["ProbeSetName"];
            Column<uint> positionColumn = (Column<uint>)copyNumberDataSet.Columns["Position"];
            Column<float> log2RatioColumn = (Column<float>)copyNumberDataSet.Columns["Log2Ratio"];
            Column<float> smoothSignalColumn = (Column<float>)copyNumberDataSet.Columns["SmoothSignal"];

            //Read in 100,000 rows at a time
            int numRows = 100000;
            uint totalRows = _calvinReader.GetDataSetRowCount(probeSetDataGroup.Name, copyNumberDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(probeSetDataGroup.Name, copyNumberDataSet.Name, (uint)numRows))
            {
                //Read through all the rows
                for (int i = 0; i < totalRows; i += numRows)
                {
                    int startRow = i - 1;
                    cursor.Row = startRow;
                    //Each iteration will read 100,000 rows at a time
                    while (cursor.HasNextRow() && cursor.Row < startRow + numRows)
                    {
                        cursor.NextRow();
                        byte chrom = cursor.GetColumnValue<byte>(chromColumn);

                        CopyNumberSet copySet = new CopyNumberSet()
                        {
                            ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                            Position = cursor.GetColumnValue<uint>(positionColumn)
                        };
                        copySet.Log2Ratio = cursor.GetColumnValue<float>(log2RatioColumn);
                        copySet.SmoothSignal = cursor.GetColumnValue<float>(smoothSignalColumn);
                        copySet.Chromosome = chrom;
                        // Rows are routed by their own chromosome byte; a byte outside 1 to 22, 24
                        // and 25 throws KeyNotFoundException and aborts the whole read.
                        _copynumbersets[chrom].Add(copySet);
                    }
                }
            }

            if (ReadCopynumberSetsCompleted != null)
            {
                OnReadCopynumberInfosCompleted(string.Format(ConstResource.CopyNumberFileInfo, _resultFileFullName));
            }
            // Returns the whole cache, shared with later per-chromosome reads that clear
            // individual lists.
            return _copynumbersets;
        }

        /// <summary>
        /// Obtain AllelePeaks Set.
        /// </summary>
        /// <param name="paraChromosome">Chromosome Number.</param>
        /// <returns>AllelePeaks Sets.</returns>
        public List<AllelePeaksSet> ReadAllelePeaksSets(byte paraChromosome)
        {
            // Same guard as the copy-number readers, with its own message resource.
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadReultsFaild);
                return null;
            }
            InitializeAllelePeaksSetDictionary();
            // Only this chromosome's list is reset; other chromosomes keep earlier results.
            _allelePeaksSets[paraChromosome].Clear();
            //Fetch the number of data set
            DataGroup probeSetDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.ProbeSets.ToString()];
            DataSet allelePeaksDataSet = probeSetDataGroup.DataSets[Enumerations.EnumDataSet.AllelePeaks.ToString()];

            //Fetch the columns that we are interested in
            Column<byte> chromColumn = (Column<byte>)allelePeaksDataSet.Columns["Chromosome"];
            Column<string> probeSetNameColumn = (Column<string>)allelePeaksDataSet.Columns["ProbeSetName"];
            Column<uint> positionColumn = (Column<uint>)allelePeaksDataSet.Columns["Position"];
            // Both peak columns are read as uint, like Position.
            Column<uint> allelePeaks0Column = (Column<uint>)allelePeaksDataSet.Columns["AllelePeaks0"];
            Column<uint> allelePeaks1Column = (Column<uint>)allelePeaksDataSet.Columns["AllelePeaks1"];

            //Read in 100,000 rows at a time
            int numRows = 100000;
            uint totalRows = _calvinReader.GetDataSetRowCount(probeSetDataGroup.Name, allelePeaksDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(probeSetDataGroup.Name, allelePeaksDataSet.Name, (uint)numRows))
            {
                // Same batching as ReadCopyNumberSets: Row is set one before the batch start, and
                // each batch covers at most 100,000 rows.
                for (int i = 0; i < totalRows; i += numRows)
                {
                    int startRow = i - 1;
                    cursor.Row = startRow;
                    //Each iteration will read 100,000 rows at a time
                    while (cursor.HasNextRow() && cursor.Row < startRow + numRows)
                    {
                        cursor.NextRow();
                        byte chrom = cursor.GetColumnValue<byte>(chromColumn);
                        // The full data set is scanned; only rows of the requested chromosome
                        // produce entries.
                        if (chrom == paraChromosome)
                        {
                            uint allelePeaks0 = cursor.GetColumnValue<uint>(allelePeaks0Column);
                            uint allelePeaks1 = cursor.GetColumnValue<uint>(allelePeaks1Column);
                            // A zero peak value produces no entries; any other value is expanded
                            // by AllelePeaksValue.Format into float coordinates, each becoming its
                            // own AllelePeaksSet, so one row can add several entries.
                            if (!(allelePeaks0.Equals(0) || allelePeaks0.Equals(float.NaN)))
                            {
                                AllelePeaksValue formatValue = new AllelePeaksValue(allelePeaks0);
                                foreach (float item in formatValue.Format())
                                {
                                    AllelePeaksSet peaks = new AllelePeaksSet()
                                    {
                                        Chromosome = chrom,
                                        ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                                        Position = cursor.GetColumnValue<uint>(positionColumn),
                                        AllelePeaks0 = allelePeaks0,
                                        GraphYCoord = item
                                    };
                                    _allelePeaksSets[chrom].Add(peaks);
                                }
                            }
                            // The second column is handled independently, so a row with both peaks
                            // non-zero adds entries from both; entries from this block set
                            // AllelePeaks1, and this code leaves their AllelePeaks0 unassigned.
                            if (!(allelePeaks1.Equals(0) || allelePeaks1.Equals(float.NaN)))
                            {
                                AllelePeaksValue formatValue = new AllelePeaksValue(allelePeaks1);
                                foreach (float item in formatValue.Format())
                                {
                                    AllelePeaksSet peaks = new AllelePeaksSet()
                                    {
                                        Chromosome = chrom,
                                        ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                                        Position = cursor.GetColumnValue<uint>(positionColumn),
                                        AllelePeaks1 = allelePeaks1,
                                        GraphYCoord = item
                                    };
                                    _allelePeaksSets[chrom].Add(peaks);
                                }
                            }
                        }
                    }
                }
            }

            if (ReadAllelePeaksSetsCompleted != null)
            {
                OnReadAllelePeaksSetsCompleted(string.Format(ConstResource.AllelePeaksFileInfo, _resultFileFullName));
            }
            // Returns the cached list for this chromosome, which the next read of it clears in
            // place.
            return _allelePeaksSets[paraChromosome];
        }

        /// <summary>
        /// Obtain AllelePeaks Set.
        /// </summary>
        /// <returns>AllelePeaks Sets.</returns>
        public Dictionary<byte, List<AllelePeaksSet>> ReadAllAllelePeaksSets()
        {
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadReultsFaild);
                return null;
            }
            InitializeAllelePeaksSetDictionary();
            // Clears every chromosome's list so repeated calls start empty.
            foreach (var item in _allelePeaksSets.Values)
            {
                item.Clear();
            }
            //Fetch the number of data set
            DataGroup probeSetDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.ProbeSets.ToString()];
            DataSet allelePeaksDataSet = probeSetDataGroup.DataSets[Enumerations.EnumDataSet.AllelePeaks.ToString()];

            //Fetch the columns that we are interested in
            Column<byte> chromColumn = (Column<byte>)allelePeaksDataSet.Columns["Chromosome"];
            Column<string> probeSetNameColumn = (Column<string>)allelePeaksDataSet.Columns["ProbeSetName"];
            Column<uint> positionColumn = (Column<uint>)allelePeaksDataSet.Columns["Position"];
            Column<uint> allelePeaks0Column = (Column<uint>)allelePeaksDataSet.Columns["AllelePeaks0"];
            Column<uint> allelePeaks1Column = (Column<uint>)allelePeaksDataSet.Columns["AllelePeaks1"];

            //Read in 100,000 rows at a time
            int numRows = 100000;
            uint totalRows = _calvinReader.GetDataSetRowCount(probeSetDataGroup.Name, allelePeaksDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(probeSetDataGroup.Name, allelePeaksDataSet.Name, (uint)numRows))
            {
                //Read through all the rows
                for (int i = 0; i < totalRows; i += numRows)
                {
                    int startRow = i - 1;
                    cursor.Row = startRow;
                    //Each iteration will read 100,000 rows at a time
                    while (cursor.HasNextRow() && cursor.Row < startRow + numRows)
                    {
                        cursor.NextRow();
                        // Routed by the row's own chromosome byte, so an unknown byte throws when
                        // its entries are added.
                        byte chrom = cursor.GetColumnValue<byte>(chromColumn);
                        uint allelePeaks0 = cursor.GetColumnValue<uint>(allelePeaks0Column);
                        uint allelePeaks1 = cursor.GetColumnValue<uint>(allelePeaks1Column);
                        // Zero values are skipped exactly as in the single-chromosome reader; each
                        // formatted coordinate adds one entry.
                        if (!(allelePeaks0.Equals(0) || allelePeaks0.Equals(float.NaN)))
                        {
                            AllelePeaksValue formatValue = new AllelePeaksValue(allelePeaks0);
                            foreach (float item in formatValue.Format())
                            {
                                AllelePeaksSet peaks = new AllelePeaksSet()
                                {
                                    Chromosome = chrom,
                                    ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                                    Position = cursor.GetColumnValue<uint>(positionColumn),
                                    AllelePeaks0 = allelePeaks0,
                                    GraphYCoord = item
                                };
                                _allelePeaksSets[chrom].Add(peaks);
                            }
                        }
                        // Handled independently of the first column, so both peaks of one row can
                        // contribute.
                        if (!(allelePeaks1.Equals(0) || allelePeaks1.Equals(float.NaN)))
                        {
                            AllelePeaksValue formatValue = new AllelePeaksValue(allelePeaks1);
                            foreach (float item in formatValue.Format())
                            {
                                AllelePeaksSet peaks = new AllelePeaksSet()
                                {
                                    Chromosome = chrom,
                                    ProbeSetName = cursor.GetColumnValue<string>(probeSetNameColumn),
                                    Position = cursor.GetColumnValue<uint>(positionColumn),
                                    AllelePeaks1 = allelePeaks1,
                                    GraphYCoord = item
                                };
                                _allelePeaksSets[chrom].Add(peaks);
                            }
                        }
                    }
                }
            }

            if (ReadAllelePeaksSetsCompleted != null)
            {
                OnReadAllelePeaksSetsCompleted(string.Format(ConstResource.AllelePeaksFileInfo, _resultFileFullName));
            }
            // Returns the shared cache dictionary, not a copy.
            return _allelePeaksSets;
        }

        public List<CNSegment> ReadCNSegments(byte paraChromosome)
        {
            // Requires a successful Open, as every reader does.
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            InitializeCNSegmentDictionary();
            // Only this chromosome's list is cleared before the scan.
            _CNsegmentInfos[paraChromosome].Clear();
            //Fetch the number of data set
            DataGroup segmentsDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.Segments.ToString()];
            DataSet cnSegmentsDataSet = segmentsDataGroup.DataSets[Enumerations.EnumDataSet.CN.ToString()];

            // Unlike the probe-set readers there is no batching: the full row count is passed to
            // OpenDataSet and a single loop walks every row.
            uint totalRows = _calvinReader.GetDataSetRowCount(segmentsDataGroup.Name, cnSegmentsDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(segmentsDataGroup.Name, cnSegmentsDataSet.Name, totalRows))
            {
                float value;
                while (cursor.HasNextRow())
                {
                    cursor.NextRow();
                    // Columns are looked up and cast by name on every row.
                    byte chrom = cursor.GetColumnValue<byte>((Column<byte>)cnSegmentsDataSet.Columns["Chromosome"]);
                    if (chrom == paraChromosome)
                    {
                        // StartPosition is stored one less than the file value while StopPosition
                        // is kept as read; a file start of 1,001 and stop of 5,000 give 1,000 and
                        // 5,000. IsTherePar and IsThereOverlap compare against these stored
                        // values.
                        CNSegment segment = new CNSegment()
                        {
                            Chromosome = chrom,
                            StartPosition = cursor.GetColumnValue<uint>((Column<uint>)cnSegmentsDataSet.Columns["StartPosition"]) - 1,
                            StopPosition = cursor.GetColumnValue<uint>((Column<uint>)cnSegmentsDataSet.Columns["StopPosition"]),
                            MarkerCount = cursor.GetColumnValue<int>((Column<int>)cnSegmentsDataSet.Columns["MarkerCount"])
                        };
                        value = cursor.GetColumnValue<float>((Column<float>)cnSegmentsDataSet.Columns["State"]);
                        // float.Equals treats NaN as equal to NaN, so a missing state becomes 0;
                        // GetSegmentState then gives Loss where the normal value is 2 or 1, and
                        // Normal where it is 0.
                        segment.State = value.Equals(float.NaN) ? 0 : value;
                        // PAR tagging must come before GetSegmentState because GetNormalState
                        // reads IsTherePar.
                        if (_parEntities != null)
                        {
                            segment.IsTherePar = IsTherePar(segment);
                        }
                        if (_bedEntities != null)
                        {
                            // IsThereOverlap also stores the overlapping regions on the segment.
                            segment.IsThereOverlap = IsThereOverlap(segment, _bedEntities[chrom]);
                        }
                        // Classification uses the current _gender, so it depends on what Open left
                        // there.
                        segment.Type = GetSegmentState(segment, this._gender);
                        _CNsegmentInfos[chrom].Add(segment);
                    }
                }
            }

            if (ReadSegmentsCompleted != null)
            {
                OnReadSegmentInfosCompleted(string.Format(ConstResource.ReadSegmentInfo, _resultFileFullName));
            }
            // Returns the cached list, which the next read of this chromosome clears.
            return _CNsegmentInfos[paraChromosome];
        }

        public Dictionary<byte, List<CNSegment>> ReadAllCNSegments()
        {
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            InitializeCNSegmentDictionary();
            // Clears every list so repeated calls do not duplicate segments.
            foreach (var item in _CNsegmentInfos.Values)
            {
                item.Clear();
            }
            //Fetch the number of data set
            DataGroup segmentsDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.Segments.ToString()];
            DataSet cnSegmentsDataSet = segmentsDataGroup.DataSets[Enumerations.EnumDataSet.CN.ToString()];

            uint totalRows = _calvinReader.GetDataSetRowCount(segmentsDataGroup.Name, cnSegmentsDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(segmentsDataGroup.Name, cnSegmentsDataSet.Name, totalRows))
            {
                float value;
                while (cursor.HasNextRow())
                {
                    cursor.NextRow();
                    byte chrom = cursor.GetColumnValue<byte>((Column<byte>)cnSegmentsDataSet.Columns["Chromosome"]);

                    // Same stored-position adjustment as ReadCNSegments: start reduced by one,
                    // stop as read.
                    CNSegment segment = new CNSegment()
                    {
                        Chromosome = chrom,
                        StartPosition = cursor.GetColumnValue<uint>((Column<uint>)cnSegmentsDataSet.Columns["StartPosition"]) - 1,
                        StopPosition = cursor.GetColumnValue<uint>((Column<uint>)cnSegmentsDataSet.Columns["StopPosition"]),
                        MarkerCount = cursor.GetColumnValue<int>((Column<int>)cnSegmentsDataSet.Columns["MarkerCount"])
                    };
                    value = cursor.GetColumnValue<float>((Column<float>)cnSegmentsDataSet.Columns["State"]);
                    // NaN state becomes 0 before classification, as in the single-chromosome
                    // reader.
                    segment.State = value.Equals(float.NaN) ? 0 : value;
                    if (_parEntities != null)
                    {
                        segment.IsTherePar = IsTherePar(segment);
                    }
                    if (_bedEntities != null)
                    {
                        // _bedEntities needs a key for every chromosome present in the file, or
                        // this indexer throws.
                        segment.IsThereOverlap = IsThereOverlap(segment, _bedEntities[chrom]);
                    }
                    // Must follow the PAR step, since GetNormalState reads IsTherePar.
                    segment.Type = GetSegmentState(segment, this._gender);
                    _CNsegmentInfos[chrom].Add(segment);
                }
            }

            if (ReadSegmentsCompleted != null)
            {
                OnReadSegmentInfosCompleted(string.Format(ConstResource.ReadSegmentInfo, _resultFileFullName));
            }
            // Returns the shared cache dictionary.
            return _CNsegmentInfos;
        }

        public List<LOHSegment> ReadLOHSegments(byte paraChromosome)
        {
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            // Clears only this chromosome's list before the full scan.
            InitializeLOHSegmentDictionary();
            _LOHSegments[paraChromosome].Clear();
            //Fetch the number of data set
            DataGroup segmentsDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.Segments.ToString()];
            DataSet lohSegmentsDataSet = segmentsDataGroup.DataSets[Enumerations.EnumDataSet.LOH.ToString()];

            uint totalRows = _calvinReader.GetDataSetRowCount(segmentsDataGroup.Name, lohSegmentsDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(segmentsDataGroup.Name, lohSegmentsDataSet.Name, totalRows))
            {
                while (cursor.HasNextRow())
                {
                    cursor.NextRow();
                    byte chrom = cursor.GetColumnValue<byte>((Column<byte>)lohSegmentsDataSet.Columns["Chromosome"]);
                    if (chrom == paraChromosome)
                    {
                        // Same start-minus-one adjustment as CN segments, but LOH segments get no
                        // PAR, BED or state classification.
                        LOHSegment segment = new LOHSegment()
                        {
                            Chromosome = chrom,
                            StartPosition = cursor.GetColumnValue<uint>((Column<uint>)lohSegmentsDataSet.Columns["StartPosition"]) - 1,
                            StopPosition = cursor.GetColumnValue<uint>((Column<uint>)lohSegmentsDataSet.Columns["StopPosition"]),
                            LOH = cursor.GetColumnValue<byte>((Column<byte>)lohSegmentsDataSet.Columns["LOH"]),
                            MarkerCount = cursor.GetColumnValue<int>((Column<int>)lohSegmentsDataSet.Columns["MarkerCount"])
                        };
                        _LOHSegments[chrom].Add(segment);
                    }
                }
            }

            if (ReadSegmentsCompleted != null)
            {
                OnReadSegmentInfosCompleted(string.Format(ConstResource.ReadSegmentInfo, _resultFileFullName));
            }
            // Returns the cached list for this chromosome.
            return _LOHSegments[paraChromosome];
        }

        public Dictionary<byte, List<LOHSegment>> ReadAllLOHSegments()
        {
            if (_calvinData == null || _calvinReader == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }
            InitializeLOHSegmentDictionary();
            // Clears every list so repeated calls start empty.
            foreach (var item in _LOHSegments.Values)
            {
                item.Clear();
            }
            //Fetch the number of data set
            DataGroup segmentsDataGroup = _calvinData.DataGroups[Enumerations.EnumDataGroup.Segments.ToString()];
            DataSet lohSegmentsDataSet = segmentsDataGroup.DataSets[Enumerations.EnumDataSet.LOH.ToString()];

            uint totalRows = _calvinReader.GetDataSetRowCount(segmentsDataGroup.Name, lohSegmentsDataSet.Name);
            using (IDataSetCursor cursor = _calvinReader.OpenDataSet(segmentsDataGroup.Name, lohSegmentsDataSet.Name, totalRows))
            {
                while (cursor.HasNextRow())
                {
                    cursor.NextRow();
                    byte chrom = cursor.GetColumnValue<byte>((Column<byte>)lohSegmentsDataSet.Columns["Chromosome"]);
                    LOHSegment segment = new LOHSegment()
                    {
                        Chromosome = chrom,
                        StartPosition = cursor.GetColumnValue<uint>((Column<uint>)lohSegmentsDataSet.Columns["StartPosition"]) - 1,
                        StopPosition = cursor.GetColumnValue<uint>((Column<uint>)lohSegmentsDataSet.Columns["StopPosition"]),
                        LOH = cursor.GetColumnValue<byte>((Column<byte>)lohSegmentsDataSet.Columns["LOH"]),
                        MarkerCount = cursor.GetColumnValue<int>((Column<int>)lohSegmentsDataSet.Columns["MarkerCount"])
                    };
                    // An unknown chromosome byte throws here and aborts the read.
                    _LOHSegments[chrom].Add(segment);
                }
            }

            if (ReadSegmentsCompleted != null)
            {
                OnReadSegmentInfosCompleted(string.Format(ConstResource.ReadSegmentInfo, _resultFileFullName));
            }
            // Returns the shared cache dictionary.
            return _LOHSegments;
        }

        /// <summary>
        /// Drops the loaded data, path, PAR map and the copy-number and CN segment caches, closes
        /// the stream, and always returns true.
        /// </summary>
        public bool Close()
        {
            // With the path cleared, a later Open fails until ResultsFileName is set again.
            this._resultFileFullName = null;
            this._parEntities = null;
            this._copynumbersets = null;
            this._CNsegmentInfos = null;
            // 255 is neither 0 nor 1, so GetNormalState would use its default 2 for X and Y with
            // this value.
            this._gender = 255;
            this._calvinData = null;
            this._calvinReader = null;
            if (this._stream != null)
            {
                this._stream.Close();
            }
            this._stream = null;
            if (_opened)
            {
                this._opened = false;
            }
            // Forces a blocking collection of all generations right after the references are
            // dropped.
            GC.Collect();
            return true;
        }

        public string FindParameterFromCychp(string paraName)
        {
            // Needs only _calvinData, not the reader.
            if (_calvinData == null)
            {
                OnError(ConstResource.ReadResultsFileErr);
                return null;
            }

            ParameterCollection parameters = _calvinData.DataHeader.Parameters;
            // Top-level parameters must match the whole name, compared case-insensitively through
            // ToLower; paraName must not be null.
            foreach (IParameter item in parameters)
            {
                if (item.Name.ToLower().Equals(paraName.ToLower()))
                {
                    return item.ValueString;
                }
            }

            // Parent headers are searched only when the top level had no match, following the
            // first parent at each level until a header has none.
            DataHeader.ParentDataHeaderAccessor parentHeaders = _calvinData.DataHeader.ParentDataHeaders;
            while (parentHeaders.Count > 0)
            {
                foreach (IParameter item in parentHeaders[0].Parameters)
                {
                    // At parent levels a substring is enough: a query "abc" matches a parameter
                    // named "xabcy", and the first hit in header order wins.
                    if (item.Name.ToLower().Contains(paraName.ToLower()))
                    {
                        return item.ValueString;
                    }
                }
                parentHeaders = parentHeaders[0].ParentDataHeaders;
            }
            // Empty string means no match anywhere; null is returned only when no data is loaded.
            return string.Empty;
        }
        #endregion


        private bool IsTherePar(CNSegment paraSegmentInfo)
        {
            // The map lookup runs before the chromosome check, so _parEntities needs an entry for
            // every chromosome passed in, autosomes included.
            List<Zensaro.CytoIVD.Annotation.Par> parEntities = _parEntities[paraSegmentInfo.Chromosome];
            // Only chromosomes 24 and 25 can report PAR overlap.
            if (paraSegmentInfo.Chromosome != 24 && paraSegmentInfo.Chromosome != 25)
            {
                return false;
            }
            if (parEntities == null || parEntities.Count == 0)
            {
                return false;
            }
            // Keeps entries whose chr text equals the name from ConvertIndexToChromosomeName,
            // "chrX" or "chrY" here, so entries under another name are ignored even in this
            // chromosome's list.
            List<Zensaro.CytoIVD.Annotation.Par> filterParEntities = parEntities.FindAll(x => x.chr == ConvertIndexToChromosomeName(paraSegmentInfo.Chromosome));
            filterParEntities = filterParEntities.FindAll(x =>
            {
                // A PAR is rejected only when neither of its ends lies inside the segment and
                // neither segment end lies inside it, bounds inclusive; for segment 100-200, PARs
                // 150-300, 50-300 and 200-300 count, while 250-300 does not.
                if ((x.start < paraSegmentInfo.StartPosition || x.start > paraSegmentInfo.StopPosition)
                    && (x.stop < paraSegmentInfo.StartPosition || x.stop > paraSegmentInfo.StopPosition)
                    && (paraSegmentInfo.StartPosition < x.start || paraSegmentInfo.StartPosition > x.stop)
                    && (paraSegmentInfo.StopPosition < x.start || paraSegmentInfo.StopPosition > x.stop))
                {
                    return false;
                }
                return true;
            });
            if (filterParEntities == null || filterParEntities.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps 1 to 22 onto "chr1" to "chr22", 24 onto "chrX" and 25 onto "chrY"; 23 and any other
        /// byte give an empty string.
        /// </summary>
        private string ConvertIndexToChromosomeName(byte chromIndex)
        {
            if (chromIndex >= 1 && 22 >= chromIndex)
            {
                return string.Format("chr{0}", chromIndex);
            }
            if (chromIndex.Equals((byte)24))
            {
                return "chrX";
            }
            if (chromIndex.Equals((byte)25))
            {
                return "chrY";
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns whether any BED region overlaps the segment and, as a side effect, stores those
        /// regions on segment.OverlappedClinicalRegions; both use the same inclusive four-way test.
        /// </summary>
        private bool IsThereOverlap(CNSegment segment, List<Zensaro.CytoIVD.BED.BedRegion> listBedRegion)
        {
            // The readers already pass this chromosome's list; the filter still drops regions
            // whose own Chromosome field differs.
            List<Zensaro.CytoIVD.BED.BedRegion> chromBedRegion = listBedRegion.FindAll(bedRegion => (bedRegion.Chromosome == segment.Chromosome));
            // For a segment at 1,000-2,000, a region 2,000-3,000 overlaps because its Start equals
            // StopPosition, and a region 500-5,000 overlaps because it contains the segment start.
            segment.OverlappedClinicalRegions =
                chromBedRegion.Where(
                    bedRegion =>
                        (bedRegion.Start >= segment.StartPosition && bedRegion.Start <= segment.StopPosition) ||
                        (bedRegion.End >= segment.StartPosition && bedRegion.End <= segment.StopPosition) ||
                        (segment.StartPosition >= bedRegion.Start && segment.StartPosition <= bedRegion.End) ||
                        (segment.StopPosition >= bedRegion.Start && segment.StopPosition <= bedRegion.End))
                    .ToList();
            // Same predicate as above, so this is true exactly when OverlappedClinicalRegions is
            // non-empty.
            return chromBedRegion.Exists(bedRegion => ((bedRegion.Start >= segment.StartPosition && bedRegion.Start <= segment.StopPosition) ||
                (bedRegion.End >= segment.StartPosition && bedRegion.End <= segment.StopPosition) ||
                (segment.StartPosition >= bedRegion.Start && segment.StartPosition <= bedRegion.End) ||
                (segment.StopPosition >= bedRegion.Start && segment.StopPosition <= bedRegion.End)));
        }

        /// <summary>
        /// Compares State exactly with the normal value, with no tolerance: on chromosome 5, State
        /// 2.0 is Normal, 2.1 is Gain and 1.9 is Loss.
        /// </summary>
        private TypeCNState GetSegmentState(CNSegment segment, byte gender)
        {
            TypeCNState type = TypeCNState.Normal;
            double normalState = GetNormalState(segment, gender);
            if (segment.State > normalState)
            {
                type = TypeCNState.Gain;
            }
            else if (segment.State < normalState)
            {
                type = TypeCNState.Loss;
            }
            else
            {
                type = TypeCNState.Normal;
            }
            return type;
        }

        /// <summary>
        /// Chooses the normal copy number: 2 by default; with IsTherePar set, 24 gives 2 and 25
        /// gives 0; without it, gender 0 gives 1 on both 24 and 25, gender 1 gives 2 on 24 and 0 on
        /// 25, and any other gender keeps 2.
        /// </summary>
        private double GetNormalState(CNSegment segment, byte gender)
        {
            double state = 2;                //Normal value for Copy number, so when Normal state will be 2

            // PAR overlap overrides the gender branches entirely.
            if (segment.IsTherePar)
            {
                if (segment.Chromosome.Equals((byte)24))
                {
                    state = 2;
                }
                else if (segment.Chromosome.Equals((byte)25))
                {
                    state = 0;
                }
            }
            else
            {
                // Only the values 0 and 1 change anything; chromosomes 1 to 22 stay at 2 in every
                // branch.
                if (gender.Equals((byte)0))
                {
                    if (segment.Chromosome.Equals((byte)24) || segment.Chromosome.Equals((byte)25))
                    {
                        state = 1;
                    }
                }
                else if (gender.Equals((byte)1))
                {
                    if (segment.Chromosome.Equals((byte)24))
                    {
                        state = 2;
                    }
                    else if (segment.Chromosome.Equals((byte)25))
                    {
                        state = 0;
                    }
                }
            }
            return state;
        }
    }
}
