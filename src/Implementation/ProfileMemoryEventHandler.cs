/*
 * Builds a per-allocation-site memory summary from a profiling database. The dataset looks up the
 * memory manager object and seeds one entry per allocation site from its totals array. It then
 * collects raw event buffers from the memory stream, starting at a given event, and replays them
 * through a handler that updates the same dictionary of entries. The handler pairs each allocation
 * with its later deallocation by address, so freed bytes are credited to the site that allocated
 * them. After replay, CreateTotals computes min, max and summed figures across all sites once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObjectFrameDBNet;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    /// <summary>
    /// Remembers the site and byte count an address was allocated with, so the matching
    /// deallocation is charged to that site using the recorded size.
    /// </summary>
    struct OutstandingAllocation
    {
        public readonly MemoryEntryId Id;
        public readonly uint Size;
        public OutstandingAllocation( MemoryEntryId inId, uint inSize )
        {
            Id = inId;
            Size = inSize;
        }
    }

    public class ProfileMemoryEventHandler : PxProfileBulkMemoryEventHandler
    {
        /// <summary>
        /// This is the caller's own dictionary, so updates made here appear in the caller's
        /// entries.
        /// </summary>
        Dictionary<MemoryEntryId, MemoryAllocationData> mEntries;
        IAppLog mLog;
        /// <summary>
        /// Keyed by address. An entry lives from its allocation event until the matching
        /// deallocation.
        /// </summary>
        Dictionary<UInt64, OutstandingAllocation> mOutstandingAllocations = new Dictionary<UInt64, OutstandingAllocation>();
        public ProfileMemoryEventHandler( Dictionary<MemoryEntryId, MemoryAllocationData > inEntries, IAppLog inLog ) 
        {
            mEntries = inEntries;
            mLog = inLog;
        }
        
        /// <summary>
        /// Adds an empty entry the first time a site is seen, so every site touched by an event
        /// ends up in the dictionary.
        /// </summary>
        MemoryAllocationData GetOrCreateAllocationData(MemoryEntryId inId)
        {
            MemoryAllocationData theEntry;
            if( !mEntries.TryGetValue( inId, out theEntry ) )
            {
                theEntry = new MemoryAllocationData();
                mEntries.Add(inId, theEntry);
            }
            return theEntry;
        }

        public void handleEvents( PxProfileBulkMemoryEvent[] inEvents, UInt32 inBufferSize )
        {
            // Only the first inBufferSize events are read, which may be fewer than the array
            // holds.
            for( UInt32 i = 0; i < inBufferSize; ++i )
            {
                PxProfileBulkMemoryEvent theEntry = inEvents[i];
                switch( theEntry.mType )
                {
                case PxProfileMemoryEventType.ePROFILE_MEMORY_EVENT_ALLOC:
                    {
						MemoryEntryId theId = new MemoryEntryId(theEntry.mDatatype, theEntry.mFile, theEntry.mLine);
                        try
						{
							// Add throws if the address is already outstanding. The catch then
							// drops the whole event, and because Add runs first, the site's data
							// is not updated either.
							mOutstandingAllocations.Add(theEntry.mAddress, new OutstandingAllocation(theId, theEntry.mSize));
							MemoryAllocationData theMem = GetOrCreateAllocationData(theId);
							theMem.UpdateAllocation(theEntry.mSize);
						}
						catch
						{

						}
                    }
                    break;
                case PxProfileMemoryEventType.ePROFILE_MEMORY_EVENT_DEALLOC:
                    {
                        OutstandingAllocation theAlloc;
                        // A deallocation of an address with no outstanding allocation is skipped;
                        // continue moves on to the next event.
                        if( !mOutstandingAllocations.TryGetValue(theEntry.mAddress, out theAlloc ) )
                            continue;
                        MemoryAllocationData theMem = GetOrCreateAllocationData( theAlloc.Id );
                        theMem.UpdateDeallocation( theAlloc.Size );
                        // Removing the address lets it be allocated again without the Add above
                        // throwing.
                        mOutstandingAllocations.Remove(theEntry.mAddress);
                    }
                    break;
                default:
                    mLog.Log( "Unknown memory event type", AppLogMessageLevel.Error );
                    break;

                }
            }
        }
    }

    public class MemoryProfileDatasetImpl : IMemoryDataset
    {
        Dictionary<MemoryEntryId, MemoryAllocationData> mEntries = new Dictionary<MemoryEntryId,MemoryAllocationData>();
        long mMaxTotalAlloc;
        long mMinTotalAlloc;
        UInt64 mMaxChurnAlloc;
        UInt64 mMaxChurnDealloc;
        UInt64 mMaxChurn;
        long mTotalOutstanding;
        UInt64 mTotalChurn;
        UInt64 mTotalAllocThisFrame;
        UInt64 mTotalDeallocThisFrame;
        UInt64 mTotalAllocOpsThisFrame;
        UInt64 mTotalDeallocOpsThisFrame;



        public IEnumerable<KeyValuePair<MemoryEntryId,MemoryAllocationData>> Entries { get { return mEntries; } }

        public static string ProfilingLibraryNamespace { get { return ProfileSDKNameMap.ProfilingLibraryNamespace; } }
		public static string MemoryStreamObjectType { get { return "MemoryEventStream"; } }
        public static string MemoryEventManager { get { return "MemoryEventManager"; } }
        public static string MemoryEventTotal { get { return "TotalsArray"; } }
        public static string MemoryEventEntry { get { return "MemoryEventEntry"; } }

        public long MaxTotalAllocation { get { return mMaxTotalAlloc; } }
        public long MinTotalAllocation { get { return mMinTotalAlloc; } }
        public UInt64 MaxChurnAllocation { get { return mMaxChurnAlloc; } }
        public UInt64 MaxChurnDeallocation { get { return mMaxChurnDealloc; } }
        public UInt64 MaxChurn { get { return mMaxChurn; } }
        public long TotalOutstandingAllocations { get { return mTotalOutstanding; } }
        public UInt64 TotalChurnThisFrame { get { return mTotalChurn; } }
        public UInt64 TotalAllocatedThisFrame { get { return mTotalAllocThisFrame; } }
        public UInt64 TotalDeallocatedThisFrame { get { return mTotalDeallocThisFrame; } }
        public UInt64 TotalAllocationOperationsThisFrame { get { return mTotalAllocOpsThisFrame; } }
        public UInt64 TotalDeallocationOperationsThisFrame { get { return mTotalDeallocOpsThisFrame; } }

        public bool FindAllocationData(MemoryEntryId inId, out MemoryAllocationData data)
        {
            return mEntries.TryGetValue(inId, out data);
        }

        /// <summary>
        /// Returns null when the manager type is unknown to the database or the first object of
        /// that type is not alive. Otherwise it builds the dataset from the events from
        /// inStartEvent on.
        /// </summary>
        public static IMemoryDataset Create(IObjectFrameDBNet inDB, long inStartEvent, IAppLog inLog)
        {

			SFullClassName theManagerClass = new SFullClassName(ProfilingLibraryNamespace, MemoryEventManager);
			var theManagerType = inDB.GetObjectTypeIndex(theManagerClass);
			if (theManagerType < 0)
			{
				return null;	
			}
			else
			{

				var theManager = inDB.GetAllObjects().Where(item => item.m_TypeIndex == theManagerType).FirstOrDefault();
				if (!theManager.m_Alive)
					return null;

				return new MemoryProfileDatasetImpl(inDB, inStartEvent, inLog);
        }
        }
		

        /// <summary>
        /// Copies the given entries into a new dictionary and computes fresh totals; used to build
        /// filtered datasets.
        /// </summary>
        MemoryProfileDatasetImpl( IEnumerable<KeyValuePair<MemoryEntryId,MemoryAllocationData>> inEntries )
        {
            foreach( var entry in inEntries )
                mEntries.Add( entry.Key, entry.Value );
            CreateTotals();
        }

        /// <summary>
        /// Returns early, with no entries and all totals zero, when the manager type is missing or
        /// the manager object is not alive. It also returns early, keeping only the seeded entries
        /// and with totals still zero, when the stream object is not alive.
        /// </summary>
        MemoryProfileDatasetImpl( IObjectFrameDBNet inDB, long inStartEvent, IAppLog inLog)
        {
			SFullClassName theManagerClass = new SFullClassName(ProfilingLibraryNamespace, MemoryEventManager);
			int theManagerType = inDB.GetObjectTypeIndex(theManagerClass);
			SFullClassName theEntryClass = new SFullClassName(ProfilingLibraryNamespace, MemoryEventEntry);
			int theEntryType = inDB.GetObjectTypeIndex(theEntryClass);
			if (theManagerType < 0)
            {
                return;
            }
			var theManagerInst = inDB.GetAllObjects().Where(item => item.m_TypeIndex == theManagerType).FirstOrDefault();
			if (!theManagerInst.m_Alive)
				return;

							
				// Each entry object points into the manager's totals array through TotalsIndex. An
				// index past the end seeds the site with empty data instead.
				SPropertyHandle theTotalsProp = inDB.FindProperty( theManagerClass, MemoryEventTotal );
				int[] theTotals = inDB.GetPropertyValueIntArray( theManagerInst.m_Ptr, theTotalsProp );
				IEnumerable<IntPtr> theEntries = inDB.GetChildren( theManagerInst.m_Ptr ).Where( item => inDB.GetObjectTypeIndex( item ) == theEntryType );
			SPropertyHandle theDatatypeProp = inDB.FindProperty(theEntryClass, "Datatype");
			SPropertyHandle theFileProp = inDB.FindProperty(theEntryClass, "File");
			SPropertyHandle theLineProp = inDB.FindProperty(theEntryClass, "Line");
				SPropertyHandle theTotalIndexProp = inDB.FindProperty( theEntryClass, "TotalsIndex" );
				foreach( IntPtr entryPtr in theEntries )
				{
					string theTag, theFile;
					int theLine, theIndex;
					theTag = inDB.GetPropertyValueString(entryPtr, theDatatypeProp);
					theFile = inDB.GetPropertyValueString(entryPtr, theFileProp);
					theLine = inDB.GetPropertyValueInt(entryPtr, theLineProp);
					theIndex = inDB.GetPropertyValueInt( entryPtr, theTotalIndexProp );
					var theEntryId = new MemoryEntryId(theTag, theFile, (uint)theLine);
					if( theIndex < theTotals.Length )
						mEntries[theEntryId] = new MemoryAllocationData( theTotals[theIndex] );
					else
						mEntries[theEntryId] = new MemoryAllocationData();
				}
            ProfileMemoryEventHandler theEventHandler = new ProfileMemoryEventHandler( mEntries, inLog );
            PxProfileBulkMemoryEventHandlerImpl theSimpleHandler = new PxProfileBulkMemoryEventHandlerImpl();
            List<SDataStream> validDataStreams = new List<SDataStream>();
			// The callback only gathers buffers; parsing happens after GetStreamData returns.
			PVD2Model.Util.StreamDataHandler theHandler = (inParserDB, inStream) =>
				{
					validDataStreams.Add( inStream );
				};
			SFullClassName theStreamClass = new SFullClassName(ProfilingLibraryNamespace, MemoryStreamObjectType);
			var theStreamType = inDB.GetObjectTypeIndex(theStreamClass);
			SPropertyHandle theMemoryDataProp = inDB.FindProperty(theStreamClass, "MemoryEventData");
			var theStreamInst = inDB.GetAllObjects().Where(item => item.m_TypeIndex == theStreamType).FirstOrDefault();
			if (!theStreamInst.m_Alive)
				return;
			inDB.GetStreamData(theHandler,theStreamInst.m_Ptr, theMemoryDataProp, inStartEvent);
				// Buffers are parsed in the reverse of the order the callback delivered them, and
				// the alloc/dealloc pairing by address depends on this order.
				validDataStreams.Reverse();
				foreach( SDataStream str in validDataStreams )
				{
                    theSimpleHandler.parseEventBuffer(inDB, str, theEventHandler);
                }

            CreateTotals();
        }

        void CreateTotals()
        {
            // These are sentinels. The first site with an outstanding total replaces them, and
            // they are reset to 0 if no site has one. With sites at 100 and -20 outstanding, max
            // is 100, min is -20 and the total is 80.
            mMaxTotalAlloc = Int64.MinValue;
            mMinTotalAlloc = Int64.MaxValue;
            foreach (var entry in mEntries.Values)
            {
                Option<Int64> theTotalAlloc = entry.TotalOutstandingAllocations;
                if( theTotalAlloc.Exists() )
                {
                    mMaxTotalAlloc = Math.Max( mMaxTotalAlloc, entry.TotalOutstandingAllocations.Value );
                    mMinTotalAlloc = Math.Min( mMinTotalAlloc, entry.TotalOutstandingAllocations.Value );
                    mTotalOutstanding += entry.TotalOutstandingAllocations.Value;
                }
                // Churn and per-frame sums count every site, including those without an
                // outstanding total. The += accumulations rely on fields starting at zero, so this
                // runs once per instance.
                mMaxChurnAlloc = Math.Max( mMaxChurnAlloc, entry.BytesAllocated );
                mMaxChurnDealloc = Math.Max( mMaxChurnDealloc, entry.BytesDeallocated );
                mMaxChurn = Math.Max( mMaxChurn, entry.TotalChurn() );
                mTotalChurn += entry.TotalChurn();

                mTotalAllocThisFrame += entry.BytesAllocated;
                mTotalDeallocThisFrame += entry.BytesDeallocated;
                mTotalAllocOpsThisFrame += entry.AllocCount;
                mTotalDeallocOpsThisFrame += entry.DeallocCount;
            }
            if (mMaxTotalAlloc == Int64.MinValue )
                mMaxTotalAlloc = 0;
            if (mMinTotalAlloc == Int64.MaxValue )
                mMinTotalAlloc = 0;
        }


        public IMemoryDataset RemoveUnchangedEntries()
        {
            // Keeps only sites with at least one allocation or deallocation operation and builds a
            // new dataset with its own totals. This instance is unchanged.
            return new MemoryProfileDatasetImpl( mEntries.Where( item=>item.Value.AllocCount > 0 || item.Value.DeallocCount != 0 ) );
        }
    }
}
