/*
 * Manages a recording database fed by an ObjectFrameDBNet AsyncLoader. RecordingDBLocker keeps the
 * loader locked for as long as a using block holds the database. DBLoaderManager splits the live
 * database into saved clips whose start time it tracks in mClipStart. It also pauses and resumes
 * loading, and stops loading while handing the final database to a callback before disposing the
 * loader. It registers itself as the loader's disconnection listener and forwards disconnections
 * to DisconnectCallback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    /// <summary>
    /// Ties the lifetime of a lock to a using block. The loader is locked in the constructor and
    /// unlocked in Dispose.
    /// </summary>
    class RecordingDBLocker : IRecordingDBLocker, IDisposable
    {
        public RecordingDBLocker(ObjectFrameDBNet.AsyncLoader inLoader) {
            mLoader = inLoader;
            mLoader.Lock();
            mRecordingDB = mLoader.DB;
        }
        /// <summary>
        /// A database passed in directly is not locked, so Dispose does nothing for it.
        /// </summary>
        public RecordingDBLocker(ObjectFrameDBNet.IObjectFrameDBNet inDB) {
            mLoader = null;
            mRecordingDB = inDB;
        }
        public void Dispose() { if(mLoader != null) mLoader.Unlock(); }
        public ObjectFrameDBNet.IObjectFrameDBNet DB { get { return mRecordingDB; } }

        ObjectFrameDBNet.IObjectFrameDBNet mRecordingDB;
        ObjectFrameDBNet.AsyncLoader mLoader;

    }

    class DBLoaderManager : IDBLoaderManager, IDisposable, ObjectFrameDBNet.DisconnectionListener
    {
        public DBLoaderManager(ObjectFrameDBNet.AsyncLoader inLoader, ILoaderManagerEvents inEvents, IEventLauncher inLauncher, SingleArgDelegate<ObjectFrameDBNet.IObjectFrameDBNet> inLoadingFinished, IBatchingEventSystem inSystem, IAppLog inLog)
        {
            mClipStart = System.DateTime.Now;
            mLoader = inLoader;
            mLoader.Listener = this;
            mEvents = inEvents;
            mLauncher = inLauncher;
            mLoadingFinished = inLoadingFinished;
            mSystem = inSystem;
            mLog = inLog;
            mLastUpdateTime = System.DateTime.Now;
            mLoading = true;
        }

        /// <summary>
        /// Saves the database to inFilename and describes it as a clip. The end time is the start
        /// plus the database timespan when GetDBTimespan reports one (Key true), otherwise now.
        /// Example: start 10:00 with a 5-minute span gives an end of 10:05. The current event is
        /// moved to the last event while the clip is measured and then reset to 0.
        /// </summary>
        public static KeyValuePair<DBClip, ObjectFrameDBNet.IObjectFrameDBNet> CreateClip(System.DateTime inStartTime, string inResourceId, string inFilename, string inName, SingleArgDelegateWithReturn<IEnumerable<PVD2ProjectAnnotation>, DBClip> inFilter, ObjectFrameDBNet.IObjectFrameDBNet oldDB) {
            oldDB.SaveDBToFile(inFilename);
            oldDB.CurrentEvent = oldDB.EventCount;
            var theTimespan = oldDB.GetDBTimespan();
            DateTime endTime = DateTime.Now;
            if(theTimespan.Key) {endTime = inStartTime + theTimespan.Value;}
            DBClip theSplitPart = new DBClip(inStartTime, endTime,
                oldDB.FrameCount, oldDB.EventCount, inName, 0,
                inResourceId, oldDB.FileSize, inFilter);;
            oldDB.CurrentEvent = 0;
            inStartTime = DateTime.Now;
            return new KeyValuePair<DBClip,ObjectFrameDBNet.IObjectFrameDBNet>(theSplitPart, oldDB);
        }

        public KeyValuePair<DBClip, ObjectFrameDBNet.IObjectFrameDBNet> Split(string inResourceId, string inFilename, string inName, SingleArgDelegateWithReturn<IEnumerable<PVD2ProjectAnnotation>, DBClip> inFilter)
        {
            // The clip covers the time from the previous split (or from construction) until now,
            // and mClipStart restarts for the next clip.
            var oldDB = mLoader.SplitDB();
            DateTime startTime = mClipStart;
            mClipStart = System.DateTime.Now;
            return CreateClip(startTime, inResourceId, inFilename, inName, inFilter, oldDB);
        }

        /// <summary>
        /// Starts a new clip and discards the recorded data, holding the loader lock while it does
        /// so.
        /// </summary>
        public void Split()
        {
            using (new RecordingDBLocker(mLoader))
            {
                mClipStart = System.DateTime.Now;
                var oldDB = mLoader.SplitDB();
                oldDB.Dispose();
            }
        }

        /// <summary>
        /// Does nothing once the loader is disposed. If StopLoading returns null the method returns
        /// early, leaving the loader alive and mLoading true. Events raised inside stay batched
        /// until the ScopedEventBatcher scope ends.
        /// </summary>
        public void CancelLoading()
        {
            if (mLoader == null) return;
            using (new ScopedEventBatcher(mSystem))
            {
                ObjectFrameDBNet.IObjectFrameDBNet finalDB = mLoader.StopLoading();
                if (finalDB == null) return;
                mLoading = false;
                try
                {
                    // An exception from the callback is logged, so the loader is still disposed
                    // and LoadingFinished still fires.
                    if (mLoadingFinished != null) mLoadingFinished(finalDB);
                }
                catch (System.Exception inException)
                {
                    mLog.Log(inException, AppLogMessageLevel.Error);
                }
                Dispose();
                mEvents.LoadingFinished.Fire(mLauncher);
            }
        }

        public void Dispose()
        {
            mLoading = false;
            if (mLoader != null)
            {
                mLoader.Dispose();
                mLoader = null;
            }
        }

        /// <summary>
        /// Assumes a live loader; a paused loader resumes Running, any other state (Running, or
        /// Playing after playback) pauses.
        /// </summary>
        public void ToggleLoadingPause()
        {
            mLoader.State = IsLoadingPaused ?
                ObjectFrameDBNet.LoadState.Running : ObjectFrameDBNet.LoadState.Paused;
            mEvents.LoadingPauseChanged.Fire(mLauncher);
        }

        public bool IsLoadingPaused { get { return mLoader.State == ObjectFrameDBNet.LoadState.Paused; } }
        /// <summary>
        /// The returned locker holds the loader lock until it is disposed.
        /// </summary>
        public IRecordingDBLocker GetRecordingDB() { return new RecordingDBLocker(mLoader); }

        public ObjectFrameDBNet.AsyncLoader mLoader;
        public System.DateTime mClipStart;
        public ILoaderManagerEvents mEvents;
        public IEventLauncher mLauncher;
        public IBatchingEventSystem mSystem;
        public SingleArgDelegate<ObjectFrameDBNet.IObjectFrameDBNet> mLoadingFinished;
        public IAppLog mLog;
        public System.DateTime mLastUpdateTime;
        public volatile bool mLoading;

        public EmptyCallback DisconnectCallback { get { return mDisconnectCallback; } set{mDisconnectCallback = value;} }
        private EmptyCallback mDisconnectCallback;

        public void OnLoaderDisconnected() {
            if(mDisconnectCallback != null) mDisconnectCallback();
        }

        public static IObjectFrameDB TempDB = new SimpleDom.NullObjectFrameDB();
    }
}
