using System.Collections.Generic;
using System;
using ObjectFrameDBNet;
using System.Linq;
using System.Collections;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
	/// <summary>
	/// All occurrences of one kernel event id within a single batch.
	/// </summary>
	public class CudaEvent : ICudaEvent
	{
		public readonly ProfileDatasetEventId mId;
		List<CudaKernelOccurance> mOccurances = new List<CudaKernelOccurance>();
		ProfileNanosecondBounds mBounds = ProfileNanosecondBounds.InvalidBounds();
		IEnumerable<ProfileNanosecondBounds> mOccupiedBounds;
		ProfileNanosecondBounds mOccupiedBoundsRange;
		IEnumerable<CudaWarpBlockSet> mWarpBlockSets;
		CudaBatch mBatch;
		public CudaEvent( ProfileDatasetEventId inId, CudaBatch batch )
		{
			mId = inId;
			mBatch = batch;
		}
		public void AddEvent( CudaKernelOccurance evt )
		{
			mOccurances.Add( evt );
			mBounds.update( evt.Bounds );
		}

		public static void DebugWriteOccurances( CudaKernelOccurance occurance ) { }
		

		//Finishing the data set means
		//#1: Computing a skew
		//#2: Applying that skew to every value such that we start at zero.
		//#3: Sorting the data by start time which makes for far more efficient 
		//occupation calculations.
		public void FinishAndSort( Dictionary<int, ulong> skewMap )
		{
			//You can't just use the skew from the runtime time.  Sometimes we get system messages
			//that will skew the ending time got a while and cause you to underestimate the length
			//of the batch.  So we compute the skew from the local event set, then apply it to the 
			//overall event set.

			//compute skew for this event set:
			Dictionary<int, ulong> localSkewMap = new Dictionary<int, ulong>();
			
			foreach ( CudaKernelOccurance ev in mOccurances )
			{
				CudaKernelOccurance evt = ev; //sigh, can't pass in the actual iterator...
				// Skew for an occurrence is its start offset from this event's earliest start; per
				// hardware block the local pass keeps the smallest such offset seen.
				ulong skew = evt.Bounds.Start - mBounds.Start;
				if ( localSkewMap.TryGetValue( evt.HardwareBlock, out skew ) )
					skew = Math.Min( skew, evt.Bounds.Start - mBounds.Start );
				else
					skew = evt.Bounds.Start - mBounds.Start;
				localSkewMap[evt.HardwareBlock] = skew;
			}
			
			//Merge the new skew into the overall dataset.
			foreach ( KeyValuePair<int, ulong> item in localSkewMap )
			{
				ulong maxSkew = item.Value;
				ulong existingSkew;
				// Across events the largest per-block skew wins, so events finished later see
				// skews at least as large as earlier ones.
				if ( skewMap.TryGetValue( item.Key, out existingSkew ) )
					existingSkew = Math.Max( existingSkew, maxSkew );
				else
					existingSkew = maxSkew;
				skewMap[item.Key] = existingSkew;
			}

			//Now skew the occurances in this event from the total skew map.
			ulong maxStart = ulong.MinValue;
			ulong minStart = ulong.MaxValue;
			for ( int idx = 0, end = mOccurances.Count; idx < end; ++idx )
			{
				CudaKernelOccurance occ = mOccurances[idx];
				// Subtraction is unsigned; a skew larger than the start would wrap around rather
				// than go negative.
				occ.Bounds.Start = occ.Bounds.Start - skewMap[occ.HardwareBlock];
				occ.Bounds.Stop = occ.Bounds.Stop - skewMap[occ.HardwareBlock];
				minStart = Math.Min( minStart, occ.Bounds.Start );
				// Despite the name, maxStart tracks the latest stop, so the rebuilt bounds cover
				// full durations.
				maxStart = Math.Max( maxStart, occ.Bounds.Stop );
				mOccurances[idx] = occ;
			}

			//Finally recreate the bounds and re-sort the data.
			mBounds = new ProfileNanosecondBounds( minStart, maxStart );
			Comparison<CudaKernelOccurance> startSorter = ( lhs, rhs ) => { return lhs.Bounds.Start.CompareTo( rhs.Bounds.Start ); };
			mOccurances.Sort( startSorter );
			
		}

		public ProfileNanosecondBounds Bounds { get { return mBounds; } }
		public ProfileDatasetEventId Id { get { return mId; } }
		public IEnumerable<CudaKernelOccurance> Occurances { get { return mOccurances; } }
		public IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( ProfileNanosecondBounds dsBounds )
		{
			// Cached for the last dsBounds; a call with another range clips again.
			if ( mOccupiedBounds == null || !mOccupiedBoundsRange.Equals( dsBounds ) )
			{
				mOccupiedBounds = ProfileThread.GetOccupiedBounds( mOccurances.Select( item => item.Bounds ), dsBounds, false );
				mOccupiedBoundsRange = dsBounds;
			}
			return mOccupiedBounds;
		}
		public ICudaBatch Batch { get { return mBatch; } }

		public ulong GetOccurancesTotal( ProfileNanosecondBounds inBounds )
		{
			return Event.GetOccurancesTotal( this.GetOccupiedBounds( inBounds ), inBounds );
		}

		/// <summary>
		/// Splits occurrences into runs sharing one hardware block and warp, each run ordered by
		/// start. Input is copied, so the caller's sequence keeps its order.
		/// </summary>
		public static IEnumerable<CudaWarpBlockSet> CreateWarpBlockSets( IEnumerable<CudaKernelOccurance> inSrcData, ICudaEvent evt, ICudaBatch batch )
		{
			//Copy all the occurances.
			List<CudaKernelOccurance> occurances = new List<CudaKernelOccurance>();
			occurances.AddRange( inSrcData );
			Comparison<CudaKernelOccurance> hwWarpIdSorter
				= ( lhs, rhs ) =>
				{
					int compVal = lhs.HardwareBlock.CompareTo( rhs.HardwareBlock );
					if ( compVal == 0 )
						compVal = lhs.HardwareWarp.CompareTo( rhs.HardwareWarp );
					if ( compVal == 0 )
						compVal = lhs.Bounds.Start.CompareTo( rhs.Bounds.Start );
					return compVal;
				};
			occurances.Sort( hwWarpIdSorter );

			// int.MinValue marks that no group is open yet; an empty input yields an empty result.
			int currentWarpId = int.MinValue;
			int currentBlockId = int.MinValue;
			List<CudaWarpBlockSet> retval = new List<CudaWarpBlockSet>();
			List<CudaKernelOccurance> working = new List<CudaKernelOccurance>();

			//Could do a C++ iterator trick here I guess and make it more efficient but
			//the code would get all complicated then.
			foreach ( CudaKernelOccurance occ in occurances )
			{
				if ( currentWarpId != int.MinValue )
				{
					// Sorting by block then warp guarantees each pair forms one contiguous run, so
					// a change closes the current set.
					if ( occ.HardwareWarp != currentWarpId || occ.HardwareBlock != currentBlockId )
					{
						retval.Add( new CudaWarpBlockSet( currentWarpId, currentBlockId, working.ToArray(), evt, batch ) );
						working.Clear();
					}
				}
				currentWarpId = occ.HardwareWarp;
				currentBlockId = occ.HardwareBlock;
				working.Add( occ );
			}
			if ( currentWarpId != int.MinValue )
				retval.Add( new CudaWarpBlockSet( currentWarpId, currentBlockId, working.ToArray(), evt, batch ) );
			return retval;
		}

		public IEnumerable<CudaWarpBlockSet> WarpBlockSets
		{
			get
			{
				if ( mWarpBlockSets == null )
					mWarpBlockSets = CreateWarpBlockSets( mOccurances, this, mBatch );
				return mWarpBlockSets.ToSafeEnumerable();
			}
		}
	}

	/// <summary>
	/// A kernel batch whose occurrences are grouped into events by their nonzero event id.
	/// </summary>
	public class CudaBatch : ICudaBatch
	{
		public CudaBatch( ProfileNanosecondBounds inBounds, ProfileSDKNameMap NameMap )
		{
			mBounds = inBounds; mNameMap = NameMap;
		}
		ProfileNanosecondBounds mBounds;
		ProfileSDKNameMap mNameMap;
		Dictionary<ushort, CudaEvent> mEventMap = new Dictionary<ushort, CudaEvent>();

		List<CudaKernelOccurance> mOccurances;

		public void AddOccurance( CudaKernelOccurance inOccurance )
		{
			// Event id zero is treated as no event and its occurrence is dropped.
			if ( inOccurance.EventId > 0 )
			{
				CudaEvent tempEvt;
				if ( mEventMap.TryGetValue( inOccurance.EventId, out tempEvt ) == false )
				{
					ProfileEventName ev = mNameMap.GetOrCreateName( new ProfileEventId( inOccurance.EventId ) );
					ProfileDatasetEventId evtId = new ProfileDatasetEventId( mNameMap.Name, ev.GetSubsystemString(), ev.Event );
					tempEvt = new CudaEvent( evtId, this );
					mEventMap.Add( inOccurance.EventId, tempEvt );
				}
				tempEvt.AddEvent( inOccurance );
			}
		}

		IEnumerable<CudaEvent> mEvents;

		public ProfileNanosecondBounds Bounds
		{
			get { return mBounds; }
		}

		//Finishing the data set means
		//#1: Computing a skew
		//#2: Applying that skew to every value such that we start at zero.
		//#3: Sorting the data by start time which makes for far more efficient 
		//occupation calculations.
		public IEnumerable<ICudaEvent> Events
		{
			get
			{
				if ( mEvents == null )
				{
					// Skew and sort happen once on first access; adding occurrences afterwards is
					// not reflected in this cached list.
					List<CudaEvent> working = new List<CudaEvent>( mEventMap.Values );

					Dictionary<int, ulong> skew = new Dictionary<int, ulong>();
					foreach ( var item in working )
						item.FinishAndSort( skew );
					Comparison<CudaEvent> sortByStart = (lhs, rhs) => { return lhs.Bounds.Start.CompareTo( rhs.Bounds.Start ); };
					working.Sort( sortByStart );
					mEvents = working;
				}
				return mEvents.OfType<ICudaEvent>();
			}
		}

		public IEnumerable<ProfileDatasetEventId> KernelEventIds
		{
			get
			{
				return mEventMap.Values.Select( item => item.Id );
			}
		}


		public IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( IEnumerable<ProfileDatasetEventId> inHiddenIds, ProfileNanosecondBounds dsBounds )
		{
			return ProfileThread.GetOccupiedBounds( GetExposedOccurances( inHiddenIds ), dsBounds );
		}

		public void RecalculateBounds( IEnumerable<ProfileDatasetEventId> inHiddenEvents )
		{
			mBounds = ProfileNanosecondBounds.InvalidBounds();
			foreach ( var item in GetExposedEvents( inHiddenEvents ) )
				mBounds.update( item.Bounds );
		}

		public IEnumerable<ProfileNanosecondBounds> GetExposedOccurances( IEnumerable<ProfileDatasetEventId> inHiddenIds )
		{
			return GetExposedEvents( inHiddenIds ).SelectMany( item => item.Occurances, ( item, occ ) => occ.Bounds );
		}
		public IEnumerable<ICudaEvent> GetExposedEvents( IEnumerable<ProfileDatasetEventId> inHiddenIds )
		{
			return Events.Where(item=>inHiddenIds.Contains( item.Id ) == false).Select( item => item );
		}

		IEnumerable<CudaWarpBlockSet> mWarpBlockSets;
		public IEnumerable<CudaWarpBlockSet> WarpBlockSets
		{
			get
			{
				if ( mWarpBlockSets == null )
				{
					if ( mOccurances == null )
					{
						mOccurances = new List<CudaKernelOccurance>();

						//Trigger the initialization of the occurance list.
						Events.ToList();
						foreach ( CudaEvent ev in Events )
							mOccurances.AddRange( ev.Occurances );
					}

					// Batch-wide sets pass no owning event because they mix occurrences from every
					// event.
					mWarpBlockSets = CudaEvent.CreateWarpBlockSets( mOccurances, null, this );
				}
				return mWarpBlockSets;
			}
		}

		public ProfileDatasetEventId EventIdToDatasetId( ushort inEventId )
		{
			CudaEvent outEvent;
			mEventMap.TryGetValue( inEventId, out outEvent );
			if ( outEvent != null )
				return outEvent.Id;
			// An unknown id yields a default id rather than null.
			return new ProfileDatasetEventId(); //weird, but annoying to deal with a null or optional in terms of the interface.
		}
		public ushort DatasetIdToEventId( ProfileDatasetEventId inId )
		{
			var evt = mEventMap.Where( item => item.Value.Id.Equals( inId ) )
				.FirstOrDefault();
			if ( evt.Value != null )
				return evt.Key;
			// Zero doubles as not found, matching the ignored event id zero.
			return 0;
		}
	}
}
