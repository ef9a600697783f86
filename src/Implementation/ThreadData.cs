/*
 * Collects per-thread profile events, keeps them in a lazily built start-time order, and derives
 * the thread's time bounds and merged busy intervals from them. Events are added through
 * EnsureEvent, which drops the cached order. Calling finalize afterwards builds each event's
 * occurrence chains and widens the thread bounds. GetOccupiedBounds flattens occurrences into
 * sorted, non-overlapping spans. A small struct turns raw timestamps into nanoseconds with a
 * num/denom ratio.
 */
using System.Collections.Generic;
using System;
using ObjectFrameDBNet;
using System.Linq;
using System.Collections;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{	
	public class ProfileThread : IProfileDatasetThread
	{
		public readonly uint mName;
		public ProfileNanosecondBounds mBounds = ProfileNanosecondBounds.InvalidBounds();
		public ProfileThread( uint inName, ThreadPriority inPriority )
		{
			mName = inName;
			mPriority = inPriority;
		}

		public uint Name { get { return mName; } }
		ThreadPriority mPriority;
		public ThreadPriority Priority { get { return mPriority; } }
		/// <summary>
		/// Used as a set: each Event is its own key, so adding the same event twice keeps one
		/// entry.
		/// </summary>
		Dictionary<Event, Event> mEvents = new Dictionary<Event, Event>();
		IEnumerable<IProfileDatasetThreadedEvent> mSortedEvents;
		public IEnumerable<IProfileDatasetThreadedEvent> Events
		{
			get
			{
				// The sorted sequence is built once and reused until EnsureEvent clears it.
				if ( mSortedEvents == null )
				{
					Comparison<Event> sorter = delegate( Event lhs, Event rhs )
					{
						ulong lhsTs = lhs.Bounds.Start;
						ulong rhsTs = rhs.Bounds.Start;
						if ( lhsTs < rhsTs )
							return -1;
						if ( lhsTs > rhsTs )
							return 1;
						return 0;
					};
					List<Event> events = mEvents.Values.ToList();
					events.Sort( sorter );
					mSortedEvents = events.OfType<IProfileDatasetThreadedEvent>();
				}
				return mSortedEvents;
			}

		}
		public IEnumerable<IProfileDatasetThreadedEvent> GetExposedEvents(IEnumerable<ProfileDatasetEventId> inHiddenEventIds)
		{
			return Events.Where( (item) => { return item.IsHidden( inHiddenEventIds ) == false; } );
		}


		public ProfileNanosecondBounds Bounds
		{
			get { return mBounds; }
		}

		public void EnsureEvent( Event inEvent )
		{
			// Clearing the cache makes the next Events read sort again so the new event is
			// included.
			mEvents[inEvent] = inEvent;
			mSortedEvents = null;
		}

		

		public void finalize()
		{
			//Now finalize all events, building their associated occurance chains.
			Stack<EventEntry> eventStack = new Stack<EventEntry>();
			// One stack is passed to every event's finalize, so events share it while building
			// their chains.
			foreach ( var item in mEvents )
			{
				item.Value.finalize( eventStack );
				mBounds.update( item.Value.Bounds );
			}
		}

		
		public void RecalculateBounds( IEnumerable<ProfileDatasetEventId> inHiddenIds )
		{
			// Resets to invalid bounds first so hidden events no longer widen the result.
			mBounds = ProfileNanosecondBounds.InvalidBounds();
			foreach ( var item in GetExposedEvents( inHiddenIds ) )
			{
				mBounds.update( item.Bounds );
			}
		}


		
		public static IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( IEnumerable<ProfileNanosecondBounds> inBounds, ProfileNanosecondBounds dsBounds )
		{
			return GetOccupiedBounds( inBounds, dsBounds, true );
		}

		/// <summary>
		/// Each span is clipped to dsBounds, then merged into the first stored span it intersects
		/// or inserted before the first that starts later. For example, [0,10], [5,15] and [20,30]
		/// become [0,15] and [20,30].
		/// </summary>
		public static IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( IEnumerable<ProfileNanosecondBounds> inBounds, ProfileNanosecondBounds dsBounds, bool sort )
		{
			List<ProfileNanosecondBounds> retval = new List<ProfileNanosecondBounds>();
			IEnumerable<ProfileNanosecondBounds> iterBounds = null;
			if ( sort )
				iterBounds = inBounds.OrderBy( bd => bd, new ProfileNanosecondBoundsStartTimeComparer() );
			else
				iterBounds = inBounds;

			foreach ( var bounds in iterBounds )
			{
				ProfileNanosecondBounds occ = dsBounds.Bound( bounds );
				int idx = 0;
				//Find the first point which intersects or ends after the current item.
				for ( ; idx < retval.Count; ++idx )
				{
					var evtBd = retval[idx];
					if ( evtBd.Intersects( occ ) )
					{
						var bd = retval[idx];
						bd.update( occ );
						retval[idx] = bd;
						break;
					}
					else if ( retval[idx].Start > occ.Start )
					{
						retval.Insert( idx, occ );
						break;
					}
				}
				if ( idx == retval.Count )
					retval.Add( occ );
			}

			//Now fold working chrono items together.
			for ( int idx = 0; idx < retval.Count - 1; )
			{
				// A merge can make a span reach its next neighbour, so adjacent intersecting spans
				// are folded until none remain.
				if ( retval[idx].Intersects( retval[idx + 1] ) )
				{
					var bd = retval[idx];
					bd.update( retval[idx + 1] );
					retval[idx] = bd;
					retval.RemoveAt( idx + 1 );
				}
				else
					++idx;
			}

			return retval;
		}

		public IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( IEnumerable<ProfileDatasetEventId> inHiddenIds, ProfileNanosecondBounds dsBounds )
		{
			var tempIE = GetExposedEvents( inHiddenIds ).SelectMany( item => item.Occurances, ( item, occ ) => occ.Bounds );
			return GetOccupiedBounds( tempIE, dsBounds );
		}
	}

	
	public struct TimestampConversionToNanoseconds
	{
		public readonly ulong mNum;
		public readonly ulong mDenom;
		public TimestampConversionToNanoseconds( ulong inNum, ulong inDenom )
		{
			mNum = inNum; mDenom = inDenom;
		}
		/// <summary>
		/// Multiplies before dividing to keep precision: with num 1000 and denom 3, a timestamp of
		/// 7 gives 7000 / 3 = 2333.
		/// </summary>
		public ulong Convert( ulong inTs )
		{
			return inTs * mNum / mDenom;
		}
		public double ConvertToMilli( ulong inTs )
		{
			return Convert( inTs ) * NanosecondsToMillisecons;
		}
		public static readonly double NanosecondsToMillisecons = 1e-6;
	}
}
