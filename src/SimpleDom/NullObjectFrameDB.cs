/*
 * Supplies an IObjectFrameDB and custom-property provider that holds no data. Its members return
 * empty collections, zero, false, Unknown or null, and its frame commands, query runners and
 * setters do nothing. Callers can put it where a database is expected, but must still handle the
 * null DB, datasets and property accessors it returns. No state is shared between members, and
 * each collection getter builds a fresh instance on every call.
 */
using ObjectFrameDBNet;
using System;
using System.Collections.Generic;
using PVD2Model.Util;

namespace PVD2Model.SimpleDom
{
    internal class NullObjectFrameDB : IObjectFrameDB, IPVD2CustomPropertyProvider
    {
        #region IObjectFrameDB Members

        /// <summary>
        /// This is null rather than an empty native database. Extension methods that go through DB,
        /// such as AddItemAndChildren or ToSimpleObjectInfo, would fail on this object.
        /// </summary>
        public IObjectFrameDBNet DB { get { return null; } }
        public bool IsObjectAlive(SObjectHandle hdl) { return false; }
        public IEnumerable<IObjectReference> AllObjectReferences { get { return new List<IObjectReference>(); } }
        public IEnumerable<IObjectReference> UpdatedObjectReferences { get { return new List<IObjectReference>(); } }

        public IEnumerable<IDBObject> AllObjects { get { return new List<IDBObject>(); } }
        public IEnumerable<IDBObject> UpdatedObjects { get { return new List<IDBObject>(); } }
        public IEnumerable<IDBObject> RootObjects { get { return new List<IDBObject>(); } }

        /// <summary>
        /// The setters discard the value, so reading back after setting a frame, event or fraction
        /// still gives 0.
        /// </summary>
        public Int64 CurrentFrame { get { return 0; } set { } }
        public Int64 CurrentEvent { get { return 0; } set { } }
        public Int64 EventCount { get { return 0; } }
        public Int64 FrameCount { get { return 0; } }
        public double CurrentFrameFraction { get { return 0; } set { } }
        public double CurrentEventFraction { get { return 0; } set { } }

        public EExtendedPropertyType GetPropertyType(SFullClassName inTypeName, string inPropName) { return EExtendedPropertyType.Unknown; }
        public IPropertyAccessor GetProperty(SFullClassName inTypeName, string inPropName) { return null; }

        public void NextFrame() { }
        public void PreviousFrame() { }
        public void PlaybackNextFrame() { }

        /// <summary>
        /// None of these overloads calls inQueryFinished, so a caller waiting on that callback is
        /// never notified.
        /// </summary>
        public void RunDBQuery(DatabaseQueryObject inQuery, IEnumerable<string> inColumns, QueryFinishedCallback inQueryFinished) { }
        public void RunDBQuery(VariableColumnQueryObject inQuery, string inQueryName, QueryFinishedCallback inQueryFinished) { }
        public void RunDBQuery(IPropertyQueryHandler inQuery, string inQueryName, QueryFinishedCallback inQueryFinished) { }

        public IProfileDataset GetProfileDatasetForCurrentFrame() { return null; }

        public IMemoryDataset GetMemoryDatasetForCurrentFrame() { return null; }
        /// <summary>
        /// A typed null goes through ToSafeEnumerable instead of being returned directly. The cast
        /// fixes the element type that extension works with.
        /// </summary>
        public IEnumerable<IDBPropertyQueryFrameResult> QueryPropertyValues(IEnumerable<InstancePropertyObject> inProperties) { return ((IEnumerable<IDBPropertyQueryFrameResult>)null).ToSafeEnumerable(); }

        public IEnumerable<DBFrameEntry> IncrementallySearchDatabase() { return ((IEnumerable<DBFrameEntry>)null).ToSafeEnumerable(); }
        public bool HasObjectType(SFullClassName inName) { return false; }

        #endregion

        #region IPVD2CustomPropertyProvider Members
        public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GeneralCustomProperties
        {
            get { return new List<KeyValuePair<string, IPropertyAccessor>>(); }
        }

        public IEnumerable<KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>> SpecificCustomProperties
        {
            // A new empty Dictionary fits the declared key-value sequence type because a
            // Dictionary enumerates as KeyValuePair items.
            get { return new Dictionary<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>(); }
        }

        public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GetSpecificCustomProperties(SFullClassName inTypeName)
        {
            return new List<KeyValuePair<string, IPropertyAccessor>>();
        }
        #endregion
    }
}
