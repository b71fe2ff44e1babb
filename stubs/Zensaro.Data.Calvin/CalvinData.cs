// Stand-in for the maker's Calvin generic data file reader: the file's headers, as
// CalvinProcessor reads them. The real library replaces this project.
using System;
using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
    public class CalvinData
    {
        public DataHeader DataHeader { get; internal set; }
        public Dictionary<string, DataGroup> DataGroups { get; } = new Dictionary<string, DataGroup>();
    }

    public class DataGroup
    {
        public string Name { get; internal set; }
        public Dictionary<string, DataSet> DataSets { get; } = new Dictionary<string, DataSet>();
    }

    public class DataSet
    {
        public string Name { get; internal set; }
        public Dictionary<string, Column> Columns { get; } = new Dictionary<string, Column>();
        internal uint FirstRowPosition { get; set; }
        internal uint RowCount { get; set; }
        internal int RowWidth { get; set; }
    }

    /// <summary>
    /// A data set's column: its type code and where its cell lies in a row.
    /// </summary>
    public class Column
    {
        public string Name { get; internal set; }
        internal byte Type { get; set; }
        internal int Offset { get; set; }
    }

    /// <summary>
    /// A column whose cells are of type T; cast a Column to it by its type code.
    /// </summary>
    public class Column<T> : Column
    {
    }

    public class DataHeader
    {
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public ParentDataHeaderAccessor ParentDataHeaders { get; } = new ParentDataHeaderAccessor();

        public class ParentDataHeaderAccessor : List<DataHeader>
        {
        }
    }

    public class ParameterCollection : List<IParameter>
    {
    }

    public interface IParameter
    {
        string Name { get; }
        string ValueString { get; }
    }

    internal class Parameter : IParameter
    {
        public string Name { get; set; }
        public string ValueString { get; set; }
    }
}
