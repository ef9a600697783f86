/*
 * Reads and writes datasets as CSV, builds 20-bin histograms, and switches between the flat
 * row-major form and a per-column form. A dataset's Data is one sequence in row order: with
 * columns A,B the values run A0,B0,A1,B1 and so on. ToCSVFile writes that sequence by counting
 * values per row, and FromCSVFile appends each line's fields back in the same order.
 * CreateEnumerableWithOffsetAndStride walks the flat sequence to pull out one column, and
 * ToColumnarRepresentation and FilterColumns use it to split the data into NamedValues and rebuild
 * a smaller BasicDataset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    /// <summary>
    /// One column of a dataset: its name and the values taken from every row.
    /// </summary>
    public class NamedValues
    {
        public readonly string Name;
        public readonly double[] Values;
        /// <summary>
        /// The sequence is turned into an array here, so a lazy source such as a stride reader is
        /// enumerated once, when the object is built.
        /// </summary>
        public NamedValues(string inName, IEnumerable<double> inValues)
            : this(inName, inValues.ToSafeEnumerable().ToArray()) { }
        /// <summary>
        /// The array is stored as given, not copied, so later changes the caller makes to it show
        /// through Values.
        /// </summary>
        public NamedValues(string inName, double[] inValues)
        {
            Name = inName;
            Values = inValues;
        }

    }
    public class Dataset
    {
        //Save a dataset to this filename.
        public static void ToCSVFile(string inFilename, IDataset inDataset)
        {
            // FileMode.Create overwrites any existing file, and the using block closes the writer
            // even if a write throws.
            using (TextWriter writer = new StreamWriter(new FileStream(inFilename, FileMode.Create, FileAccess.Write)))
            {
                string[] columns = inDataset.Columns;
                bool first = true;
                foreach (string col in columns)
                {
                    if (!first)
                        writer.Write(",");
                    first = false;
                    // A column name containing a comma is wrapped in double quotes so it stays a
                    // single header field.
                    if (col.IndexOf(',') != -1)
                    {
                        writer.Write("\"");
                        writer.Write(col);
                        writer.Write("\"");
                    }
                    else
                        writer.Write(col);
                }
                writer.WriteLine();
                int columnlength = columns.Length;
                // currentRow counts down from columnlength-1 to -1, one step per value; a value
                // gets a leading comma unless it is the first in its row. With 3 columns it goes
                // 2,1,0, reaches -1 after the third value, ends the line and resets to 2.
                int currentRow = columnlength - 1;
                foreach (var v in inDataset.Data)
                {
                    double val = (double)v;
                    if (currentRow != columnlength - 1)
                    {
                        writer.Write(",");
                    }

                    writer.Write(val);
                    --currentRow;
                    if (currentRow == -1)
                    {
                        writer.WriteLine();
                        currentRow = columnlength - 1;
                    }
                }



            }
        }

        //Reads a CSV into a basic dataset.
        public static IDataset FromCSVFile(string inFilename)
        {
            BasicDataset retval = null;
            using (TextReader file = new StreamReader(new FileStream(inFilename, FileMode.Open, FileAccess.Read)))
            {
                // The first line is the header, split at every comma into column names.
                string line = file.ReadLine();
                string[] columns = line.Split(',');
                retval = new BasicDataset(columns);
                line = file.ReadLine();
                while (line != null)
                {
                    string[] data = line.Split(',');
                    foreach (string datastr in data)
                    {
                        // Fields are appended in the order they appear, giving row-major data;
                        // double.Parse uses the current culture and throws on an empty or
                        // non-numeric field, which ends the read with an exception.
                        retval.AddDatum(double.Parse(datastr));
                    }
                    line = file.ReadLine();
                }
            }
            return retval;
        }

        
        //Used to produce a histogram of the given values.
        public static IDataset BinValues(IEnumerable inValues, string inXColumnName)
        {
            //Get the list of values
            IEnumerable<double> values = from item in inValues.OfType<object>()
                                         select (double)Marshalling.MarshalToDouble(item);
            // Items are converted through Marshalling.MarshalToDouble, so an item that cannot be
            // parsed counts as 0; the result is copied into a new list, which is then sorted.
            return BinValuesFromList(values.ToList(), inXColumnName);
        }

        //Used to produce a histogram of the given values.
        public static IDataset BinValuesFromList(List<double> inDoubleList, string inXColumnName)
        {
            //Get the list of values
            List<double> values = inDoubleList;
            // Empty input returns null. Otherwise the list passed in is sorted in place, so the
            // caller sees it reordered, and its first and last entries are the minimum and
            // maximum.
            if (values.Count > 0)
            {
                //Sort them
                values.Sort();

                //Figure out our range
                double min = values[0];
                double max = values[values.Count - 1];

                //Make a dataset
                double range = max - min;
                // Width is range/(numBins-1), so min sits on bin 0's lower edge and max on bin
                // 19's lower edge. Values 0..19 give binSize 1, and each value lands in its own
                // bin.
                int numBins = 20;
                // Equal values would give a zero width, so range 0 gives binSize 1 and every value
                // in bin 0.
                double binSize = range > 0 ? range / (numBins - 1) : 1;
                int[] buckets = new int[numBins];
                int curBin = 0;
                double binMax = min;
                foreach (var v in values)
                {
                    double item = (double)v;
                    // Because values arrive sorted, the bin index only moves forward; each value
                    // advances the bin until it falls below the current bin's upper edge.
                    while (item >= binMax + binSize)
                    {
                        binMax += binSize;
                        ++curBin;
                    }
                    buckets[curBin]++;
                }
                BasicDataset retval = new BasicDataset(new string[] { inXColumnName, "Count" });
                binMax = min;
                foreach (int bucket in buckets)
                {
                    // Each bin becomes one row of bin center and count: with min 0 and binSize 1
                    // the first row is (0.5, count of values in [0,1)).
                    retval.AddDatum(binMax + binSize / 2.0);
                    retval.AddDatum(bucket);
                    binMax += binSize;
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Skips the first inOffset items, then yields one item and passes over the next
        /// inStride-1. Offset 1, stride 3 over a0..a5 yields a1 and a4. The sequence is lazy and
        /// reads inValues again each time it is enumerated.
        /// </summary>
        public static IEnumerable<double> CreateEnumerableWithOffsetAndStride(int inOffset, int inStride, IEnumerable<double> inValues)
        {
            int theStride = 0;
            foreach (var item in inValues)
            {
                double val = (double)item;
                if (inOffset > 0)
                {
                    --inOffset;
                    continue;
                }
                if (theStride <= 0)
                {
                    yield return val;
                    theStride = inStride;
                }
                --theStride;
            }
        }
        /// <summary>
        /// One NamedValues per column, column idx taking every theColumnLength-th value starting at
        /// index idx; each column reads the whole data sequence once more.
        /// </summary>
        public static IEnumerable<NamedValues> ToColumnarRepresentation(string[] inColumns, IEnumerable<double> inData)
        {
            int theColumnLength = inColumns.Length;
            
            for (int idx = 0; idx < inColumns.Length; idx++)
            {
                yield return new NamedValues(inColumns[idx], CreateEnumerableWithOffsetAndStride(idx, theColumnLength, inData));
            }
        }

        public static IEnumerable<NamedValues> ToColumnarRepresentation(IDataset inDataset)
        {
            string[] columns = inDataset.Columns;
            IEnumerable<double> data = inDataset.Data;
            return ToColumnarRepresentation(columns, data);
           
        }

        public static IDataset FilterColumns(object inNewColumnsDescription, IDataset inDataset)
        {
            string[] newColumnNames = Marshalling.MarshalToStringArray(inNewColumnsDescription);
            // The query is lazy and keeps the order of the requested names. A requested name that
            // does not exist is dropped, and a name requested twice comes back twice.
            IEnumerable<NamedValues> newColumns = from cname in newColumnNames
                                                  from item in ToColumnarRepresentation(inDataset)
                                                  where item.Name == cname
                                                  select item;
            // Enumerating newColumns here and again below rebuilds the columnar form each time,
            // reading the source data once per source column on each pass.
            string[] columnNames = (from item in newColumns
                                   select item.Name).ToArray();
            BasicDataset retval = new BasicDataset(columnNames);
            // The per-column arrays are passed through Interleave and added as the new dataset's
            // data, which BasicDataset stores in row order.
            IEnumerable<double> theData = (from item in newColumns
                                           select (IEnumerable<double>)item.Values).Interleave();
            retval.AddData(theData);
            return retval;
        }
    }

    /// <summary>
    /// Keeps column names and a flat row-major value list; it does not check that the value count
    /// is a multiple of the column count.
    /// </summary>
    public class BasicDataset : IDataset
    {
        string[] m_Columns;
        List<double> m_Data = new List<double>();
        public BasicDataset(string[] inColumns)
        {
            m_Columns = inColumns;
        }
        public void AddData(IEnumerable<double> inValues)
        {
            m_Data.AddRange(inValues);
        }
        public void AddDatum(double inValue)
        {
            m_Data.Add(inValue);
        }
        /// <summary>
        /// Both properties return the stored array and list themselves, so callers see later
        /// AddData and AddDatum calls.
        /// </summary>
        public string[] Columns { get { return m_Columns; } }
        public IEnumerable<double> Data { get { return m_Data; } }
    }
}
