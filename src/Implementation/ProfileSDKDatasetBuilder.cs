using System.Collections.Generic;
using PVD2Model.Util;
using System;
using ObjectFrameDBNet;
using System.Linq;

namespace PVD2Model.Implementation
{
	/// <summary>
	/// Receives parsed bulk events and builds per-thread events and CUDA batches; the thread map is
	/// shared with the caller and filled in place.
	/// </summary>
	public class ProfileSDKDatasetBuilder : PxProfileBulkEventHandler
	{
		ProfileSDKNameMap mSDK;
		public readonly Dictionary<uint, ProfileThread> ProfileThreadMap;
		public readonly IAppLog mLog;
		public readonly Dictionary<FullProfileEventId, Event> mEvents = new Dictionary<FullProfileEventId, Event>();
		public readonly List<CudaBatch> mBatches = new List<CudaBatch>();

		public ProfileSDKDatasetBuilder( Dictionary<uint, ProfileThread> inMap, ProfileSDKNameMap inSDK, IAppLog inLog )
		{
			mSDK = inSDK;
			ProfileThreadMap = inMap;
			mLog = inLog;
		}




		public ProfileThread GetOrCreateProfileThread( uint inThreadId, ThreadPriority inPriority )
		{
			ProfileThread rval;
			if ( ProfileThreadMap.TryGetValue( inThreadId, out rval ) == false )
			{
				rval = new ProfileThread( inThreadId, inPriority );
				ProfileThreadMap.Add( inThreadId, rval );
			}
			return rval;
		}

		public static void BuildDataset( IObjectFrameDBNet inDB, ProfileSDKNameMap inSDK, Dictionary<uint, ProfileThread> inProfileThreadMap, long inStartEvent, IAppLog inLog, IList<ICudaBatch> batches )
		{
			BuildDataset( inDB, inSDK, inProfileThreadMap, inDB.GetOrderedStreamData( inSDK.SDK.m_Ptr, inSDK.ProfileData, inStartEvent ), inLog, batches );
		}

		/// <summary>
		/// Batches are appended to the caller's list only after every stream is parsed.
		/// </summary>
		public static void BuildDataset( IObjectFrameDBNet inDB, ProfileSDKNameMap inSDK, Dictionary<uint, ProfileThread> inProfileThreadMap, IEnumerable<SDataStream> inData, IAppLog inLog, IList<ICudaBatch> batches)
		{
			//Build handler, causes calls to handleEvents when data is parsed.
			PxProfileBulkEventHandlerImpl parserImpl = new PxProfileBulkEventHandlerImpl();
			ProfileSDKDatasetBuilder handlerInstance = new ProfileSDKDatasetBuilder( inProfileThreadMap, inSDK, inLog );
			foreach ( var item in inData )
				parserImpl.parseEventBuffer( inDB, item, handlerInstance );
			foreach ( var item in handlerInstance.mBatches )
				batches.Add( item );
		}

		//Note potential fail condition - when events reset (as our client will do after a certain count)
		//if we get some events with id x reset then they will be conflated with some previously named event.
		//That is rare.
		public Event GetOrCreateEvent( ushort eventId, ulong inContext, IProfileDatasetThread inThread )
		{
			// Identity is event id plus context plus thread, so the same id on different threads
			// or contexts gives separate events.
			FullProfileEventId eid = new FullProfileEventId( new ProfileEventId( eventId ), inContext, inThread );
			Event retval;
			if ( mEvents.TryGetValue( eid, out retval ) == false )
			{
				retval = new Event( mSDK.Name, mSDK.GetOrCreateName( eid.Id ), inContext, inThread );
				mEvents.Add( eid, retval );
			}
			return retval;
		}


