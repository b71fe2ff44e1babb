/*
 * Builds a Calvin generic data file for the tests. Callers fill the header parameters and the row
 * lists, and Write lays everything out in a single pass. Integers and lengths are written
 * big-endian. The link from the file header to the first group, from each group to the next, from
 * each data set to the next, and from each data set to its first row is written first as a zero
 * placeholder. That placeholder is patched with the real stream position once the writer reaches
 * its target, which is the chain CalvinProcessor follows when reading. Column widths are computed
 * from all rows before any row is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zensaro.CytoIVD.ResultsFile.Tests
{
    /// <summary>
    /// Test data: writes a Calvin generic data file as shared/calvin-format.md lays it out, with a
    /// data header of text parameters and one parent header, and the ProbeSets and Segments groups
    /// with the four data sets that the library reads. Rows hold their cells in column order.
    /// </summary>
    public class CalvinFileWriter
    {
        /// <summary>
        /// These type codes index CalvinProcessor's column types: 7 is an ASCII string, 1 a byte, 5
        /// a uint, 6 a float and 4 an int. Each row array must hold its cells in this column order.
        /// </summary>
        private static readonly (string Name, byte Type)[] CopyNumberColumns =
            { ("ProbeSetName", 7), ("Chromosome", 1), ("Position", 5), ("Log2Ratio", 6), ("SmoothSignal", 6) };
        private static readonly (string Name, byte Type)[] AllelePeaksColumns =
            { ("ProbeSetName", 7), ("Chromosome", 1), ("Position", 5), ("AllelePeaks0", 5), ("AllelePeaks1", 5) };
        private static readonly (string Name, byte Type)[] CNColumns =
            { ("Chromosome", 1), ("StartPosition", 5), ("StopPosition", 5), ("MarkerCount", 4), ("State", 6) };
        private static readonly (string Name, byte Type)[] LOHColumns =
            { ("Chromosome", 1), ("StartPosition", 5), ("StopPosition", 5), ("MarkerCount", 4), ("LOH", 1) };

        public Dictionary<string, string> HeaderParameters { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> ParentParameters { get; } = new Dictionary<string, string>();
        /// <summary>
        /// The switch in WriteGroup writes each cell according to its runtime type, so a cell's CLR
        /// type must match its column's code.
        /// </summary>
        public List<object[]> CopyNumber { get; } = new List<object[]>();
        public List<object[]> AllelePeaks { get; } = new List<object[]>();
        public List<object[]> CN { get; } = new List<object[]>();
        public List<object[]> LOH { get; } = new List<object[]>();

        private BinaryWriter _writer;

        public void Write(string path)
        {
            using (_writer = new BinaryWriter(File.Create(path)))
            {
                _writer.Write((byte)59);
                _writer.Write((byte)1);
                // The group count is fixed at 2 and must match the number of WriteGroup calls
                // below.
                Int(2);
                // This placeholder is the file header's link to the first group. The first
                // WriteGroup patches it, once the data header has been written.
                long groupLink = Placeholder();
                WriteDataHeader(HeaderParameters, ParentParameters);
                WriteGroup(ref groupLink, "ProbeSets", ("CopyNumber", CopyNumberColumns, CopyNumber), ("AllelePeaks", AllelePeaksColumns, AllelePeaks));
                WriteGroup(ref groupLink, "Segments", ("CN", CNColumns, CN), ("LOH", LOHColumns, LOH));
            }
        }

        private void WriteDataHeader(Dictionary<string, string> parameters, Dictionary<string, string> parentParameters)
        {
            String("results");
            String(Guid.NewGuid().ToString());
            // The creation time and the locale are fixed strings, which the reader reads and
            // drops.
            WString("2026-12-13T00:00:00Z");
            WString("en-US");
            Int(parameters.Count);
            foreach (var parameter in parameters)
            {
                WString(parameter.Key);
                // Each value gets a trailing NUL and is encoded as UTF-16 big-endian, so it is 2 ×
                // (characters + 1) bytes long. The reader trims trailing NULs from text/plain
                // values.
                byte[] value = Encoding.BigEndianUnicode.GetBytes(parameter.Value + "\0");
                Int(value.Length);
                _writer.Write(value);
                WString("text/plain");
            }
            // Passing null for the parent's own parent ends the recursion after one level.
            Int(parentParameters == null ? 0 : 1);
            if (parentParameters != null)
            {
                WriteDataHeader(parentParameters, null);
            }
        }

        private void WriteGroup(ref long groupLink, string name, params (string Name, (string Name, byte Type)[] Columns, List<object[]> Rows)[] dataSets)
        {
            // Patch points the previous link, which is either the file header's or the previous
            // group's, at this group. The last group's next-group link stays zero.
            Patch(groupLink);
            groupLink = Placeholder();
            long dataSetLink = Placeholder();
            Int(dataSets.Length);
            WString(name);
            foreach (var dataSet in dataSets)
            {
                Patch(dataSetLink);
                long firstRow = Placeholder();
                dataSetLink = Placeholder();
                WString(dataSet.Name);
                // Each data set is written with zero parameters.
                Int(0);
                Int(dataSet.Columns.Length);
                int[] sizes = new int[dataSet.Columns.Length];
                for (int c = 0; c < sizes.Length; c++)
                {
                    // A string column's width is 4 length bytes plus its longest string. For
                    // example, "cn1" and "cnX" give 4 + 3 = 7. An empty data set gives 4, through
                    // DefaultIfEmpty(0). Byte columns take 1 byte, and all other columns take 4.
                    sizes[c] = dataSet.Columns[c].Type == 7 ? 4 + dataSet.Rows.Select(r => ((string)r[c]).Length).DefaultIfEmpty(0).Max()
                        : dataSet.Columns[c].Type == 1 ? 1 : 4;
                    WString(dataSet.Columns[c].Name);
                    _writer.Write(dataSet.Columns[c].Type);
                    Int(sizes[c]);
                }
                Int(dataSet.Rows.Count);
                // firstRow is patched right after the row count, so the rows directly follow the
                // column list.
                Patch(firstRow);
                foreach (object[] row in dataSet.Rows)
                {
                    for (int c = 0; c < sizes.Length; c++)
                    {
                        switch (row[c])
                        {
                            case string text:
                                Int(text.Length);
                                // The length prefix holds the real length, and the padding fills
                                // the rest of the cell width with NULs, so every row has the same
                                // width.
                                _writer.Write(Encoding.ASCII.GetBytes(text.PadRight(sizes[c] - 4, '\0')));
                                break;
                            case byte value:
                                _writer.Write(value);
                                break;
                            case float value:
                                BigEndian(BitConverter.GetBytes(value));
                                break;
                            default:
                                // Int and uint cells share this branch. Convert.ToUInt32 gives the
                                // same four bytes as the int for any value that is not negative.
                                BigEndian(BitConverter.GetBytes(Convert.ToUInt32(row[c])));
                                break;
                        }
                    }
                }
            }
        }

        // Writes a zero position and returns where it stands, for Patch to fill in.
        private long Placeholder()
        {
            long at = _writer.BaseStream.Position;
            Int(0);
            return at;
        }

        // Writes the current position at a placeholder.
        private void Patch(long at)
        {
            long here = _writer.BaseStream.Position;
            _writer.BaseStream.Position = at;
            // Positions are stored as 4-byte values, so the stream position is cast to int here.
            Int((int)here);
            _writer.BaseStream.Position = here;
        }

        private void Int(int value)
        {
            BigEndian(BitConverter.GetBytes(value));
        }

        private void String(string text)
        {
            Int(text.Length);
            _writer.Write(Encoding.ASCII.GetBytes(text));
        }

        private void WString(string text)
        {
            Int(text.Length);
            _writer.Write(Encoding.BigEndianUnicode.GetBytes(text));
        }

        private void BigEndian(byte[] bytes)
        {
            // BitConverter gives bytes in the machine's order. On a little-endian machine,
            // reversing them gives the big-endian order that CalvinProcessor.Decode reads.
            Array.Reverse(bytes);
            _writer.Write(bytes);
        }
    }
}
