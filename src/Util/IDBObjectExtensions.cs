/*
 * Adds helpers for walking object-frame database contents: tree expansion over IDBObject children
 * and native handles, backward walks over a property's value history, and property queries over
 * groups of object references. A property query takes a native fast path when every reference
 * resolves to a valid native property. Otherwise it falls back to realizing each object and
 * reading a double. Other helpers derive display names, frame counts, total recording time and
 * timestamp conversion factors, with a fallback for databases whose stored factors are zero. Most
 * of this work goes through the native IObjectFrameDBNet, reached as inDB.DB from the higher-level
 * database.
 */
using PVD2Model.Implementation;
using PVD2Model.SimpleDom;
using ObjectFrameDBNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PVD2Model.Util
{
    public static class IDBObjectExtensions
    {
        /// <summary>
        /// A lazy pre-order walk: each child is yielded before its own descendants, and inObject
        /// itself is not included. Because the iterators are nested, an item at depth d passes
        /// through d levels of yield.
        /// </summary>
        public static IEnumerable<IDBObject> DepthFirstChildren(this IDBObject inObject)
        {
            foreach (IDBObject child in inObject.Children)
            {
                yield return child;
                foreach (IDBObject iter in child.DepthFirstChildren())
                    yield return iter;
            }
        }

        /// <summary>
        /// Appends inHandle, then every native descendant in pre-order. Each child pointer is
        /// converted back to a handle for the recursive call.
        /// </summary>
        public static void AddItemAndChildren(this IObjectFrameDB inDB, SObjectHandle inHandle, List<IObjectReference> outShownHandles)
        {
            outShownHandles.Add(new CDBObjectBaseReference(inHandle));
            foreach (IntPtr child in inDB.DB.GetChildren(inDB.DB.HandleToPtr(inHandle)))
                inDB.AddItemAndChildren(inDB.DB.PtrToHandle(child), outShownHandles);
        }

        /// <summary>
        /// Each input is expanded on its own. If a reference and one of its descendants are both
        /// given, that descendant's subtree appears in the result twice.
        /// </summary>
        public static List<IObjectReference> ExpandTree(this IObjectFrameDB inDB, IEnumerable<IObjectReference> inHandles)
        {
            List<IObjectReference> retval = new List<IObjectReference>();
            foreach (IObjectReference handle in inHandles)
            {
                inDB.AddItemAndChildren(handle.Handle, retval);
            }
            return retval;
        }


        /// <summary>
        /// Walks a property's value streams backwards from the current one. inHandler is called
        /// newest first for each stream whose absolute event is at or after inEarliestEvent.
        /// </summary>
        public static void GetStreamData(this IObjectFrameDBNet inDB, StreamDataHandler inHandler, IntPtr inObj, SPropertyHandle inProperty, Int64 inEarliestEvent)
        {
            SObjectHandle objHandle = inDB.PtrToHandle(inObj);
            SDataStream dataStream = inDB.GetPropertyValueDataStream(inObj, inProperty);
            while (dataStream.IsValid() && inDB.PageAndEventToAbsoluteEvent(dataStream.mEventId) >= inEarliestEvent)
            {
                inHandler(inDB, dataStream);                
                // Stops at a stream before inEarliestEvent, which is not handled, or when
                // PreviousDataStream returns an invalid stream at the timeline start.
                dataStream = inDB.PreviousDataStream(dataStream, objHandle, inProperty, inEarliestEvent);
            }
        }

        /// <summary>
        /// Collects the streams GetStreamData yields newest first, then reverses them so the result
        /// runs oldest to newest. For example, events 9, 6, 2 come back as 2, 6, 9.
        /// </summary>
        public static IEnumerable<SDataStream> GetOrderedStreamData(this IObjectFrameDBNet inDB, IntPtr inObj, SPropertyHandle inProperty, Int64 inEarliestEvent)
        {
            List<SDataStream> retval = new List<SDataStream>();
            inDB.GetStreamData((db,val)=>retval.Add(val), inObj, inProperty, inEarliestEvent);
            retval.Reverse();
            return retval;
        }


        /// <summary>
        /// A null object gives 0 instead of an exception, so missing objects appear as zero in
        /// line-graph results.
        /// </summary>
        public static double GetDoubleProperty(IDBObject inObject, string inPropertyName)
        {
            if (inObject != null)
                return (double)Marshalling.MarshalToDouble(inObject.GetPropertyValue(inPropertyName));
            return 0.0f;
        }

        /// <summary>
        /// Returns one value per reference, in the same order. A reference whose Realize returns
        /// null contributes 0 through GetDoubleProperty.
        /// </summary>
        public static double[] ProcessItemListForLineGraphQuery(IObjectFrameDB inDB, IObjectReference[] inReferences, string inPropertyName)
        {
            IEnumerable<IDBObject> realObjects = inReferences.Select(item => item.Realize(inDB));
            return realObjects.Select(item => GetDoubleProperty(item, inPropertyName)).ToArray();
        }


        public static void RunPropertyQuery(this IObjectFrameDB inDB, IObjectReference[] inObjectGroup, string inPropertyName
            , string[] inColumns, string inQueryName, QueryFinishedCallback inFinishedCallback)
        {
            IEnumerable<SPropertyHandle> propGroup = inObjectGroup.Select(item => item.GetNativeProperty(inPropertyName, inDB.DB));
            List<SPropertyHandle> validProperties = propGroup.Where(item => item.IsValid()).ToList();
            // Equal counts mean every reference resolved to a valid property, so
            // validProperties[idx] still pairs with inObjectGroup[idx]. A single invalid property
            // sends the whole group to the fallback query.
            if (validProperties.Count == inObjectGroup.Length)
            {
                List<InstancePropertyObject> propertyAccessors = new List<InstancePropertyObject>();
                for (int idx = 0; idx < validProperties.Count; ++idx)
                    propertyAccessors.Add(new InstancePropertyObject(inObjectGroup[idx].Handle, validProperties[idx]));
                inDB.RunDBQuery(new PropertyFastValueQuery(propertyAccessors, inColumns.ToArray()), inQueryName, inFinishedCallback);
            }
            else
            {
                // The query ignores the objects it is handed. When it runs, it re-realizes the
                // captured references against the database passed to it.
                DatabaseQueryObject query = new DatabaseQueryObject((inObjects, inSpecificDB) => ProcessItemListForLineGraphQuery(inSpecificDB, inObjectGroup, inPropertyName));
                inDB.RunDBQuery(query, inColumns, inFinishedCallback);
            }

        }

        public static SPropertyHandle GetNativeProperty(this IObjectReference inReference, String inPropName, IObjectFrameDBNet inDB)
        {
            // The property is looked up by the object's runtime type name, so the same property
            // name can resolve differently for references of different types.
            SFullClassName cls = inDB.GetObjectTypeName(inDB.HandleToPtr(inReference.Handle));
            return inDB.FindProperty(cls, inPropName);
        }

        //Can return invalid if it reaches the beginning of the timeline.
        public static SDataStream PreviousDataStream(this IObjectFrameDBNet inDB, SDataStream inValue, SObjectHandle inObject, SPropertyHandle inProp, Int64 inStartEvent)
        {
            SDataStream dataStream = inValue;
            Int64 absoluteEvent = inDB.PageAndEventToAbsoluteEvent(dataStream.mEventId);
            // A stream already before inStartEvent ends the walk; the value returned may come before
            // inStartEvent (GetStreamData leaves it out), and earlier history is never fetched.
            if (absoluteEvent >= inStartEvent)
            {
                return inDB.GetPreviousDataStreamPropertyValue(inObject, inProp, dataStream);
            }
            return SDataStream.InvalidStream();
        }

        /// <summary>
        /// Falls back in order: a fixed marker for a null reference, then the realized object's
        /// Name when IsMeaningful accepts it, then the reference's ToDBString text.
        /// </summary>
        public static string GetObjectName(this IObjectReference inRef, IObjectFrameDB inDB, bool inDisplayNamespaces)
        {
            if (inRef == null)
                return "{Invalid Reference}";
            IDBObject realItem = inRef.Realize(inDB);
            string retval = "";
            if (realItem != null)
                retval = realItem.Name;
            if (!retval.IsMeaningful())
                retval = inRef.ToDBString(inDisplayNamespaces, inDB);
            return retval;
        }

        public static SSimpleObjectInfo ToSimpleObjectInfo(this IObjectReference inRef, IObjectFrameDB inDB)
        {
            return inDB.DB.HandleToSimpleObject(inRef.Handle);
        }

        public static long ActiveDBFrameCount(this IPVD2Project inProject)
        {
            // The using block disposes the locker on both the early return and the fall-through.
            // With no active DB the count is 0.
            using (IRecordingDBLocker locker = inProject.GetActiveDB())
            {
                if (locker.DB != null)
                    return locker.DB.FrameCount;
            }
            return 0;
        }
        /// <summary>
        /// Returns the absolute difference, so argument order does not matter and unsigned
        /// wrap-around cannot occur: (3, 5) and (5, 3) both give 2.
        /// </summary>
        public static ulong SafeSubtract(ulong inRhs, ulong inLhs)
        {
            return Math.Max(inRhs, inLhs) - Math.Min(inRhs, inLhs);
        }
        public static KeyValuePair<bool, TimeSpan> GetDBTimespan(this IObjectFrameDBNet inDB)
        {
            // m_Result is divided by 100 before being used as TimeSpan ticks, which are 100 ns
            // each; 5,000 becomes 50 ticks, or 5 microseconds. The bool reports validity, and an
            // invalid total gives false with a zero span.
            SBoolLongLongResult dbTime = inDB.GetTotalDBTime();
            if (dbTime.m_Valid)
                return new KeyValuePair<bool, TimeSpan>(true, new TimeSpan((Int64)(dbTime.m_Result / 100)));
            return new KeyValuePair<bool, TimeSpan>(false, new TimeSpan());
        }

        public static KeyValuePair<bool, TimestampConversionToNanoseconds> GetTimestampConversionFactors(this IObjectFrameDBNet inDB)
        {
            ulong numerator = inDB.TimestampConversionToTensOfNanosecondsNumerator;
            ulong denominator = inDB.TimestampConversionToTensOfNanosecondsDenominator;
            //Support old databases.
            if (numerator == 0 || denominator == 0)
            {
                // The type is looked up with an empty namespace. The first object of that type
                // supplies the counter fields only if its m_Alive flag is set.
                SFullClassName dbConfigName = new SFullClassName("", "DBConfigurationData");
                int dbConfigTypeIndex = inDB.GetObjectTypeIndex(dbConfigName);
                SSimpleObjectInfo configDataObj = inDB.GetAllObjects().Where(item => item.m_TypeIndex == dbConfigTypeIndex).FirstOrDefault();
                if (configDataObj.m_Alive)
                {
                    SPropertyHandle numeratorProp = inDB.FindProperty(dbConfigName, "CounterNumerator");
                    SPropertyHandle denomProp = inDB.FindProperty(dbConfigName, "CounterDenominator");
                    numerator = (ulong)inDB.GetPropertyValueLong(configDataObj.m_Ptr, numeratorProp);
                    denominator = (ulong)inDB.GetPropertyValueLong(configDataObj.m_Ptr, denomProp);
                }
            }

            if (numerator != 0 && denominator != 0)
            {
                // Only a pair with both parts non-zero counts as valid. The numerator is
                // multiplied by 10 before use, so 3 and 1 become 30 and 1.
                TimestampConversionToNanoseconds conversion = new TimestampConversionToNanoseconds(numerator * 10, denominator);
                return new KeyValuePair<bool, TimestampConversionToNanoseconds>(true,conversion);
            }
            return new KeyValuePair<bool, TimestampConversionToNanoseconds>(false, new TimestampConversionToNanoseconds(0, 0));
        }

        public static void OpenProject(this IPVD2ProjectManager mgr, AsyncLoader inLoader)
        {
            // The clip load time and the project directory's timestamp come from two separate
            // DateTime.Now reads, so they can differ slightly.
            DateTime loadClipTime = DateTime.Now;
            string tempDir = mgr.TempDir;
            string myProj = PVD2Project.CreateProjectDirectory(tempDir, DateTime.Now, mgr.Log);
            mgr.OpenProject(inLoader, loadClipTime, tempDir, myProj);
        }
    }
}