		//Handle a chunk of events, buffered by the object db layer..
		public void handleEvents( PxProfileBulkEvent[] inEvents, uint inBufferSize )
		{
			for ( uint idx = 0; idx < inBufferSize; ++idx )
			{
				PxProfileBulkEvent pe = inEvents[idx];
				var profileThread = GetOrCreateProfileThread( pe.mThreadId, pe.mThreadPriority );
				Event exposedEvent = null;
				// CUDA batch records carry no thread event, so none is created for them.
				if ( pe.mEventType != PxProfileEventType.PxProfileEvent_CudaBatch )
					exposedEvent = GetOrCreateEvent( pe.mId.mEventId, pe.mContextId, profileThread );

				switch ( pe.mEventType )
				{
					case PxProfileEventType.PxProfileEvent_Start:
						exposedEvent.onStart( mSDK.mConverter.Convert( pe.mTimestamp ), pe.mCpuId );
						break;
					case PxProfileEventType.PxProfileEvent_Stop:
						exposedEvent.onStop( mSDK.mConverter.Convert( pe.mTimestamp ), pe.mCpuId );
						break;
					case PxProfileEventType.PxProfileEvent_Value:
						exposedEvent.onValue( pe.mValue );
						break;
					case PxProfileEventType.PxProfileEvent_CudaBatch:
						ProcessCudaBatch( pe.mTimestamp, pe.mCUDAProfilingTimespan, pe.mCUDAProfileBuffer );
						break;
					default: throw new Exception( "Unhandled bulk event type" );
				}

				if ( exposedEvent != null )
					profileThread.EnsureEvent( exposedEvent );
			}
		}

		void ProcessCudaBatch( ulong inSubmitTimestamp, float inRuntimeInMilliseconds, PxCudaKernelEvent[] inEvents )
		{
			if ( inEvents.Length == 0 )
				return; //There isn't really any point to process empty batches.

			ulong submitTimestampNanoseconds = mSDK.mConverter.Convert( inSubmitTimestamp );
			// The batch start is inferred backwards from submit time minus runtime. Example:
			// submit 10,000,000 ns with 2.5 ms runtime gives a start of 7,500,000 ns.
			ulong startNanoseconds = submitTimestampNanoseconds - (ulong)( inRuntimeInMilliseconds * 1e6 );

			CudaBatch batch = new CudaBatch( new ProfileNanosecondBounds( startNanoseconds, submitTimestampNanoseconds ), mSDK );

			//The dominating issue is with clock rollover - 
			//we don't really know at what point the device clock truly starts; they can start
			//at any point up until clock rollover.  So we cannot determine the exact start and end
			//of the clock using runtime information.
			uint startClock = uint.MaxValue;
			uint endClock = uint.MinValue;
			foreach ( var item in inEvents )
			{
				startClock = Math.Min( startClock, item.startTime );
				endClock = Math.Max( endClock, item.endTime );
				if ( item.endTime < item.startTime )
					mLog.Log( "Detected event clock rollover, cuda batch times will be incorrect", AppLogMessageLevel.Error );
			}

			// All events starting and ending on one clock make this zero; they then all map onto
			// the batch start with no length.
			uint spanClock = endClock - startClock;
			ulong spanNanoseconds = batch.Bounds.Length;
			
			// Maps the device clock span linearly onto the batch's nanosecond span. Example: 5000
			// ns over 1000 clocks is 5 ns per clock.
			double nanosecondsPerClock = spanClock > 0 ? (double)((double)spanNanoseconds / (double)spanClock) : 0;
			foreach ( var item in inEvents )
			{
				// Event id zero is skipped here as in AddOccurance, though it still widened the
				// clock range above.
				if ( item.eventId > 0 )
				{
					// Clock differences are uint, so a rolled-over event wraps to a huge length;
					// the log above flags that case.
					ulong length = (ulong)((item.endTime - item.startTime) * nanosecondsPerClock);
					ulong startDelta = (ulong)((item.startTime - startClock) * nanosecondsPerClock);

					ulong startTimestamp = ( startNanoseconds + startDelta );
					ulong endTimestamp = startTimestamp + length;
					batch.AddOccurance( new CudaKernelOccurance( new ProfileNanosecondBounds( startTimestamp, endTimestamp ),
					item.warp, item.block, item.hwWarpId, item.mpId, item.userDataCfg, item.eventId ) );
				}
			}
			mBatches.Add( batch );
		}
	}
}
