/*
 * Builds the profile view for a range of events: per-thread data and CUDA batches, plus the
 * nanosecond bounds that enclose them. One constructor reads each SDK's ProfileData streams from a
 * single frame's query result; the other scans the whole database from a start event to its
 * current event. Both pass each SDK's data to ProfileSDKDatasetBuilder, which fills a shared
 * thread dictionary and the batch list. finalizeThreads then sorts and finalizes the threads.
 * RecalculateBounds later rebuilds the bounds while leaving out hidden events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    public class ProfileDataset : IProfileDataset
    {
        long mStartEvent;
        long mStopEvent;
        IEnumerable<ProfileThread> mThreads;
        TimeSpan mBuildTime;
        TimeSpan mFinalizeTime;
        IEnumerable<ProfileSDKNameMap> mEventNames;
        /// <summary>
        /// Starts as invalid bounds and is widened by each update call.
        /// </summary>
        ProfileNanosecondBounds mBounds = ProfileNanosecondBounds.InvalidBounds();
        List<ICudaBatch> mBatches = new List<ICudaBatch>();

        public IEnumerable<IProfileSDK> SDKS { get { return mEventNames.ToSafeEnumerable().OfType<IProfileSDK>(); } }

        public ProfileDataset(ObjectFrameDBNet.IObjectFrameDBNet inDB, IEnumerable<ProfileSDKNameMap> inNames, long inStartEvent, IDBPropertyQueryFrameResult inCurrentFrameQuery, IAppLog inLog)
        {
            // The stop event is the event of the frame being queried, so the dataset spans
            // inStartEvent up to that frame.
            mStopEvent = (long)inCurrentFrameQuery.FrameData.mEvent;
            mStartEvent = inStartEvent;
            mEventNames = inNames;

            // With no name maps, no threads are built and Bounds stays invalid.
            if (mEventNames != null)
            {
                Dictionary<uint, ProfileThread> theThreads = new Dictionary<uint, ProfileThread>();
                //Find all profile data streams
                foreach (ProfileSDKNameMap names in inNames)
                {
                    ObjectFrameDBNet.SObjectHandle sdkHdl = names.SDK.m_Handle;
                    ObjectFrameDBNet.SPropertyHandle dataProp = names.ProfileData;
                    IEnumerable<object> frameValues = inCurrentFrameQuery.GetFrameValues(sdkHdl, dataProp);
                    {
                        if (frameValues != null)
                        {
                            // Only SDataStream values are passed on. The same thread dictionary
                            // and batch list are handed to the builder for every SDK.
                            ProfileSDKDatasetBuilder.BuildDataset(inDB, names, theThreads, frameValues.OfType<ObjectFrameDBNet.SDataStream>(), inLog, mBatches);
                        }
                    }
                }
                finalizeThreads(theThreads);
            }
        }

        public ProfileDataset(long inStartEvent, ObjectFrameDBNet.IObjectFrameDBNet inDB, IAppLog inLog)
        {
            mStartEvent = inStartEvent;
            mStopEvent = inDB.CurrentEvent;

            string profileNamespace = ProfileSDKNameMap.ProfilingLibraryNamespace;
            int sdkTypeIndex = (int)inDB.GetObjectTypeIndex(new ObjectFrameDBNet.SFullClassName(profileNamespace, "SDK"));
            // Index 0 means the database has no profiling SDK type, so the dataset is left empty,
            // with null threads and invalid bounds.
            if (sdkTypeIndex == 0)
            {
                return;
            }

            var theProfileNames = ProfileSDKNameMap.CreateNameMaps(inDB);
            if (theProfileNames == null)
                return;
            mEventNames = theProfileNames;
            DateTime start = DateTime.Now;
            Dictionary<uint, ProfileThread> theThreads = new Dictionary<uint, ProfileThread>();

            foreach (ProfileSDKNameMap names in theProfileNames)
            {
                ProfileSDKDatasetBuilder.BuildDataset(inDB, names, theThreads, inStartEvent, inLog, mBatches);
            }
            {
                // The build and finalize phases are timed separately with wall-clock DateTime.Now.
                // The frame-based constructor leaves both times at zero.
                DateTime stopBuild = DateTime.Now;
                finalizeThreads(theThreads);
                DateTime stopFinalize = DateTime.Now;
                mBuildTime = stopBuild.Subtract(start);
                mFinalizeTime = stopFinalize.Subtract(stopBuild);
            }
        }

        private void finalizeThreads(Dictionary<uint, ProfileThread> theThreads)
        {
                List<ProfileThread> arrAllThreads = theThreads.Values.ToList();
                // Threads are ordered by the integer difference of their Name values. For example,
                // names 7 and 3 give 4, so 3 sorts first.
                arrAllThreads.Sort(delegate(ProfileThread lhs, ProfileThread rhs)
                                                { return (int)(lhs.Name - rhs.Name); });

                foreach (ProfileThread item in arrAllThreads)
                {
                    item.finalize();
                    // Bounds built here cover threads only; CUDA batches are merged in only by
                    // RecalculateBounds.
                    mBounds.update(item.Bounds);
                }        
            mThreads = arrAllThreads;
        }
        public long StartEvent { get { return mStartEvent; } }

        public long StopEvent { get { return mStopEvent; } }

        public IEnumerable<IProfileDatasetThread> Threads { get { return mThreads.ToSafeEnumerable().OfType<IProfileDatasetThread>(); } }
        public ProfileNanosecondBounds Bounds { get { return mBounds; } }

        public void RecalculateBounds(IEnumerable<ProfileDatasetEventId> inHiddenEvents)
        {
            IEnumerable<ProfileDatasetEventId> theHiddenEvents = inHiddenEvents.ToSafeEnumerable();
            // The bounds are reset first so that events hidden now can shrink them. They are then
            // rebuilt from every thread and every CUDA batch, using the same hidden set.
            mBounds = ProfileNanosecondBounds.InvalidBounds();
            if (mThreads != null)
            {
                foreach (ProfileThread item in mThreads.ToSafeEnumerable().OfType<ProfileThread>())
                {
                    item.RecalculateBounds(theHiddenEvents);
                    mBounds.update(item.Bounds);
                }
            }
            foreach (ICudaBatch batch in mBatches)
            {
                batch.RecalculateBounds(theHiddenEvents);
                mBounds.update(batch.Bounds);
            }
        }

        /// <summary>
        /// Exposes the live batch list, not a copy.
        /// </summary>
        public IEnumerable<ICudaBatch> CudaBatches { get { return mBatches; } }
    }
}
