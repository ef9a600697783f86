using System.Collections.Generic;

namespace PVD2Model
{
    /// <summary>
    /// A table of doubles: the column names and the values row by row.
    /// </summary>
    public interface IDataset
    {
        string[] Columns { get; }
        IEnumerable<double> Data { get; }
    }

    /// <summary>
    /// Memory allocation data of one frame, per allocation site.
    /// </summary>
    public interface IMemoryDataset
    {
    }
}
