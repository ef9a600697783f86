/*
 * Collects named numeric samples, one row per Update call, and plays them back as a flat sequence
 * of doubles, row by row. Each column records the row where it first appeared. From then on it
 * holds one value per row, with 0 filling any row in which it got no value. Data reads the live
 * columns lazily and gives 0 for rows before a column's start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
  public class SparseDataset : IDataset
  {
    /// <summary>
    /// Number of Update calls made so far; a new column takes this value as its Start.
    /// </summary>
    long mOffset;
    List<SparseDatasetColumn> mColumns = new List<SparseDatasetColumn>();
    class SparseDatasetColumn
    {
      public readonly string Name;
      public readonly long Start;
      public readonly List<double> Data;
      public SparseDatasetColumn( string n, long s )
      {
        Name = n;
        Start = s;
        Data = new List<double>();
      }
    };
    public void Update( IList<string> columns, IList<double> data )
    {
      int nCols = columns.SafeCount();
      int nData = data.SafeCount();
      // Names and values pair up by position; extra items on the longer list are dropped.
      int nMin = Math.Min( nCols, nData );
      for( int i = 0; i < nMin; i++ )
      {
        string column = columns[i];
        SparseDatasetColumn matchingColumn = mColumns.Where( item => item.Name == column ).FirstOrDefault();
        if( matchingColumn == null )
        {
          matchingColumn = new SparseDatasetColumn( column, mOffset );
          mColumns.Add( matchingColumn );
        }
        matchingColumn.Data.Add( data[i] );
      }
      foreach( SparseDatasetColumn column in mColumns )
      {
        // Columns given a value in this same loop are not padded again; a name past the last
        // value got none and is padded like a missing one.
        if( !columns.Take( nMin ).Contains( column.Name ) ) column.Data.Add( 0 );
      }
      ++mOffset;
    }
    public string[] Columns { get { return mColumns.Select(item=>item.Name).ToArray(); } }
    /// <summary>
    /// Example: Update(["a"],[1]) then Update(["a","b"],[2,3]) yields 1, 0, 2, 3. In row 0, b has
    /// not started yet; at row 2 no column has data, so the loop ends.
    /// </summary>
    public IEnumerable<double> Data
    {
      get
      {
        double[] currentColumnValues = new double[mColumns.Count];
        for( long offset = 0; ; offset++ )
        {
          bool anyValidData = false;
          for( int i = 0; i < mColumns.Count; i++ )
          {
            SparseDatasetColumn column = mColumns[i];
            if( column.Start > offset )
            {
              // A column that has not started yet still counts as data, which keeps the loop
              // running until its rows are reached.
              anyValidData = true;
              currentColumnValues[i] = 0;
            }
            else
            {
              int idx = (int)(offset - column.Start);
              if( column.Data.Count > idx )
              {
                anyValidData = true;
                currentColumnValues[i] = column.Data[idx];
              }
              else
              {
                currentColumnValues[i] = 0;
              }
            }
          }
          if( anyValidData == false ) break;
          foreach( double value in currentColumnValues )
          {
            yield return value;
          }
        }
      }
    }
  }
}
