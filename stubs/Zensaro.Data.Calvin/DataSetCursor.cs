// Stand-in for the maker's Calvin generic data file reader: reads a data set's rows from the
// file, a block of rows at a time. The real library replaces this project.
using System;

namespace Zensaro.Data.Calvin
{
    public interface IDataSetCursor : IDisposable
    {
        /// <summary>
        /// The current row; -1 before the first. The next NextRow moves to Row + 1.
        /// </summary>
        int Row { get; set; }

        bool HasNextRow();

        void NextRow();

        T GetColumnValue<T>(Column<T> column);
    }

    internal class DataSetCursor : IDataSetCursor
    {
        private readonly CalvinProcessor _processor;
        private readonly DataSet _dataSet;
        private readonly uint _bufferRows;
        private byte[] _buffer;
        private int _bufferFirstRow;
        private int _bufferRowCount;

        internal DataSetCursor(CalvinProcessor processor, DataSet dataSet, uint bufferRows)
        {
            _processor = processor;
            _dataSet = dataSet;
            _bufferRows = bufferRows;
            Row = -1;
        }

        public int Row { get; set; }

        public bool HasNextRow()
        {
            return Row + 1 < _dataSet.RowCount;
        }

        public void NextRow()
        {
            Row++;
            if (Row < _bufferFirstRow || Row >= _bufferFirstRow + _bufferRowCount)
            {
                _bufferFirstRow = Row;
                _bufferRowCount = (int)Math.Min(_bufferRows, _dataSet.RowCount - (uint)Row);
                _buffer = _processor.ReadBytes(_dataSet.FirstRowPosition + (long)Row * _dataSet.RowWidth,
                    _bufferRowCount * _dataSet.RowWidth);
            }
        }

        public T GetColumnValue<T>(Column<T> column)
        {
            int offset = (Row - _bufferFirstRow) * _dataSet.RowWidth + column.Offset;
            return (T)CalvinProcessor.Decode(_buffer, offset, column.Type);
        }

        public void Dispose()
        {
            _buffer = null;
        }
    }
}
