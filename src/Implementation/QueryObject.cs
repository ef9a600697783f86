/*
 * Tracks the lifecycle state and frame progress of one named query, with a mutex guarding state
 * and progress updates. A new state is accepted only if the current one is not final (Finished,
 * Canceled or Stopped) and differs from the new one. After an accepted change the callback is run,
 * outside the lock. ApplicationObjectQueryWrapper exposes the object through IQueryObject and
 * routes state writes through the same check.
 */
using System;
using System.Threading;

using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    public class QueryObject
    {
        //Queries don't abut against the struct interface because they can change in than memory unafe
        EQueryObjectState m_State;
        /// <summary>
        /// The denominator of FractionComplete; it is set once in the constructor.
        /// </summary>
        long m_FrameCount;
        long m_CurrentFrame;
        /// <summary>
        /// Guards m_State changes and m_CurrentFrame.
        /// </summary>
        Mutex m_Mutex = new Mutex();
        string m_Name;
        EmptyCallback m_OngoingQueriesChanged;

        public QueryObject(string inName, long inFrameCount, EmptyCallback inQueriesChanged)
        {
            m_FrameCount = inFrameCount;
            m_Name = inName;
            m_OngoingQueriesChanged = inQueriesChanged;
        }
        public EQueryObjectState QueryState
        {
            get { return m_State; }
        }
        public bool IsFinal
        {
            get
            {
                return QueryState == EQueryObjectState.Finished ||
                    QueryState == EQueryObjectState.Canceled ||
                    QueryState == EQueryObjectState.Stopped;
            }
        }

        /// <summary>
        /// Rejects any change away from a final state and any change to the state already held.
        /// </summary>
        static bool IsValidStateChange(EQueryObjectState inCurrent, EQueryObjectState inNewState)
        {
            return !(inCurrent == EQueryObjectState.Canceled ||
                inCurrent == EQueryObjectState.Finished ||
                inCurrent == EQueryObjectState.Stopped ||
                inCurrent == inNewState);
        }

        /// <summary>
        /// A null callback is allowed and simply skipped.
        /// </summary>
        void QueriesChanged()
        {
            if (m_OngoingQueriesChanged != null)
            {
                m_OngoingQueriesChanged();
            }
        }
        public void SetQueryState(EQueryObjectState inState)
        {
            // The check and the change are made under the mutex, so of two racing callers only
            // one can pass it.
            bool theChanged = false;
            using (new MutexDisposableGuard(m_Mutex))
            {
                theChanged = IsValidStateChange(m_State, inState);
                if (theChanged)
                    m_State = inState;
            }
            // The callback runs after the mutex is released, so it can read this object without
            // waiting on the lock.
            if (theChanged)
                QueriesChanged();
        }
        public double FractionComplete
        {
            get
            {
                using (new MutexDisposableGuard(m_Mutex))
                {
                    // Both values are cast to double, so there is no integer truncation: frame 25
                    // of 100 gives 0.25. A zero frame count yields NaN or infinity rather than
                    // throwing.
                    return (double)m_CurrentFrame / (double)m_FrameCount;
                }
            }
        }
        public string Name
        {
            get { return m_Name; }
        }

        public void SetCurrentFrame(long inFrame)
        {
            using (new MutexDisposableGuard(m_Mutex))
            {
                m_CurrentFrame = inFrame;
            }
        }
    }
    public class ApplicationObjectQueryWrapper : IQueryObject
    {
        QueryObject m_QueryObject;

        public ApplicationObjectQueryWrapper(QueryObject inObject)
        {
            m_QueryObject = inObject;
        }
        public EQueryObjectState QueryState
        {
            get { return m_QueryObject.QueryState; }
            // Writes go through SetQueryState, so a change the state rules reject is ignored
            // without an error.
            set { m_QueryObject.SetQueryState(value); }
        }

        public bool IsFinal
        {
            get { return m_QueryObject.IsFinal; }
        }

        public double FractionComplete
        {
            get { return m_QueryObject.FractionComplete; }
        }
        public string Name
        {
            get { return m_QueryObject.Name; }
        }
        public override bool Equals(object obj)
        {
            ApplicationObjectQueryWrapper wrapper = obj as ApplicationObjectQueryWrapper;
            // Wrappers are equal when their QueryObjects are equal, so two wrappers over one query
            // compare equal and hash alike.
            return wrapper != null && Object.Equals(m_QueryObject, wrapper.m_QueryObject);
        }
        public override int GetHashCode()
        {
            return m_QueryObject.GetHashCode();
        }
    }
}
