/*
 * Produces one row of doubles per database frame for a fixed list of instance properties, each
 * mapped by position to a named column. BeforeQueryStarts hands the properties to the query
 * engine, HandleFrame turns each frame's values into a FrameQueryResult, and AfterQuery does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using PVD2Model.Util;

using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
    //Property, Generation 0 meaning 'using the most recent value of it we can find'.
    public class PropertyFastValueQuery : IPropertyQueryHandler
    {
        IEnumerable<InstancePropertyObject> mProperties;
        string[] mColumns;
        public PropertyFastValueQuery(IEnumerable<InstancePropertyObject> inProperties, string[] inColumns)
        {
            // Columns pair with properties by position, so both counts must match.
            Trace.Assert(inProperties.Count() == inColumns.Length );
            mProperties = inProperties;
            mColumns = inColumns;
        }
        public IEnumerable<InstancePropertyObject> BeforeQueryStarts(IObjectFrameDB inDB)
        {
            return mProperties;
        }
        public FrameQueryResult HandleFrame(IDBPropertyQueryFrameResult inFrame)
        {
            // For each property, only the last value in the frame is converted to double; earlier
            // values in the same frame are ignored.
            var finalResults = 
                from item in mProperties
                let properties = inFrame.GetFrameValues(item.mInstance, item.mProperty)
                let val = properties.LastOrDefault()
                select (double)Marshalling.MarshalToDouble( val );
            var doubleVals = finalResults.ToArray(); 
            Trace.Assert(doubleVals.Length == mColumns.Length);
            return new FrameQueryResult(mColumns, doubleVals.ToArray());
        }
        public void AfterQuery(IObjectFrameDB inDB)
        {
        }
    }
}
