/*
 * Tests ResultsFileProcessor end to end, using files that CalvinFileWriter writes into a temporary
 * folder which Dispose deletes. The Open helper writes a file with the sex call in the data header
 * and one parameter in the parent header. It gives X and Y one PAR each, passes the shared _bed
 * table, records every Error message in _errors and asserts that Open succeeds. Each test then
 * reads one chromosome or all of them and checks the rows, the classification of segments, the
 * parameter lookup, and the errors raised before Open and after Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zensaro.CytoIVD.Annotation;
using Zensaro.CytoIVD.BED;

namespace Zensaro.CytoIVD.ResultsFile.Tests
{
    public class ResultsFileProcessorTests : IDisposable
    {
        private const string GenderCall = "zensaro-chipsummary-Y-gender-call";
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// folder, _errors list and _bed table.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("resultsfile").FullName;
        private readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Tests add clinical regions to _bed before calling Open, which hands this same dictionary
        /// to the processor.
        /// </summary>
        private readonly Dictionary<byte, List<BedRegion>> _bed = Table<BedRegion>();

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Keys 1 to 22, 24 and 25, as the reader's own dictionaries.
        private static Dictionary<byte, List<T>> Table<T>()
        {
            var table = new Dictionary<byte, List<T>>();
            foreach (byte chromosome in Enumerable.Range(1, 22).Concat(new[] { 24, 25 }))
            {
                table.Add(chromosome, new List<T>());
            }
            return table;
        }

        private ResultsFileProcessor Open(string gender, Action<CalvinFileWriter> fill)
        {
            var writer = new CalvinFileWriter();
            writer.HeaderParameters.Add(GenderCall, gender);
            writer.ParentParameters.Add("zensaro-algorithm-param-state-model", "HMM");
            // fill runs after the two header parameters are set, so a test can add rows or further
            // parameters.
            fill(writer);
            string path = Path.Combine(_folder, Guid.NewGuid() + ".cychp");
            writer.Write(path);
            var pars = Table<Par>();
            // X gets one PAR, from 60001 to 2699520. The classification test places one X segment
            // inside it and one outside it.
            pars[24].Add(new Par { chr = "chrX", start = 60001, stop = 2699520 });
            pars[25].Add(new Par { chr = "chrY", start = 10001, stop = 2649520 });
            var processor = new ResultsFileProcessor(path, pars, _bed);
            processor.Error += (sender, args) => _errors.Add(args.Message);
            Assert.True(processor.Open());
            return processor;
        }

        [Theory]
        [InlineData("male", 0)]
        [InlineData("Female", 1)]
        [InlineData("unknown", 255)]
        public void Open_ReadsTheSexCall(string call, byte gender)
        {
            // The "Female" case shows that the sex call is matched without regard to case, through
            // the ToLower in GetGender.
            Assert.Equal(gender, Open(call, writer => { }).Gender);
            Assert.Empty(_errors);
        }

        [Fact]
        public void Open_FileThatIsNotCalvin_ReturnsFalseAndRaisesError()
        {
            string path = Path.Combine(_folder, "text.cychp");
            File.WriteAllText(path, "ProbeSetName\tChromosome\tPosition\n");
            var processor = new ResultsFileProcessor(path, Table<Par>(), _bed);
            processor.Error += (sender, args) => _errors.Add(args.Message);

            Assert.False(processor.Open());
            // The failed Open raises Error exactly once.
            Assert.Single(_errors);
        }

        [Fact]
        public void ReadCopyNumberSets_GivesTheChromosomesRows()
        {
            var processor = Open("male", writer =>
            {
                writer.CopyNumber.Add(new object[] { "cn1", (byte)1, 100u, 0.5f, 0.25f });
                writer.CopyNumber.Add(new object[] { "cn2", (byte)2, 200u, -0.5f, -0.25f });
                writer.CopyNumber.Add(new object[] { "cn3", (byte)1, 300u, -1f, -0.75f });
                writer.CopyNumber.Add(new object[] { "cnX", (byte)24, 400u, 0f, 0f });
            });
            int completed = 0;
            processor.ReadCopynumberSetsCompleted += (sender, args) => completed++;

            // Only chromosome 1's rows come back, in file order. Position and the two ratios come
            // back as doubles.
            var chromosome1 = processor.ReadCopyNumberSets(1);
            Assert.Equal(new[] { "cn1", "cn3" }, chromosome1.Select(row => row.ProbeSetName));
            Assert.Equal(new[] { 100.0, 300.0 }, chromosome1.Select(row => row.Position));
            Assert.Equal(new[] { 0.5, -1.0 }, chromosome1.Select(row => row.Log2Ratio));
            Assert.Equal(new[] { 0.25, -0.75 }, chromosome1.Select(row => row.SmoothSignal));

            var all = processor.ReadAllCopyNumberSets();
            Assert.Equal(new[] { "cn2" }, all[2].Select(row => row.ProbeSetName));
            Assert.Equal(new byte[] { 24 }, all[24].Select(row => row.Chromosome));
            Assert.Equal(2, all[1].Count);
            // One ReadCopyNumberSets call and one ReadAllCopyNumberSets call raise the completed
            // event once each, for a total of two.
            Assert.Equal(2, completed);
        }

        [Fact]
        public void ReadCopyNumberSets_OverOneBlock_GivesEveryRowOnce()
        {
            var processor = Open("male", writer =>
            {
                // There are 100001 rows on one chromosome. Checking the count, the number of
                // distinct positions and both end rows would show any row dropped or read twice
                // where one block of rows ends and the next begins.
                for (uint i = 0; i <= 100000; i++)
                {
                    writer.CopyNumber.Add(new object[] { "p" + i, (byte)5, i, 0f, 0f });
                }
            });

            var rows = processor.ReadCopyNumberSets(5);

            Assert.Equal(100001, rows.Count);
            Assert.Equal(100001, rows.Select(row => row.Position).Distinct().Count());
            Assert.Equal("p0", rows[0].ProbeSetName);
            Assert.Equal("p100000", rows[100000].ProbeSetName);
        }

        [Fact]
        public void ReadAllelePeaksSets_GivesAPointPerPeak()
        {
            var processor = Open("male", writer =>
            {
                // For ap1, AllelePeaks0 is 511 | 1 << 10 = 511 + 1024 = 1535. The asserts expect
                // two points for ap1, at GraphYCoord 0 and -3, each carrying 1535. They expect one
                // point for ap2, which has only AllelePeaks1 set.
                writer.AllelePeaks.Add(new object[] { "ap1", (byte)3, 500u, 511u | (1u << 10), 0u });
                writer.AllelePeaks.Add(new object[] { "ap2", (byte)3, 600u, 0u, 511u });
                writer.AllelePeaks.Add(new object[] { "ap3", (byte)4, 700u, 511u, 0u });
            });

            var chromosome3 = processor.ReadAllelePeaksSets(3);
            Assert.Equal(new[] { "ap1", "ap1", "ap2" }, chromosome3.Select(point => point.ProbeSetName));
            Assert.Equal(new[] { 0f, -3f, 0f }, chromosome3.Select(point => point.GraphYCoord));
            Assert.Equal(new[] { 1535u, 1535u, 0u }, chromosome3.Select(point => point.AllelePeaks0));
            Assert.Equal(new[] { 0u, 0u, 511u }, chromosome3.Select(point => point.AllelePeaks1));
            Assert.Equal(600u, chromosome3[2].Position);

            var all = processor.ReadAllAllelePeaksSets();
            Assert.Equal(3, all[3].Count);
            Assert.Equal(new[] { "ap3" }, all[4].Select(point => point.ProbeSetName));
        }

        [Fact]
        public void ReadCNSegments_ClassifiesBySexParAndClinicalRegions()
        {
            var inside = new BedRegion { Chromosome = 1, Start = 1200, End = 1300 };
            var touching = new BedRegion { Chromosome = 1, Start = 2000, End = 2500 };
            _bed[1].Add(inside);
            _bed[1].Add(touching);
            _bed[1].Add(new BedRegion { Chromosome = 1, Start = 9000, End = 9500 });
            _bed[2].Add(new BedRegion { Chromosome = 2, Start = 1200, End = 1300 });
            var processor = Open("male", writer =>
            {
                // The file's 1001–2000 comes back as 1000–2000: the start is one lower and the
                // stop is unchanged. Region "inside" (1200–1300) lies within this segment, and
                // "touching" (2000–2500) shares the end 2000 and still counts as an overlap. The
                // 9000–9500 region and the chromosome 2 region do not count. States 3, 1 and 2 map
                // to Gain, Loss and Normal. A NaN state is read as 0 and typed Loss.
                writer.CN.Add(new object[] { (byte)1, 1001u, 2000u, 10, 3f });
                writer.CN.Add(new object[] { (byte)1, 3001u, 4000u, 5, 1f });
                writer.CN.Add(new object[] { (byte)1, 5001u, 6000u, 6, 2f });
                writer.CN.Add(new object[] { (byte)1, 7001u, 8000u, 7, float.NaN });
                writer.CN.Add(new object[] { (byte)24, 3000001u, 4000000u, 8, 1f });
                // The segment from 100001 to 200000 lies inside the X PAR, so IsTherePar is true.
                // The segment at 3000001 is outside it. For a male, X at states 1 and 2 and Y at
                // state 1 are all asserted Normal.
                writer.CN.Add(new object[] { (byte)24, 100001u, 200000u, 9, 2f });
                writer.CN.Add(new object[] { (byte)25, 3000001u, 4000000u, 4, 1f });
            });

            var chromosome1 = processor.ReadCNSegments(1);
            Assert.Equal(new uint[] { 1000, 3000, 5000, 7000 }, chromosome1.Select(segment => segment.StartPosition));
            Assert.Equal(new uint[] { 2000, 4000, 6000, 8000 }, chromosome1.Select(segment => segment.StopPosition));
            Assert.Equal(new[] { 10, 5, 6, 7 }, chromosome1.Select(segment => segment.MarkerCount));
            Assert.Equal(new[] { 3.0, 1.0, 2.0, 0.0 }, chromosome1.Select(segment => segment.State));
            Assert.Equal(new[] { TypeCNState.Gain, TypeCNState.Loss, TypeCNState.Normal, TypeCNState.Loss },
                chromosome1.Select(segment => segment.Type));
            Assert.Equal(new[] { true, false, false, false }, chromosome1.Select(segment => segment.IsThereOverlap));
            Assert.Equal(new[] { inside, touching }, chromosome1[0].OverlappedClinicalRegions);
            // A segment with no overlap gets an empty list, not null.
            Assert.Empty(chromosome1[1].OverlappedClinicalRegions);

            var all = processor.ReadAllCNSegments();
            Assert.Equal(new[] { false, true }, all[24].Select(segment => segment.IsTherePar));
            Assert.Equal(new[] { TypeCNState.Normal, TypeCNState.Normal }, all[24].Select(segment => segment.Type));
            Assert.Equal(TypeCNState.Normal, Assert.Single(all[25]).Type);
            Assert.Equal(4, all[1].Count);
        }

        [Fact]
        public void ReadCNSegments_Female_XNormalAtTwoAndYAtNone()
        {
            var processor = Open("female", writer =>
            {
                // For a female, the asserts expect X at state 2 to be Normal and X at state 1 to
                // be Loss, and Y at state 0 to be Normal.
                writer.CN.Add(new object[] { (byte)24, 3000001u, 4000000u, 8, 2f });
                writer.CN.Add(new object[] { (byte)24, 5000001u, 6000000u, 8, 1f });
                writer.CN.Add(new object[] { (byte)25, 3000001u, 4000000u, 4, 0f });
            });

            var all = processor.ReadAllCNSegments();

            Assert.Equal(new[] { TypeCNState.Normal, TypeCNState.Loss }, all[24].Select(segment => segment.Type));
            Assert.Equal(TypeCNState.Normal, Assert.Single(all[25]).Type);
        }

        [Fact]
        public void ReadLOHSegments_GivesTheChromosomesSegments()
        {
            var processor = Open("male", writer =>
            {
                writer.LOH.Add(new object[] { (byte)1, 1001u, 2000u, 10, (byte)1 });
                writer.LOH.Add(new object[] { (byte)2, 501u, 900u, 3, (byte)0 });
            });

            var segment = Assert.Single(processor.ReadLOHSegments(1));
            // LOH segments also come back with the start one lower: 1001 becomes 1000.
            Assert.Equal((1000u, 2000u, 10, (byte)1), (segment.StartPosition, segment.StopPosition, segment.MarkerCount, segment.LOH));

            var all = processor.ReadAllLOHSegments();
            segment = Assert.Single(all[2]);
            Assert.Equal((500u, 900u, 3, (byte)0), (segment.StartPosition, segment.StopPosition, segment.MarkerCount, segment.LOH));
            Assert.Single(all[1]);
        }

        [Fact]
        public void FindParameterFromCychp_MatchesHeaderByWholeNameAndParentsByPart()
        {
            var processor = Open("male", writer => { });

            // A header parameter is found when its whole name matches, regardless of case, as the
            // upper-cased call shows. A parent parameter is found by part of its name. "Y-gender"
            // is only part of a header name, so the lookup returns an empty string.
            Assert.Equal("male", processor.FindParameterFromCychp(GenderCall.ToUpper()));
            Assert.Equal("HMM", processor.FindParameterFromCychp("state-model"));
            Assert.Equal("", processor.FindParameterFromCychp("Y-gender"));
        }

        [Fact]
        public void Close_ReadersReturnNullAndRaiseError()
        {
            var processor = Open("male", writer => { });

            // Closing a second time still returns true.
            Assert.True(processor.Close());
            Assert.True(processor.Close());

            Assert.Null(processor.ReadCopyNumberSets(1));
            Assert.Null(processor.ReadAllCopyNumberSets());
            Assert.Null(processor.ReadAllelePeaksSets(1));
            Assert.Null(processor.ReadAllAllelePeaksSets());
            Assert.Null(processor.ReadCNSegments(1));
            Assert.Null(processor.ReadAllCNSegments());
            Assert.Null(processor.ReadLOHSegments(1));
            Assert.Null(processor.ReadAllLOHSegments());
            Assert.Null(processor.FindParameterFromCychp(GenderCall));
            // Nine calls give nine errors: each of the eight readers and FindParameterFromCychp
            // return null and raise Error once.
            Assert.Equal(9, _errors.Count);
        }

        [Fact]
        public void Reader_BeforeOpen_RaisesTheResourceText()
        {
            var processor = new ResultsFileProcessor(Path.Combine(_folder, "none.cychp"), Table<Par>(), _bed);
            processor.Error += (sender, args) => _errors.Add(args.Message);

            Assert.Null(processor.ReadCNSegments(1));

            // The message before Open is asserted to be exactly this text, with {0} included.
            Assert.Equal("Read results file failed, error info: {0}", Assert.Single(_errors));
        }
    }
}
