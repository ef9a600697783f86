/*
 * Holds one saved annotation of a project view: a clip resource id, a camera array, the active
 * user camera name, hidden, selected and watched object references, one inspected object, a frame
 * number, a name and a description. Name and Description are the only editable properties. Each
 * fires the project's AnnotationsChanged event through the stored launcher when its value actually
 * changes. The clip is not stored; it is looked up through a delegate on each read. Serialize
 * moves every field through a serializer by key.
 */
using System;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;

namespace PVD2Model.Implementation
{
    public class PVD2ProjectAnnotation : IPVD2ProjectAnnotation
    {
        public String mClipResourceId;
        public float[] mCamera = null;
        public String mActiveUserCamera;
        public IObjectReference[] mHiddenObjects;
        public IObjectReference[] mSelectedObjects;
        public IObjectReference[] mWatchedObjects;
        public IObjectReference mInspectedObject;
        public IPVD2ProjectEvents mEvents;
        public IEventLauncher mLauncher;
        public long mFrame;

        /// <summary>
        /// Resolves the clip for this annotation. It is invoked on every read of Clip, so the
        /// result is never cached here.
        /// </summary>
        internal SingleArgDelegateWithReturn<DBClip, PVD2ProjectAnnotation> mClipAccessor;


        internal PVD2ProjectAnnotation(String inClipResourceId
                                , float[] inCam
                                , String inUserCam
                                , IObjectReference[] inHid
                                , IObjectReference[] inSel
                                , IObjectReference[] inWatch
                                , IObjectReference inInspect
                                , long inFrame
                                , string inName
                                , string inDescription
                                , IPVD2ProjectEvents inEvents
                                , IEventLauncher inLauncher
                                , SingleArgDelegateWithReturn<DBClip, PVD2ProjectAnnotation> inAccess)
        {
            mClipResourceId = inClipResourceId;
            mCamera = inCam;
            mActiveUserCamera = inUserCam;
            mHiddenObjects = inHid;
            mSelectedObjects = inSel;
            mWatchedObjects = inWatch;
            mInspectedObject = inInspect;
            mFrame = inFrame;
            mEvents = inEvents;
            mLauncher = inLauncher;
            mName = inName;
            mDescription = inDescription;
            mClipAccessor = inAccess;
        }

        /// <summary>
        /// Creates an empty annotation with an empty clip id, user camera, name and description,
        /// null camera and object arrays, no inspected object and frame 0.
        /// </summary>
        internal PVD2ProjectAnnotation(IPVD2ProjectEvents inEvents, IEventLauncher inLauncher, SingleArgDelegateWithReturn<DBClip, PVD2ProjectAnnotation> inAccess)
            : this( "", null, "", null, null, null, null, 0, "", "", inEvents, inLauncher, inAccess )
        {
        }

        string mName;
        string mDescription;
        public string Name 
        { 
            get { return mName; } 
            set
            {
                // Object.Equals handles null on either side, so assigning the same value
                // (including null twice) fires nothing, and listeners hear only real changes.
                // mEvents must be set before a differing assignment, since Fire is called on it.
                if( !Object.Equals( mName, value ) )
                {
                    mName = value;
                    mEvents.AnnotationsChanged.Fire( mLauncher );
                }
            }
        }
        public string Description 
        { 
            get { return mDescription; }
            set
            {
                if( !Object.Equals( mDescription, value ) )
                {
                    mDescription = value;
                    mEvents.AnnotationsChanged.Fire( mLauncher );
                }
            }
        }
        public long Frame 
        { 
            get { return mFrame; } 
        }
        public IDBClip Clip { get { return mClipAccessor( this ); } }

        public void Serialize( IPVD2ModelSerializer inSerializer)
        {
            // Each field goes by ref under a fixed key, so the serializer can read or assign it in
            // place. Renaming a key stops it matching data written under the old key.
            inSerializer.Serialize("ClipResourceId", ref mClipResourceId);
            inSerializer.Serialize("Camera", ref mCamera);
            inSerializer.Serialize("ActiveUserCamera", ref mActiveUserCamera);
            inSerializer.Serialize("HiddenObjects", ref mHiddenObjects);
            inSerializer.Serialize("SelectedObjects", ref mSelectedObjects);
            inSerializer.Serialize("WatchedObjects", ref mWatchedObjects);
            inSerializer.Serialize("InspectedObject", ref mInspectedObject);
            inSerializer.Serialize( "Frame", ref mFrame );
            inSerializer.Serialize( "Name", ref mName );
            inSerializer.Serialize( "Description", ref mDescription );
        }
    }
}
