// Stand-in for the maker's Calvin generic data file reader (a .cychp results file is one): reads
// the file header, the data header with its parameters and parent headers, the data groups and
// data sets, and then their rows, as ../shared/calvin-format.md lays them out. It has only the
// members that the ResultsFile library calls; the real library replaces this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zensaro.Data.Calvin
{
    public class CalvinProcessor
    {
        private static readonly Type[] ColumnTypes =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(float), typeof(string), typeof(string)
        };

        // Type codes of the numeric parameter values, by MIME type.
        private static readonly Dictionary<string, byte> NumberMimeTypes = new Dictionary<string, byte>
        {
            { "text/x-calvin-integer-8", 0 },
            { "text/x-calvin-unsigned-integer-8", 1 },
            { "text/x-calvin-integer-16", 2 },
            { "text/x-calvin-unsigned-integer-16", 3 },
            { "text/x-calvin-integer-32", 4 },
            { "text/x-calvin-unsigned-integer-32", 5 },
            { "text/x-calvin-float", 6 }
        };

        private readonly Stream _stream;
        private readonly CalvinData _data;

        private CalvinProcessor(Stream stream, CalvinData data)
        {
            _stream = stream;
            _data = data;
        }

        /// <summary>
        /// Reads every header of the file; the returned processor keeps the stream to read rows.
        /// </summary>
        public static CalvinProcessor OpenCalvinData(Stream stream, out CalvinData calvinData)
        {
            CalvinProcessor processor = new CalvinProcessor(stream, new CalvinData());
            stream.Position = 0;
            byte magic = processor.ReadBytes(1)[0];
            byte version = processor.ReadBytes(1)[0];
            if (magic != 59 || version != 1)
            {
                throw new InvalidDataException("Not a Calvin generic data file.");
            }
            int groupCount = processor.ReadInt();
            uint groupPosition = processor.ReadUInt();
            processor._data.DataHeader = processor.ReadDataHeader();
            for (int g = 0; g < groupCount; g++)
            {
                stream.Position = groupPosition;
                groupPosition = processor.ReadUInt();
                uint dataSetPosition = processor.ReadUInt();
                int dataSetCount = processor.ReadInt();
                DataGroup group = new DataGroup { Name = processor.ReadWString() };
                for (int d = 0; d < dataSetCount; d++)
                {
                    stream.Position = dataSetPosition;
                    DataSet dataSet = new DataSet { FirstRowPosition = processor.ReadUInt() };
                    dataSetPosition = processor.ReadUInt();
                    dataSet.Name = processor.ReadWString();
                    processor.ReadParameters(new ParameterCollection());
                    uint columnCount = processor.ReadUInt();
                    for (uint c = 0; c < columnCount; c++)
                    {
                        string name = processor.ReadWString();
                        byte type = processor.ReadBytes(1)[0];
                        Column column = (Column)Activator.CreateInstance(typeof(Column<>).MakeGenericType(ColumnTypes[type]));
                        column.Name = name;
                        column.Type = type;
                        column.Offset = dataSet.RowWidth;
                        dataSet.RowWidth += processor.ReadInt();
                        dataSet.Columns[name] = column;
                    }
                    dataSet.RowCount = processor.ReadUInt();
                    group.DataSets[dataSet.Name] = dataSet;
                }
                processor._data.DataGroups[group.Name] = group;
            }
            calvinData = processor._data;
            return processor;
        }

        public uint GetDataSetRowCount(string dataGroupName, string dataSetName)
        {
            return _data.DataGroups[dataGroupName].DataSets[dataSetName].RowCount;
        }

        /// <summary>
        /// A cursor over the data set's rows that reads at most bufferRows rows from the file at a time.
        /// </summary>
        public IDataSetCursor OpenDataSet(string dataGroupName, string dataSetName, uint bufferRows)
        {
            return new DataSetCursor(this, _data.DataGroups[dataGroupName].DataSets[dataSetName], bufferRows);
        }

        internal byte[] ReadBytes(long position, int count)
        {
            _stream.Position = position;
            return ReadBytes(count);
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(bytes, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("The Calvin file ends early.");
                }
                read += n;
            }
            return bytes;
        }

        private int ReadInt()
        {
            return (int)Decode(ReadBytes(4), 0, 4);
        }

        private uint ReadUInt()
        {
            return (uint)Decode(ReadBytes(4), 0, 5);
        }

        private string ReadString()
        {
            return Encoding.ASCII.GetString(ReadBytes(ReadInt()));
        }

        private string ReadWString()
        {
            return Encoding.BigEndianUnicode.GetString(ReadBytes(2 * ReadInt()));
        }

        private DataHeader ReadDataHeader()
        {
            DataHeader header = new DataHeader();
            ReadString();   // data type id
            ReadString();   // file id
            ReadWString();  // creation date and time
            ReadWString();  // locale
            ReadParameters(header.Parameters);
            int parentCount = ReadInt();
            for (int i = 0; i < parentCount; i++)
            {
                header.ParentDataHeaders.Add(ReadDataHeader());
            }
            return header;
        }

        private void ReadParameters(ParameterCollection parameters)
        {
            int count = ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = ReadWString();
                byte[] value = ReadBytes(ReadInt());
                string mimeType = ReadWString();
                byte type;
                string text;
                if (NumberMimeTypes.TryGetValue(mimeType, out type))
                {
                    text = Convert.ToString(Decode(value, 0, type), CultureInfo.InvariantCulture);
                }
                else if (mimeType == "text/plain")
                {
                    text = Encoding.BigEndianUnicode.GetString(value).TrimEnd('\0');
                }
                else
                {
                    text = Encoding.ASCII.GetString(value).TrimEnd('\0');
                }
                parameters.Add(new Parameter { Name = name, ValueString = text });
            }
        }

        /// <summary>
        /// The big-endian value of the given column type code at data[offset].
        /// </summary>
        internal static object Decode(byte[] data, int offset, byte type)
        {
            switch (type)
            {
                case 0:
                    return (sbyte)data[offset];
                case 1:
                    return data[offset];
                case 2:
                    return BitConverter.ToInt16(Reversed(data, offset, 2), 0);
                case 3:
                    return BitConverter.ToUInt16(Reversed(data, offset, 2), 0);
                case 4:
                    return BitConverter.ToInt32(Reversed(data, offset, 4), 0);
                case 5:
                    return BitConverter.ToUInt32(Reversed(data, offset, 4), 0);
                case 6:
                    return BitConverter.ToSingle(Reversed(data, offset, 4), 0);
                case 7:
                    return Encoding.ASCII.GetString(data, offset + 4, (int)Decode(data, offset, 4));
                case 8:
                    return Encoding.BigEndianUnicode.GetString(data, offset + 4, 2 * (int)Decode(data, offset, 4));
                default:
                    throw new InvalidDataException("Unknown column type " + type + ".");
            }
        }

        // The bytes in the machine's order, for BitConverter.
        private static byte[] Reversed(byte[] data, int offset, int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(data, offset, bytes, 0, count);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
