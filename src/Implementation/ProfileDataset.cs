/*
 * Collects start and stop timestamps for one profiled event on one thread and context, then turns
 * them into a list of occurrences, each a time span with CPU ids and a value. Callers feed
 * onStart, onStop and onValue while reading data, then call finalize once. After that the raw
 * entries are dropped, and only Occurances, Bounds and the total helpers are meaningful. A value
 * set by onValue is stamped onto every later start or stop entry. The static and instance totals
 * clip or filter occurrences against a query window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;
using System.Diagnostics;
using System.Text;
using PVD2Model.Util;




namespace PVD2Model.Implementation
{
    /// <summary>
    /// One raw start or stop record as captured, before the records are sorted and paired into
    /// occurrences.
    /// </summary>
    public struct EventEntry
    {
        public readonly EventType mType;
        public readonly UInt64 mTimestamp;
        public readonly byte mCpuId;
        public readonly Int64 mValue;
        public EventEntry(EventType inType, UInt64 inTimestamp, byte c, Int64 v) { mType = inType; mTimestamp = inTimestamp; mCpuId = c; mValue = v; }
    }

    //This is a list of all events by all threads.  Same execution essentially from different orientations.
    public class Event : IProfileDatasetThreadedEvent
    {
        List<EventEntry> mEventEntries = new List<EventEntry>();
        List<EventOccurance> mOccurances = new List<EventOccurance>();
        string mSDK;
        UInt64 mContext;
        ProfileEventName mName;
        IProfileDatasetThread mThread;
        string mSubsystemName;
        /// <summary>
        /// Spans every start and stop timestamp seen, widened by each onStart and onStop call.
        /// </summary>
        ProfileNanosecondBounds mBounds = ProfileNanosecondBounds.InvalidBounds();
        Int64 mLastValue;

        public Event( string inSDK, ProfileEventName inName, UInt64 inContext, IProfileDatasetThread inThread )
        {
            mSDK = inSDK;
            mName = inName;
            mContext = inContext;
            mThread = inThread;
            mLastValue = 0;
            // Joins the non-empty subsystem pieces with dots, so {"", "Phys", "Sim"} becomes
            // "Phys.Sim". IsHidden matches on this joined string.
            StringBuilder ssName = new StringBuilder();
            foreach (string ss in inName.Subsystems)
            {
                if (ss.Length > 0)
                {
                    if (ssName.Length > 0)
                        ssName.Append(".");
                    ssName.Append(ss);
                }
            }
            mSubsystemName = ssName.ToString();
        }

        public void onStart(UInt64 inTimestamp, byte cpuId)
        {
            mBounds.update(inTimestamp);
            mEventEntries.Add(new EventEntry(EventType.Start, inTimestamp, cpuId, mLastValue));
        }
        public void onStop(UInt64 inTimestamp, byte cpuId)
        {
            mBounds.update(inTimestamp);
            mEventEntries.Add(new EventEntry(EventType.Stop, inTimestamp, cpuId, mLastValue));
        }
        public void onValue(Int64 inValue)
        {
            mLastValue = inValue;
        }
        static int CompareEventEntries(EventEntry lhs, EventEntry rhs)
        {
            if (lhs.mTimestamp < rhs.mTimestamp)
                return -1;
            else if (lhs.mTimestamp > rhs.mTimestamp)
                return 1;
            else if (lhs.mType != rhs.mType)
            {
                //Stops always sort after starts with the same timestamp.
                return lhs.mType == EventType.Stop ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// The stack is supplied by the caller so it can be reused across events, and it is cleared
        /// first. Must be called after all onStart and onStop calls, because it sets mEventEntries
        /// to null and any later start, stop or finalize would throw.
        /// </summary>
        public void finalize( Stack<EventEntry> eventStack )
        {
            mEventEntries.Sort( CompareEventEntries );

            //Then split into occurances.
            mOccurances.Clear();
            eventStack.Clear();
            bool firstEntry = true;
            // Only outermost pairs become occurrences. With starts at 10 and 20 and stops at 30
            // and 40, the stop at 30 pops 20 with 10 still pending, so that pair is dismissed; the
            // stop at 40 pops 10, giving one occurrence 10..40. A later stop with an empty stack
            // is ignored.
            foreach (var entry in mEventEntries)
            {
                if( entry.mType == EventType.Start )
                    eventStack.Push( entry );
                if( entry.mType == EventType.Stop )
                {
                    //Its possible that this occurance
                    //was already stopped.
                    if (firstEntry)
                    {
                        // A stop as the very first sorted entry has no start in the data, so its
                        // occurrence runs from 0 to the stop; for example, a stop at 50 yields
                        // 0..50.
                        mOccurances.Add(new EventOccurance(new ProfileNanosecondBounds(0, entry.mTimestamp), entry.mCpuId, entry.mValue));
                    }
                    else if (eventStack.Count > 0)
                    {
                        //Get the start from the event stack.
                        EventEntry startEntry = eventStack.Pop();
                        
                        //matching stop/start found with no interleaved stops or starts.
                        if (eventStack.Count == 0)
                            mOccurances.Add(new EventOccurance(new ProfileNanosecondBounds(startEntry.mTimestamp, entry.mTimestamp), startEntry.mCpuId, entry.mCpuId, entry.mValue));
                    }
                    //If the event stack isn't empty, we just dismiss this as an
                    //interleaved event.
                }
                firstEntry = false;
            }
            
            //This isn't technically possible.  If this happens there is an error
            //in our list sorting routines.
            while( eventStack.Count > 1 )
            {
                Debug.Assert(false);
                eventStack.Pop();
            }
            if (eventStack.Count == 1)
            {
                // A start left unmatched at the end becomes an open occurrence ending at
                // UInt64.MaxValue.
                EventEntry startEntry = eventStack.Pop();
                if( startEntry.mType == EventType.Start )
                    mOccurances.Add(new EventOccurance(new ProfileNanosecondBounds(startEntry.mTimestamp, UInt64.MaxValue), startEntry.mCpuId, startEntry.mValue));
            }
            //At this point we no longer need the raw entries.
            mEventEntries = null;
        }



        public string SDK { get { return mSDK; } }
        public string Subsystem { get { return mSubsystemName; } }
        public string Name { get { return mName.Event; } }
        public UInt64 Context { get { return mContext; } } 
        public IProfileDatasetThread Thread { get { return mThread; } }
        public IEnumerable<EventOccurance> Occurances { get { return mOccurances; } }
        public ProfileNanosecondBounds Bounds { get { return mBounds; } }
        /// <summary>
        /// Sums the lengths of the bounds after restricting each to inMaxBounds through Bound, so
        /// time outside the window is not counted.
        /// </summary>
        public static UInt64 GetOccurancesTotal(IEnumerable<ProfileNanosecondBounds> inBounds, ProfileNanosecondBounds inMaxBounds)
        {
            UInt64 theTotal = 0;
            foreach (ProfileNanosecondBounds bound in inBounds.ToSafeEnumerable())
            {
                ProfileNanosecondBounds bnd = inMaxBounds.Bound(bound);
                theTotal += bnd.Length;
            }
            return theTotal;
        }

        public UInt64 GetOccurancesTotal(ProfileNanosecondBounds inMaxBounds)
        {
            return GetOccurancesTotal( (from occ in mOccurances select occ.Bounds), inMaxBounds);
        }

        /// <summary>
        /// Adds the whole Value of every occurrence that intersects the window. Values are not
        /// scaled by how much of the occurrence lies inside.
        /// </summary>
        public Int64 GetOccurancesValuesTotal(ProfileNanosecondBounds inMaxBounds)
        {
            Int64 theTotal = 0;
            foreach (EventOccurance occ in Occurances)
            {
                if (inMaxBounds.Intersects(occ.Bounds))
                {
                    theTotal += occ.Value;
                }
            }
            return theTotal;
        }

        public bool IsHidden(IEnumerable<ProfileDatasetEventId> inHiddenIds)
        {
            // The id uses the dot-joined subsystem string built in the constructor, so hidden ids
            // must use the same joined form to match.
            ProfileDatasetEventId eventId = new ProfileDatasetEventId(mSDK, mSubsystemName, mName.Event);
            return inHiddenIds.Contains(eventId);
        }
    }
}
