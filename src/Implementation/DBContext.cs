/*
 * Holds the view state kept alongside one database clip: selected and inspected objects, inspected
 * property, camera data, active user camera and ongoing queries. Most setters store the value and
 * then fire the matching change event on mLauncher, so listeners read the new value. SetDB
 * attaches the database and Freeze drops it. SetClip is refused while a database is attached, so a
 * clip can only be swapped on a frozen or new context. Clone carries view state onto another clip,
 * but not the database or the ongoing queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PVD2Model.Util;

namespace PVD2Model.Implementation
{
    class DBContext : IDBContext
    {
        IObjectFrameDB mDB;
        DBClip mClip;
        IDBContextEvents mEvents;
        IEventLauncher mLauncher;
        IBatchingEventSystem mSystem;

        IEnumerable<IQueryObject> mOngoingQueries;
        IEnumerable<SimpleDom.IObjectReference> mSelectedObjects;
        float[] mCamera;
        string mActiveUserCamera;
        string mInspectedProperty;
        SimpleDom.IObjectReference mInspectedObject;

        DoubleArgDelegate<EPlayState, EPlayState> mPlayStateListener;
        public IObjectFrameDB DB
        {
            get 
            {
                return mDB;
            }
        }
        public SimpleDom.IDBClip Clip { get { return mClip; } }
        
        public System.Collections.Generic.IEnumerable<IQueryObject> OngoingQueries
        {
            get
            {
                return mOngoingQueries;
            }
            set
            {
                // Finished queries are dropped and the rest are copied into an array, so the
                // stored list is a snapshot. A null value throws from Where before any event
                // fires.
                mOngoingQueries = value.Where(item => !item.IsFinal).ToArray();
                mEvents.OngoingQueriesChanged.Fire(mLauncher);
            }
        }
        public System.Collections.Generic.IEnumerable<SimpleDom.IObjectReference> SelectedObjects
        {
            get
            {
                return mSelectedObjects;
            }
            set
            {
                using (new ScopedEventBatcher(mSystem))
                {
                    mSelectedObjects = value.ToSafeEnumerable().ToArray();
                    mEvents.SelectedObjectsChanged.Fire(mLauncher);
                    // FirstOrDefault makes the first selected object the inspected one, or null
                    // when the selection is empty. Its change event is raised inside the same
                    // batcher scope as the selection event.
                    InspectedObject = mSelectedObjects.FirstOrDefault();
                }
            }
        }
        public float[] Camera
        {
            get
            {
                return mCamera;
            }
            set
            {
                // Camera changes fire no event, unlike the other setters.
                mCamera = value;
            }
        }
        public string ActiveUserCamera
        {
            get
            {
                return mActiveUserCamera;
            }
            set
            {
                // While the current camera name is not meaningful, StoreCameraTransform fires
                // through the system's immediate launcher rather than mLauncher, and before the
                // new value is stored.
                if (mActiveUserCamera.IsMeaningful() == false)
                {
                    mEvents.StoreCameraTransform.Fire(mSystem.ImmediateEventLauncher);
                }
                mActiveUserCamera = value;
                mEvents.ActiveUserCameraChanged.Fire(mLauncher);
            }
        }
        public string InspectedProperty
        {
            get
            {
                return mInspectedProperty;
            }
            set
            {
                mInspectedProperty = value;
                mEvents.InspectedPropertyChanged.Fire(mLauncher);
            }
        }
        public SimpleDom.IObjectReference InspectedObject
        {
            get
            {
                return mInspectedObject;
            }
            set
            {
                mInspectedObject = value;
                mEvents.InspectedObjectChanged.Fire(mLauncher);
            }
        }

        public DBContext(IDBContextEvents inEvents, IEventLauncher inLauncher, IBatchingEventSystem inSystem, DBClip inClip, DoubleArgDelegate<EPlayState, EPlayState> inListener)
        {

            mOngoingQueries = new IQueryObject[0];
            mSelectedObjects = new SimpleDom.IObjectReference[0];
            mCamera = new float[0];
            mActiveUserCamera = "";
            mInspectedProperty = "";
            mClip = inClip;
            mEvents = inEvents;
            mLauncher = inLauncher;
            mSystem = inSystem;
            mPlayStateListener = inListener;
        }

        public DBContext Clone(DBClip inNew)
        {
            // The object initializer runs after the constructor, so it overwrites the empty
            // defaults without firing events. The selection and camera arrays are shared with this
            // context, while the clone starts with no ongoing queries and no database.
            return new DBContext(mEvents, mLauncher, mSystem, inNew, mPlayStateListener) { mSelectedObjects = mSelectedObjects, mCamera = mCamera, mActiveUserCamera = mActiveUserCamera, mInspectedProperty = mInspectedProperty, mInspectedObject = mInspectedObject };
        }

        public void Freeze()
        {
            // A null database is what lets SetClip succeed again.
            mDB = null;
        }

        public void SetDB(IObjectFrameDB inDB)
        {
            mDB = inDB;
        }

        public void SetClip(DBClip inClip)
        {
            if (mDB != null)
                throw new Exception("Attempting to set a clip on a context with a valid DB");
            mClip = inClip;
        }

        public void UpdateOngoingQueries()
        {
            // Assigning the list back through the setter prunes queries that have since become
            // final and fires OngoingQueriesChanged.
            OngoingQueries = mOngoingQueries;
        }
        public void FireAllPropertyEvents()
        {
            FireAllPropertyEvents(mEvents, mLauncher);
        }
        /// <summary>
        /// Fires every context change event in turn, including CurrentEventChanged, which no setter
        /// here raises. The static form serves callers that have events and a launcher but no
        /// context.
        /// </summary>
        public static void FireAllPropertyEvents(IDBContextEvents inEvents, IEventLauncher inLauncher)
        {
            inEvents.CurrentEventChanged.Fire(inLauncher);
            inEvents.SelectedObjectsChanged.Fire(inLauncher);
            inEvents.InspectedPropertyChanged.Fire(inLauncher);
            inEvents.InspectedObjectChanged.Fire(inLauncher);
            inEvents.ActiveUserCameraChanged.Fire(inLauncher);
            inEvents.OngoingQueriesChanged.Fire(inLauncher);
        }
    }
}
