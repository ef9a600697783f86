/*
 * Wraps an ObjectFrameDBNet frame database so callers can read objects and properties and run
 * queries across every frame. Property lookups go through a per-type cache that starts with the
 * provider's custom properties and fills in database properties on first use. Object lists and the
 * per-frame profile and memory datasets are built lazily and are dropped by clearCachedDBInfo
 * whenever the query loop changes the frame. Each query branches the database into a second
 * engine, steps it through all frames on a new thread or on the caller's thread, then disposes the
 * branch and hands the dataset to a completion callback.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.Util;
using System.Linq;
using System.Text;
using PVD2Model.Implementation;
using System.Threading;


namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// Serves both as the object-frame view of the database and as a custom property provider, so
    /// another engine can be built from this one's custom properties.
    /// </summary>
    public class DBEngineBase : IObjectFrameDB, IPVD2CustomPropertyProvider
    {

        /// <summary>
        /// Null for an engine built without a database, and set to null again on a branch engine
        /// once its query ends; most members dereference it without a check.
        /// </summary>
        protected IObjectFrameDBNet m_DB;
        protected IPVD2CustomPropertyProvider m_PropertyProvider;
        /// <summary>
        /// Read by RunDBQuery: false starts a new thread per query, true runs the whole query
        /// inside the RunDBQuery call.
        /// </summary>
        protected bool m_RunQueryInMainThread;

        public readonly IAppLog Logger;
        public readonly IDBApplicationInterface AppInterface;

        public IObjectFrameDBNet DB { get { return m_DB; } }

        public IPVD2CustomPropertyProvider PropertyProvider { get { return m_PropertyProvider; } }
        public bool RunQueryInMainThread
        {
            get { return m_RunQueryInMainThread; }
            set { m_RunQueryInMainThread = value; }
        }
        /// <summary>
        /// Cache of accessors by type and then by property name. It mixes generic custom,
        /// type-specific custom and database-found properties, and custom entries overwrite any
        /// other accessor of the same name.
        /// </summary>
        protected Dictionary<SFullClassName, Dictionary<string, IPropertyAccessor>> m_PropertyLookup = new Dictionary<SFullClassName,Dictionary<string,IPropertyAccessor>>();

        /// <summary>
        /// Kept as an ordered list with at most one entry per name, which AddOrOverrideItem
        /// enforces.
        /// </summary>
        protected List<KeyValuePair<string, IPropertyAccessor>> m_GenericCustomProperties = new List<KeyValuePair<string, IPropertyAccessor>>();
        /// <summary>
        /// Per-type lists of custom properties that apply only to that type; they are also written
        /// into that type's entry in m_PropertyLookup.
        /// </summary>
        protected Dictionary<SFullClassName, List<KeyValuePair<string, IPropertyAccessor>>> m_SpecificCustomProperties = new Dictionary<SFullClassName,List<KeyValuePair<string,IPropertyAccessor>>>();

        /// <summary>
        /// Custom properties are copied from the provider at once. The database stays null, so
        /// members that touch DB need the other constructor or a subclass that sets m_DB.
        /// </summary>
        public DBEngineBase(IAppLog inApp, IDBApplicationInterface inAppInterface, IPVD2CustomPropertyProvider inProvider)
        {
            Logger = inApp;
            AppInterface = inAppInterface;
            m_PropertyProvider = inProvider;
            SyncCustomProperties();
        }

        /// <summary>
        /// The chained constructor syncs custom properties before m_DB is assigned; this works
        /// because the sync never touches the database.
        /// </summary>
        public DBEngineBase(IObjectFrameDBNet inDB, IAppLog inApp, IDBApplicationInterface inIface, IPVD2CustomPropertyProvider inProvider)
            : this(inApp, inIface, inProvider)
        {
            m_DB = inDB;
        }
        /// <summary>
        /// Generic properties go in first and specific ones second, so for a name that exists in
        /// both, the type-specific accessor wins in that type's lookup. Calling the method again
        /// re-adds every entry, replacing accessors of the same name without creating duplicates.
        /// </summary>
        public void SyncCustomProperties()
        {
            foreach (var prop in m_PropertyProvider.GeneralCustomProperties)
            {
                AddCustomProperty(prop.Key, prop.Value);
            }
            foreach (var item in m_PropertyProvider.SpecificCustomProperties)
            {
                foreach (var prop in item.Value)
                {
                    AddCustomProperty(item.Key, prop.Key, prop.Value);
                }
            }
        }

        public bool IsObjectAlive(SObjectHandle hdl) { return m_DB.IsObjectAlive(hdl); }

        /// <summary>
        /// Returns None both for a type without the property and for a name the database does not
        /// know.
        /// </summary>
        public EExtendedPropertyType GetPropertyType(SFullClassName inTypeName, string inPropName)
        {
            IPropertyAccessor retval = GetProperty(inTypeName, inPropName);
            return retval != null ? retval.PropertyType : EExtendedPropertyType.None;
        }

        /// <summary>
        /// A type's dictionary is seeded only with the generic properties that exist when it is
        /// first requested. Generic properties added later reach it through AddCustomProperty,
        /// which writes into every existing dictionary.
        /// </summary>
        Dictionary<string, IPropertyAccessor> GetOrCreateTypePropertyDictionary(SFullClassName inTypeName)
        {
            Dictionary<string, IPropertyAccessor> typePropertyDictionary = null;
            if (m_PropertyLookup.TryGetValue(inTypeName, out typePropertyDictionary) == false)
            {
                //Populate the dictionary with the generic custom properties.
                typePropertyDictionary = new Dictionary<string, IPropertyAccessor>();
                m_PropertyLookup[inTypeName] = typePropertyDictionary;
                foreach (var item in m_GenericCustomProperties)
                {
                    typePropertyDictionary[item.Key] = item.Value;
                }
            }
            return typePropertyDictionary;
        }

        /// <summary>
        /// Checks the cache first, which holds custom properties and earlier database hits. On a
        /// miss it asks the database and caches the accessor only when the handle is valid. Unknown
        /// names return null and are looked up in the database again on every call. A miss needs DB
        /// to be non-null.
        /// </summary>
        public IPropertyAccessor GetProperty(SFullClassName inTypeName, string inPropName)
        {
            Dictionary<string, IPropertyAccessor> typePropertyDictionary = GetOrCreateTypePropertyDictionary(inTypeName);
            IPropertyAccessor retval = typePropertyDictionary.GetValue(inPropName);
            if (retval == null)
            {
                SPropertyHandle newprop = DB.FindProperty(inTypeName, inPropName);
                int typeIndex = DB.GetObjectTypeIndex(inTypeName);
                if (newprop.IsValid())
                {
                    SPropertyDesc desc = DB.GetPropertyDesc(newprop);
                    retval = new DBPropertyAccessor(newprop, desc, typeIndex, DB);
                }
                if (retval != null)
                {
                    typePropertyDictionary[inPropName] = retval;
                }
            }
            return retval;
        }

        /// <summary>
        /// Array entries are dropped. The result is lazy, so each enumeration builds new DBObject
        /// instances.
        /// </summary>
        public static IEnumerable<DBObject> ToDBObjects(DBEngineBase inEngine, IEnumerable<SSimpleObjectInfo> inSimpleObjects)
        {
            return inSimpleObjects.Where(item => !item.IsArray).Select(item => new DBObject(item, inEngine, null));
        }
        /// <summary>
        /// Only handles are kept here; an object is built from its reference by Realize when it is
        /// needed.
        /// </summary>
        public static IEnumerable<IObjectReference> ToDBReferences(DBEngineBase inEngine, IEnumerable<SSimpleObjectInfo> inSimpleObjects)
        {
            return inSimpleObjects.Where(item => !item.IsArray).Select(item => (IObjectReference)new CDBObjectBaseReference(item.Handle, null, string.Empty));
        }

        /// <summary>
        /// Filled on first read by the properties below and emptied by clearCachedDBInfo, so each
        /// holds the state of the frame that was current when it was filled.
        /// </summary>
        protected List<IObjectReference> m_AllObjectsReferences = new List<IObjectReference>();
        protected List<IObjectReference> m_UpdatedObjectsRefeferences = new List<IObjectReference>();

        //because we lazily create the dataset as you change the current frame,
        //we must reset the cached db info as we change the current frame.
        protected void clearCachedDBInfo()
        {
            m_AllObjectsReferences.Clear();
            m_UpdatedObjectsRefeferences.Clear();
            m_Dataset = null;
            m_MemoryDataset = null;
        }


        public IEnumerable<IObjectReference> AllObjectReferences
        {
            get
            {
                // An empty list means not loaded, so a frame with no non-array objects reloads
                // from the database on every read.
                if (m_AllObjectsReferences.Count == 0)
                {
                    m_AllObjectsReferences.AddRange(ToDBReferences(this, DB.GetAllObjects()));
                }
                return m_AllObjectsReferences;
            }
        }



        public IEnumerable<IObjectReference> UpdatedObjectReferences
        {
            get
            {
                if (m_UpdatedObjectsRefeferences.Count == 0)
                {
                    m_UpdatedObjectsRefeferences.AddRange(ToDBReferences(this, DB.GetLastUpdatedObjects()));
                }
                return m_UpdatedObjectsRefeferences;
            }
        }

        /// <summary>
        /// Lazy projection: every enumeration realizes each reference again against this engine.
        /// </summary>
        public IEnumerable<IDBObject> AllObjects { get { return AllObjectReferences.Select(item => item.Realize(this)); } }

        public IEnumerable<IDBObject> UpdatedObjects { get { return UpdatedObjectReferences.Select(item => item.Realize(this)); } }

        /// <summary>
        /// A root is any object whose Parents sequence is empty. The filter runs over all objects
        /// on each enumeration.
        /// </summary>
        public IEnumerable<IDBObject> RootObjects { get { return AllObjects.Where(item => !item.Parents.Any()); } }

        public bool HasObjectType(SFullClassName inName) { return m_DB.GetObjectTypeIndex(inName) != -1; }



        /// <summary>
        /// Re-reads RootObjects every time it is enumerated and yields each root followed by that
        /// root's DepthFirstChildren. An object reachable from two roots is therefore yielded once
        /// per root.
        /// </summary>
        class DepthFirstEnumerable : IEnumerable<IDBObject>
        {
            DBEngineBase m_Engine;
            public DepthFirstEnumerable(DBEngineBase inEngine)
            {
                m_Engine = inEngine;
            }
            public IEnumerator<IDBObject> GetEnumerator()
            {
                IEnumerable<IDBObject> theRoots = m_Engine.RootObjects;
                foreach (IDBObject root in theRoots)
                {
                    yield return root;
                    foreach (IDBObject item in root.DepthFirstChildren())
                        yield return item;
                }
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
        public IEnumerable<IDBObject> DepthFirstObjects { get { return new DepthFirstEnumerable(this); } }
        public long EventCount { get { return DB.EventCount; } }
        public long FrameCount { get { return DB.FrameCount; } }
        /// <summary>
        /// The base setters ignore the value. The query loop changes frames through DB.CurrentFrame
        /// directly, and the fraction setters only take effect in a subclass that overrides these
        /// setters.
        /// </summary>
        public virtual long CurrentEvent { get { return DB.CurrentEvent; } set { } }
        public virtual long CurrentFrame { get { return DB.CurrentFrame; } set { } }

        /// <summary>
        /// Rounds to the nearest whole position: 0.25 of 10 gives 2.5 + 0.5 = 3.0, which becomes 3,
        /// and 0.24 of 10 gives 2.9, which becomes 2.
        /// </summary>
        long FractionToLong(double inFrac, long inEndBound) { return (long)((double)inEndBound * inFrac + .5); }

        public virtual double CurrentFrameFraction { get { return DB.GetCurrentFrameFraction(); } set { CurrentFrame = DB.CurrentFrameFractionToFrame(value); } }
        /// <summary>
        /// Returns 0.0 when there are no events instead of dividing by zero. Event 25 of 100 reads
        /// as 0.25; setting 0.25 with 100 events asks for event 25.
        /// </summary>
        public virtual double CurrentEventFraction { get { return EventCount != 0 ? (double)CurrentEvent / (double)EventCount : 0.0; } set { CurrentEvent = FractionToLong(value, EventCount); } }

        public virtual void NextFrame() { }

        public virtual void PreviousFrame() { }

        public virtual void PlaybackNextFrame() { }

        /// <summary>
        /// Built lazily for the current frame by the GetXxxDatasetForCurrentFrame methods and reset
        /// to null by clearCachedDBInfo.
        /// </summary>
        public IProfileDataset m_Dataset;
        public IMemoryDataset m_MemoryDataset;

        public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GeneralCustomProperties { get { return m_GenericCustomProperties; } }

        public IEnumerable<KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>> SpecificCustomProperties
        { get { return m_SpecificCustomProperties.Select(item => new KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>(item.Key, item.Value)); } }

        /// <summary>
        /// An unknown type gets a new empty list that is not stored, so adding to it does not
        /// register anything.
        /// </summary>
        public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GetSpecificCustomProperties(SFullClassName inTypeName)
        {
            List<KeyValuePair<string, IPropertyAccessor>> retval;
            if (m_SpecificCustomProperties.TryGetValue(inTypeName, out retval) == false)
            {
                retval = new List<KeyValuePair<string, IPropertyAccessor>>();
            }
            return retval;
        }

        /// <summary>
        /// Linear search by key that replaces the first match in place and keeps its position, or
        /// appends when there is none. With [a, b], adding b' gives [a, b'] and adding c gives [a,
        /// b, c].
        /// </summary>
        public static void AddOrOverrideItem(List<KeyValuePair<string, IPropertyAccessor>> inList, KeyValuePair<string, IPropertyAccessor> inItem)
        {
            int index = 0;
            for (; index < inList.Count; ++index)
            {
                if (inList[index].Key == inItem.Key)
                    break;
            }
            if (index == inList.Count)
            {
                inList.Add(inItem);
            }
            else
            {
                inList[index] = inItem;
            }
        }
        /// <summary>
        /// Besides the generic list, the accessor is pushed into every per-type dictionary that
        /// already exists, overwriting a specific or database accessor of the same name in all of
        /// them.
        /// </summary>
        void AddCustomProperty(string inName, IPropertyAccessor inAccessor)
        {
            IPropertyAccessor accessor = inAccessor;
            AddOrOverrideItem(m_GenericCustomProperties, new KeyValuePair<string, IPropertyAccessor>(inName, accessor));
            foreach (var lookup in m_PropertyLookup.Values)
            {
                lookup[inName] = accessor;
            }
        }

        /// <summary>
        /// Creates the type's list on first use and writes into the type's lookup dictionary,
        /// creating and seeding it with generics if needed, so the specific accessor shadows a
        /// generic one of the same name.
        /// </summary>
        void AddCustomProperty(SFullClassName inTypeName, string inName, IPropertyAccessor inAccessor)
        {
            List<KeyValuePair<string, IPropertyAccessor>> retvalList;
            if (m_SpecificCustomProperties.TryGetValue(inTypeName, out retvalList) == false)
            {
                retvalList = new List<KeyValuePair<string, IPropertyAccessor>>();
                m_SpecificCustomProperties[inTypeName] = retvalList;
            }
            IPropertyAccessor customAccessor = inAccessor;
            AddOrOverrideItem(retvalList, new KeyValuePair<string, IPropertyAccessor>(inName, customAccessor));
            Dictionary<string, IPropertyAccessor> newLookup = GetOrCreateTypePropertyDictionary(inTypeName);
            newLookup[inName] = customAccessor;
        }

        /// <summary>
        /// Runs on the branch engine, which owns a branched database that the caller no longer
        /// shares. It steps through frames 0 to FrameCount - 1, calls the runner once per frame,
        /// then disposes the branch and delivers the runner's dataset. After this returns the
        /// engine has no database.
        /// </summary>
        void FromThreadDoRunQuery(bool runInMainThread, IQueryRunner inRunner, QueryFinishedCallback inQueryFinished, QueryObject inQueryObject)
        {
            inQueryObject.SetQueryState(EQueryObjectState.Running);
            long frameCount = DB.FrameCount;
            long errorCount = 0;
            string theQueryName = inRunner.QueryName;
            long idx = 0;
            // Stops early once the query object reports a final state, for example after a cancel.
            for (idx = 0; idx < frameCount && !inQueryObject.IsFinal; ++idx)
            {
                // Order matters here. The updated list is cleared before the frame moves, and the
                // cached object lists and datasets are reset after it moves, so that AllObjects
                // below reloads objects for frame idx rather than the previous frame.
                DB.ClearUpdatedObjectsList();
                DB.CurrentFrame = idx;
                inQueryObject.SetCurrentFrame(idx);
                this.clearCachedDBInfo();
                try
                {
                    inRunner.Update(idx, AllObjects, this);
                }
                catch (Exception e)
                {
                    ++errorCount;
                    // Errors are still counted after logging stops, because the count decides
                    // below whether the query failed.
                    if (errorCount < 10)
                    {
                        Logger.Log(string.Format("Error running query on frame {0}:{1}\n{2}", idx, e.Message, e.StackTrace), AppLogMessageLevel.Error);
                    }
                }
                // Pause is handled by polling every 100 ms between frames, so a paused query holds
                // its thread and the branch database until resumed.
                while (inQueryObject.QueryState == EQueryObjectState.Paused)
                {
                    Thread.Sleep(100);
                }
            }
            if (errorCount > 10)
                Logger.Log(string.Format("Too many query errors detected to log effectively"));
            // The running thread is captured so that QueryFinishedWrapper can Join it when called
            // from another thread.
            Thread theCurrentThread = Thread.CurrentThread;
            IAppLog theApp = Logger;
            // The branch is disposed before the callback runs; the callback receives only the
            // dataset and must not expect this engine to have a database.
            m_DB.Dispose();
            m_DB = null;
            inQueryObject.SetQueryState(EQueryObjectState.Finished);
            // The query counts as failed once errors reach half the frames, e.g. 50 of 100 frames;
            // with 0 or 1 frames, any error.
            bool theHadTooManyErrors = errorCount > 0 && errorCount >= frameCount / 2;
            // Taken from the runner, which filled it during the Update calls above.
            IDataset theDataset = inRunner.Dataset;
            if (inQueryObject.QueryState != EQueryObjectState.Canceled)
            {
                if (theHadTooManyErrors == false)
                {
                    // With an application interface, delivery is handed to it as a closure to run
                    // where it chooses; without one, the callback runs here on the query thread.
                    if (AppInterface != null)
                        AppInterface.HandleQueryFinished(() => QueryFinishedWrapper(runInMainThread, theCurrentThread, inQueryFinished, theDataset, theApp, theQueryName));
                    else
                        QueryFinishedWrapper(runInMainThread, theCurrentThread, inQueryFinished, theDataset, theApp, theQueryName);
                }
                else
                    Logger.Log(string.Format("Too many errors detected, query {0} failed", theQueryName), AppLogMessageLevel.Error);
            }
        }

        /// <summary>
        /// Runs the completion callback and logs success. A callback exception is logged and
        /// swallowed, so the message that the query finished is written only when the callback
        /// returns normally.
        /// </summary>
        public static void QueryFinishedWrapper(bool inRunInMainThread, Thread inThread, QueryFinishedCallback inCallback, IDataset inDataset, IAppLog inApp, string inQueryName)
        {
            // Off the main thread, wait for the query thread to end first, so the dataset is no
            // longer being written when the callback reads it; on the query thread itself there
            // is nothing to wait for.
            if (inRunInMainThread == false && inThread != Thread.CurrentThread)
                inThread.Join();
            try
            {
                inCallback(inDataset);
                inApp.Log(string.Format("Query {0} finished", inQueryName));
            }
            catch (Exception e)
            {
                inApp.Log(string.Format("Error finishing query {0}: {1}\n{2}", inQueryName, e.Message, e.StackTrace), AppLogMessageLevel.Error);
            }
        }


        /// <summary>
        /// The query runs on a branch of the database inside a new engine. Frame changes made by
        /// the query and the final Dispose therefore act on the branch, and this engine's own
        /// database and caches are left alone.
        /// </summary>
        void RunDBQuery(IQueryRunner inRunner, QueryFinishedCallback inQueryFinished)
        {
            // With no database loaded, only a log line is written and the callback never fires.
            if (m_DB == null) { Logger.Log("Attempt to run query with no database loaded"); return; }
            IObjectFrameDBNet theBranchPtr = DB.Branch();//switch to a read-only db
            DBEngineBase theBranchEngine = new DBEngineBase(theBranchPtr, Logger, AppInterface, m_PropertyProvider);
            EmptyCallback theUpdater = null;
            if (AppInterface != null)
                theUpdater = AppInterface.QueriesChanged;
            // The frame count of the branch is passed so the query object can report progress
            // against it.
            QueryObject theQueryObject = new QueryObject(inRunner.QueryName, theBranchPtr.FrameCount, theUpdater);
            if (m_RunQueryInMainThread == false)
            {
                // The lambda reads m_RunQueryInMainThread from this engine when the thread runs,
                // not from the branch engine.
                ThreadStart starter = () => { theBranchEngine.FromThreadDoRunQuery(m_RunQueryInMainThread, inRunner, inQueryFinished, theQueryObject); };
                Thread theThread = new Thread(starter);
                // Registered only in threaded mode, so a synchronous query never appears in the
                // application's query list.
                if (AppInterface != null)
                    AppInterface.AddQueryObject(theQueryObject);
                theThread.Start();
                return;
            }
            //else
            theBranchEngine.FromThreadDoRunQuery(m_RunQueryInMainThread, inRunner, inQueryFinished, theQueryObject);
        }

        public void RunDBQuery(DatabaseQueryObject inQuery, IEnumerable<string> inColumns, QueryFinishedCallback inQueryFinished)
        {
            // Wraps the delegate in a runner with fixed columns; the column names also form the
            // query name.
            RunDBQuery((IQueryRunner)new BasicDatasetQueryRunner(inColumns.ToArray(), inQuery), inQueryFinished);
        }

        public void RunDBQuery(VariableColumnQueryObject inQuery, string inQueryName, QueryFinishedCallback inQueryFinished)
        {
            // Wraps the delegate in a runner whose columns may change from frame to frame.
            RunDBQuery((IQueryRunner)new SparseDatasetQueryRunner(inQueryName, inQuery), inQueryFinished);
        }

        /// <summary>
        /// Collects one row per frame into a BasicDataset: the frame number followed by one value
        /// for each requested column, in the order the columns were given.
        /// </summary>
        class BasicDatasetQueryRunner : IQueryRunner
        {
            string[] mColumns;
            string mQueryName;
            BasicDataset mDataset;
            DatabaseQueryObject mQuery;
            public BasicDatasetQueryRunner(string[] inColumns, DatabaseQueryObject inQuery)
            {
                // Frame is put in front as an extra first column, so the user columns start at
                // index 1.
                String[] actualColumns = new string[inColumns.Length + 1];
                actualColumns[0] = "Frame";
                for (int columnIdx = 0; columnIdx < inColumns.Length; ++columnIdx)
                    actualColumns[columnIdx + 1] = inColumns[columnIdx];
                // The query name joins the requested columns with dashes: columns cpu and mem give
                // the name cpu-mem. Frame is left out because the loop reads inColumns.
                StringBuilder qnBuilder = new StringBuilder();
                foreach (string feature in inColumns)
                {
                    if (qnBuilder.Length > 0) qnBuilder.Append('-');
                    qnBuilder.Append(feature);
                }
                mQueryName = qnBuilder.ToString();
                mColumns = actualColumns;
                mDataset = new BasicDataset(actualColumns);
                mQuery = inQuery;
            }

            public string QueryName { get { return mQueryName; } }

            public IDataset Dataset { get { return mDataset; } }

            /// <summary>
            /// Data is added value by value, so each call must add exactly as many values as there
            /// are columns to keep the row aligned.
            /// </summary>
            public void Update(long inFrame, IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB)
            {
                double[] theResults = mQuery(inAllObjects, inDB);
                mDataset.AddDatum(inFrame);
                // end is the number of user columns. Missing results are filled with 0.0 and extra
                // results are ignored: with two columns and results [5] the row is frame, 5, 0.
                for (int end = mColumns.Length - 1, idx = 0; idx < end; ++idx)
                {
                    double featureVal = 0.0;
                    if (idx < theResults.Length)
                        featureVal = theResults[idx];
                    mDataset.AddDatum(featureVal);
                }
            }
        }

        /// <summary>
        /// Passes each frame's column names and values to a SparseDataset, so the column set may
        /// vary between frames.
        /// </summary>
        class SparseDatasetQueryRunner : IQueryRunner
        {
            string mQueryName;
            VariableColumnQueryObject mQuery;
            SparseDataset mDataset = new SparseDataset();
            List<string> mColumns = new List<string>();
            List<double> mData = new List<Double>();

            public SparseDatasetQueryRunner(string qn, VariableColumnQueryObject q)
            {
                mQueryName = qn;
                mQuery = q;
            }

            public string QueryName { get { return mQueryName; } }

            public IDataset Dataset { get { return mDataset; } }

            /// <summary>
            /// The two lists are reused and cleared each frame, and Frame is always the first
            /// column of the update.
            /// </summary>
            public void Update(long inFrameIdx, IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB)
            {
                mColumns.Clear();
                mData.Clear();
                mColumns.Add("Frame");
                mData.Add((double)inFrameIdx);
                FrameQueryResult theResult = mQuery(inAllObjects, inDB);
                mColumns.AddRange(theResult.Columns);
                mData.AddRange(theResult.Data);
                mDataset.Update(mColumns, mData);
            }
        }

        /// <summary>
        /// Both runners meet this contract: Update is called once per frame in frame order, and
        /// Dataset is read once after the last frame.
        /// </summary>
        private interface IQueryRunner
        {
            string QueryName { get; }
            IDataset Dataset { get; }
            void Update(long inFrameIdx, IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB);
        }

        /// <summary>
        /// Counterpart of FromThreadDoRunQuery for property queries. Frames come from a streamed
        /// property query over the whole event range, not from setting the current frame, and each
        /// one goes to the handler's HandleFrame. It runs on the branch engine and also disposes
        /// that branch at the end.
        /// </summary>
        private void FromThreadDoRunDBQuery(bool runInMainThread, string theQueryName, IPropertyQueryHandler inQuery, QueryFinishedCallback inQueryFinished, QueryObject inQueryObject)
        {
            // The handler prepares here with access to the branch engine, and its result is the
            // set of properties that QueryPropertyValues fetches.
            var thePreprocessResult = inQuery.BeforeQueryStarts(this);
            //Holds temporarly query results
            List<string> theColumns = new List<string>();
            // These lists are reused for every frame and cleared before each row is built.
            List<double> theData = new List<double>();
            SparseDataset theDataset = new SparseDataset();
            inQueryObject.SetQueryState(EQueryObjectState.Running);

            IEnumerable<IDBPropertyQueryFrameResult> theFrames = QueryPropertyValues(thePreprocessResult);
            long errorCount = 0;
            // The database's frame count is used only for the failure threshold; the loop itself
            // runs over however many frames the enumeration yields.
            long frameCount = DB.FrameCount;
            // Frame numbers written to this dataset start at 1 and go up by one per frame yielded.
            long frameIndx = 1;
            // The frame enumeration is disposed when this block ends, which is after the branch
            // database below is disposed.
            using ((IDisposable)theFrames)
            {
                // HandleFrame runs once per frame, inside the try, as the foreach pulls each frame.
                foreach (IDBPropertyQueryFrameResult theFrame in theFrames)
                {
                    //Check final state
                    if (inQueryObject.IsFinal)
                    {
                        break;
                    }

                    try
                    {
                        // Handler exceptions for a single frame are counted and logged, and the
                        // loop goes on with the next frame.
                        FrameQueryResult theQueryResult = inQuery.HandleFrame(theFrame);
                        theColumns.Clear();
                        theData.Clear();
                        theColumns.Add("Frame");
                        theData.Add((double)frameIndx);
                        theColumns.AddRange(theQueryResult.Columns);
                        theData.AddRange(theQueryResult.Data);
                        theDataset.Update(theColumns, theData);
                    }
                    catch (Exception e)
                    {
                        ++errorCount;
                        if (errorCount < 10)
                        {
                            Logger.Log(string.Format("Error running query on frame {0}:{1}\n{2}", frameIndx, e.Message, e.StackTrace), AppLogMessageLevel.Error);
                        }
                    }
                    while (inQueryObject.QueryState == EQueryObjectState.Paused)
                    {
                        Thread.Sleep(100);
                    }
                    ++frameIndx;
                }
                if (errorCount > 10)
                    Logger.Log(string.Format("Too many query errors detected to log effectively"));
                Thread theCurrentThread = Thread.CurrentThread;
                IAppLog theApp = Logger;
                // After this, the branch engine has no database; the finished dataset is a local
                // variable and stays usable by the callback.
                m_DB.Dispose();
                m_DB = null;
                inQueryObject.SetQueryState(EQueryObjectState.Finished);
                // Same rule as the other query path: at least half the database frames must fail,
                // using integer division, and any single error counts when there are fewer than
                // two frames.
                bool theHadTooManyErrors = errorCount > 0 && errorCount >= frameCount / 2;
                if (inQueryObject.QueryState != EQueryObjectState.Canceled)
                {
                    if (theHadTooManyErrors == false)
                    {
                        if (AppInterface != null)
                            AppInterface.HandleQueryFinished(() => QueryFinishedWrapper(runInMainThread, theCurrentThread, inQueryFinished, theDataset, theApp, theQueryName));
                        else
                            QueryFinishedWrapper(runInMainThread, theCurrentThread, inQueryFinished, theDataset, theApp, theQueryName);
                    }
                    else
                        Logger.Log(string.Format("Too many errors detected, query {0} failed", theQueryName), AppLogMessageLevel.Error);
                }
            }
        }

        /// <summary>
        /// Property-query entry point. It has the same branch, thread and registration steps as the
        /// private RunDBQuery, and the caller supplies the query name.
        /// </summary>
        public void RunDBQuery(IPropertyQueryHandler inQuery, string inQueryName, QueryFinishedCallback inQueryFinished)
        {
            if (m_DB == null) { Logger.Log("Attempt to run query with no database loaded"); return; }
            IObjectFrameDBNet theBranchPtr = DB.Branch();//switch to a read-only db
            DBEngineBase theBranchEngine = new DBEngineBase(theBranchPtr, Logger, AppInterface, m_PropertyProvider);
            EmptyCallback theUpdater = null;
            if (AppInterface != null)
                theUpdater = AppInterface.QueriesChanged;
            QueryObject theQueryObject = new QueryObject(inQueryName, theBranchPtr.FrameCount, theUpdater);
            if (m_RunQueryInMainThread == false)
            {
                ThreadStart starter = () => { theBranchEngine.FromThreadDoRunDBQuery(m_RunQueryInMainThread, inQueryName, inQuery, inQueryFinished, theQueryObject); };
                Thread theThread = new Thread(starter);
                if (AppInterface != null)
                    AppInterface.AddQueryObject(theQueryObject);
                theThread.Start();
                return;
            }
            //else
            theBranchEngine.FromThreadDoRunDBQuery(m_RunQueryInMainThread, inQueryName, inQuery, inQueryFinished, theQueryObject);
        }
        /// <summary>
        /// Built once per frame from the frame event before the current event and kept until
        /// clearCachedDBInfo. When the current event is 0 it returns null and caches nothing, so
        /// the next call tries again.
        /// </summary>
        public IProfileDataset GetProfileDatasetForCurrentFrame()
        {
            if (m_Dataset == null)
            {
                long currentEvent = CurrentEvent;
                if (currentEvent == 0) return null;
                var parentInfo = DB.FindPreviousFrameEvent(currentEvent);
                m_Dataset = new ProfileDataset(parentInfo.m_Result, DB, Logger);
            }
            return m_Dataset;
        }

        /// <summary>
        /// Same lazy, per-frame rule as the profile dataset, built with MemoryProfileDatasetImpl
        /// instead.
        /// </summary>
        public IMemoryDataset GetMemoryDatasetForCurrentFrame()
        {
            if (m_MemoryDataset == null)
            {
                long currentEvent = CurrentEvent;
                if (currentEvent == 0) return null;
                var parentInfo = DB.FindPreviousFrameEvent(currentEvent);
                m_MemoryDataset = MemoryProfileDatasetImpl.Create(DB, parentInfo.m_Result, Logger);
            }
            return m_MemoryDataset;
        }

        /// <summary>
        /// Lazy iterator with side effects: each step moves this engine's current frame, so
        /// stopping part way leaves the engine on the last frame yielded. Frames run from 1 to
        /// FrameCount - 1, and the bound is read again on each pass.
        /// </summary>
        public IEnumerable<ObjectFrameDBNet.DBFrameEntry> IncrementallySearchDatabase()
        {
            long frameCount = FrameCount;
            for (long frame = 1; frame < FrameCount; ++frame)
            {
                CurrentFrame = frame;
                long curEvent = CurrentEvent;
                // Every timing value is taken from the m_Result of the database call, and all
                // values are converted to unsigned 64-bit numbers for the entry.
                yield return new ObjectFrameDBNet.DBFrameEntry((UInt64)curEvent, (UInt64)DB.GetFrameEndTimestamp(curEvent).m_Result, (UInt64)DB.GetInnerFrameTime(curEvent).m_Result, (UInt64)DB.GetTotalFrameTime(curEvent).m_Result);
            }
        }

        /// <summary>
        /// With no database it returns the result of ToSafeEnumerable for a null input, not a
        /// database enumeration.
        /// </summary>
        public IEnumerable<IDBPropertyQueryFrameResult> QueryPropertyValues(IEnumerable<InstancePropertyObject> inProperties)
        {
            if (DB == null)
                return ExtensionMethods.ToSafeEnumerable<IDBPropertyQueryFrameResult>(null);

            IEnumerable<ObjectFrameDBNet.DBFrameEntry> frames = DB.GetFrameInformation();
            // Asks for values across the whole event range, from 0 to EventCount, and pairs them
            // with the frame list in the returned enumerable.
            IEnumerable<ObjectFrameDBNet.PropertyQueryResult> queryResults = DB.QueryPropertyValues(inProperties, 0, DB.EventCount);
            return new DBPropertyQueryFrameResultEnumerable(frames, queryResults, inProperties);
        }
    }
}
