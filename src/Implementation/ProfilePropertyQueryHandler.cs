using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    //For each frame, a list of frame boundaries (frame id) to time series data are kept.
    //When a new query arrives, the frame boundary is ascertained and datasets are built
    //out of the profile data from those frames.
    public class ProfilePropertyQueryHandler : IPropertyQueryHandler
    {
        protected ProfileDatasetEventId[] mEventIds;
        protected IEnumerable<ProfileSDKNameMap> mEventNames;
        /// <summary>
        /// Starts at 0, so the first frame covers everything from event 0 to that frame.
        /// </summary>
        long mLastFrame; //we know the end frame, we need the start frame
        IObjectFrameDB mDB;
        string[] mColumnNames;
        IAppLog mLog;
        public ProfilePropertyQueryHandler(ProfileDatasetEventId[] inIds, IAppLog inLog)
        {
            mEventIds = inIds;
            // Column names come from each id's string form, in the same order as mEventIds, so
            // result index idx matches mEventIds[idx].
            mColumnNames = inIds.Select(item => string.Format("{0}", item)).ToArray();
            mLog = inLog;
        }

        //A profile event is represented by its SDK, subsystem, and name.
        //Subsystems are the list of nested categories of events.  We query based on category
        //because you can't know which sub-category something will be in until you find the
        //actual observation.
        //This allows us to scope the query to just the SDKs that could possibly contain the events.
        bool IsSDKRepresented(string inName)
        {
            return mEventIds.Where(item => item.SDK == inName).Any();
        }

        public IEnumerable<InstancePropertyObject> BeforeQueryStarts(IObjectFrameDB inDB)
        {
            mDB = inDB;
            // Seeks to the last event so every SDK and event declared anywhere in the recording is
            // visible when the name maps are built.
            mDB.DB.SeekToEvent(mDB.DB.EventCount);
            IEnumerable<ProfileSDKNameMap> theMaps = ProfileSDKNameMap.CreateNameMaps(inDB.DB);
            // CreateNameMaps returns null when the recording has no profile data, which leaves no
            // SDK to query; only SDKs named by some requested id are queried.
            mEventNames = theMaps.ToSafeEnumerable().Where(item => IsSDKRepresented(item.Name)).ToList();
            return mEventNames.Select(item => new InstancePropertyObject(item.SDK.m_Handle, item.ProfileData));
        }

        public FrameQueryResult HandleFrame(IDBPropertyQueryFrameResult inFrame)
        {
            //Only certain property handles are important.  The sum of the child events.
            ProfileDataset theDs = new ProfileDataset(mDB.DB, mEventNames, mLastFrame, inFrame, mLog);
            mLastFrame = (long)inFrame.FrameData.mEvent;
            double[] retval = new double[mEventIds.Length];
            DoHandleFrameData(retval, theDs);
            return new FrameQueryResult(mColumnNames, retval);
        }

        protected IEnumerable<IProfileDatasetThreadedEvent> GetEventsFromThread(IProfileDatasetThread thread, ProfileDatasetEventId theId)
        {
            // An id matches on SDK, subsystem path and name together; object.Equals lets null
            // fields match null.
            IEnumerable<IProfileDatasetThreadedEvent> retval = thread.Events.Where(item => object.Equals(item.SDK, theId.SDK) && object.Equals(item.Subsystem, theId.Subsystem) && object.Equals(item.Name, theId.Name));
            return retval;
        }

        public virtual void DoHandleFrameData(double[] retval, ProfileDataset theDs)
        {
            ProfileNanosecondBounds theBounds = theDs.Bounds;
            foreach (IProfileDatasetThread item in theDs.Threads)
            {
                for (int idx = 0; idx < mEventIds.Length; ++idx)
                {
                    ProfileDatasetEventId theId = mEventIds[idx];
                    IEnumerable<IProfileDatasetThreadedEvent> theEvents = GetEventsFromThread(item, theId);
                    ulong curVal = 0;
                    foreach (IProfileDatasetThreadedEvent evt in theEvents)
                    {
                        // Counts are summed as ulong per thread, then added into a double, so very
                        // large totals lose precision.
                        curVal += (ulong)evt.GetOccurancesTotal(theBounds);
                    }
                    retval[idx] += curVal;
                }
            }
            //CUDA events here.
            foreach (ICudaBatch batch in theDs.CudaBatches )
            {
                for (int idx = 0; idx < mEventIds.Length; ++idx)
                {
                    // Only the first matching event in a batch is counted per id.
                    ICudaEvent theEvent = batch.Events.Where(evt => object.Equals(evt.Id, mEventIds[idx])).FirstOrDefault();
                    if( theEvent != null)
                        retval[idx] += (ulong)theEvent.GetOccurancesTotal(theBounds);
                }
            }
        }

        public void AfterQuery(IObjectFrameDB inDB)
        {
        }
    }
}
