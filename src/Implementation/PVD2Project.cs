/*
 * Holds one recording project: an ordered list of saved clip contexts, each pairing a DBClip with
 * a database engine that is opened on demand, plus an optional recording context fed by a
 * DBLoaderManager. Shared project state lives beside them: annotations, watched and hidden object
 * lists, hidden profile events and a dirty flag. Switching clips goes through ActivateContext,
 * which freezes the old context (cancelling queries, disposing its database, remembering its
 * frame) and thaws the new one by reopening its pxd2 stream from the multiple-stream file. Play
 * state changes route through OnBeforePlaystateChanged, which starts a recording clip on entering
 * Recording and cuts the recording into a saved clip on leaving it. Save writes a manifest.xml
 * stream of clips, annotations and hidden profile events, and the filename constructor reads it
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using PVD2Model.Util;
using ExtensionMethods = PVD2Model.Util.ExtensionMethods;

namespace PVD2Model.Implementation
{
    /// <summary>
    /// These project contexts correspond exactly with the PVD2 model contexts.
    /// These contain the actual database as well.
    /// </summary>


    public class PVD2Project : PVD2Model.IPVD2Project, IDisposable
    {
        /// <summary>
        /// Container holding every clip's pxd2 stream and the manifest; each constructor except the
        /// base one creates it, and Dispose releases it.
        /// </summary>
        IMultipleStreamFileNet mFile = null;
        /// <summary>
        /// Set only by the AsyncLoader constructor; stays null for projects built from files or
        /// databases, and DisposeLoader clears it once loading finishes.
        /// </summary>
        DBLoaderManager mLoader = null;
        /// <summary>
        /// The active context; Context, Freeze, Thaw and the clip edits all act on it, and it is
        /// briefly null inside OnLoadingFinished, DoBeginClip and SplitContextClipAtCurrentFrame.
        /// </summary>
        DBContext mContext = null;
        /// <summary>
        /// Kept outside mContexts, so Clips never lists it; comparing mContext with it is how the
        /// class tells it is in recording mode.
        /// </summary>
        DBContext mRecordingContext = null;
        EPlayState mPlayState;
        IPVD2ProjectEvents mEvents;
        IEventLauncher mLauncher;
        IBatchingEventSystem mSystem;
        /// <summary>
        /// Page budget handed to every CreateObjectFrameDB call when a clip's database is opened.
        /// </summary>
        int mDBPagesInMemory;
        IAppLog mLogger;
        IProjectAppInterface mProjectAppInterface;
        IPVD2CustomPropertyProvider mPropertyProvider;
        /// <summary>
        /// Saved clip contexts in display order; Save writes clips in this order and the filename
        /// constructor restores it.
        /// </summary>
        List<DBContext> mContexts = new List<DBContext>();

        IPVD2ProjectAnnotation mSelectedAnnotation = null;
        IDBClip mSelectedClip = null;
        /// <summary>
        /// Starts true so a new project counts as unsaved; the filename constructor and Save clear
        /// it.
        /// </summary>
        bool mDirty = true;
        String mLastSaveFilename = null;
        String mTitle = "";
        String mMenuTitle = "";
        string mFileDirectory = "";
        string mTempDir = "";
        /// <summary>
        /// Numbers recorded clips ("Clip 03" when it is 3); it is written to and read from the
        /// manifest so numbering continues across sessions.
        /// </summary>
        ulong mClipIdCounter = 1;

        /// <summary>
        /// The setters below replace these arrays wholesale rather than editing them, so each
        /// change fires one event.
        /// </summary>
        IObjectReference[] mWatchedObjects = new IObjectReference[0];
        IObjectReference[] mHiddenObjects = new IObjectReference[0];
        String[] mWatchedProperties = new String[0];

        List<PVD2ProjectAnnotation> mAnnotations = new List<PVD2ProjectAnnotation>();
        /// <summary>
        /// Last forward or backward playing state, updated by the PlayState setter when leaving
        /// Playing or PlayingBackwards.
        /// </summary>
        EPlayState mPreviousPlayState = EPlayState.Playing;

        /// <summary>
        /// Null until first set; the getter passes it through ToSafeEnumerable for callers.
        /// </summary>
        IEnumerable<uint> mCollapsedProfileThreads = null;
        IEnumerable<ProfileDatasetEventId> mHiddenProfileEvents = null;
        DateTime mCreationDate = DateTime.Now;

        /// <summary>
        /// Play state of the recording context saved while another clip is shown, so reactivating
        /// the recording restores it instead of Stopped.
        /// </summary>
        EPlayState mRecordingContextPlaystate = EPlayState.Recording;



        public IDBLoaderManager Loader { get { return mLoader; } }
        public IDBContext Context { get { return mContext; } }
        /// <summary>
        /// With the recording context active the loader hands out its own locker; otherwise the
        /// active engine's raw database is wrapped, and as a last resort a locker around null is
        /// returned so callers always get an object to dispose.
        /// </summary>
        public IRecordingDBLocker GetActiveDB()
        {
            if( mLoader != null && object.Equals( mContext, mRecordingContext ) )
                return mLoader.GetRecordingDB();
            if( mContext != null && mContext.DB != null )
                return new RecordingDBLocker( mContext.DB.DB );
            return new RecordingDBLocker( (IObjectFrameDBNet)null );
        }
        /// <summary>
        /// Saved clips only; the recording clip is exposed separately through RecordingClip.
        /// </summary>
        public IEnumerable<IDBClip> Clips { get { return mContexts.Select( item => item.Clip ); } }
        public IDBClip RecordingClip { get { return (mRecordingContext != null ? mRecordingContext.Clip : null ); } }
        public bool Dirty { get { return mDirty; } }
        /// <summary>
        /// SetAndFire writes through the ref to the backing field and fires TitleChanged on the
        /// project launcher.
        /// </summary>
        public String Title { get { return mTitle; } set { mEvents.TitleChanged.SetAndFire( ref mTitle, value, mLauncher ); } }
        public String MenuTitle { get { return mMenuTitle; } set { mEvents.MenuTitleChanged.SetAndFire( ref mMenuTitle, value, mLauncher ); } }
        public IEnumerable<IObjectReference> WatchedObjects
        {
            get { return mWatchedObjects; }
            set
            {
                // Passing through ToSafeEnumerable lets ShowAllObjects assign null to clear the
                // list.
                mWatchedObjects = value.ToSafeEnumerable().ToArray();
                mEvents.WatchedObjectsChanged.Fire( mLauncher );
            }
        }
        public IEnumerable<IObjectReference> HiddenObjects
        {
            get { return mHiddenObjects; }
            set
            {
                mHiddenObjects = value.ToSafeEnumerable().ToArray();
                mEvents.HiddenObjectsChanged.Fire( mLauncher );
            }
        }
        public IEnumerable<String> WatchedProperties
        {
            get { return mWatchedProperties; }
            set
            {
                mWatchedProperties = value.ToSafeEnumerable().ToArray();
                mEvents.WatchedPropertiesChanged.Fire( mLauncher );
            }
        }

        /// <summary>
        /// Both recording states count, so StoppedRecording is still a recording state for
        /// validation.
        /// </summary>
        private static Boolean IsRecordingPlayState( EPlayState inState ) { return inState == EPlayState.StoppedRecording || inState == EPlayState.Recording; }
        /// <summary>
        /// Recording states are allowed exactly when the recording context is active: with a saved
        /// clip shown, asking for Recording throws, and with the recording shown, asking for
        /// Playing throws.
        /// </summary>
        private void ValidatePlaystateChange( EPlayState inPlayState, EPlayState inNextState )
        {
            bool isRecording = object.Equals( mContext, mRecordingContext );
            bool wouldBeRecording = IsRecordingPlayState( inNextState );
            if( isRecording != wouldBeRecording )
                throw new Exception( "Invalid playstate change.  Recording playstates may only be used when the recording clip is active" );
        }

        public EPlayState PlayState
        {
            get
            {
                return mPlayState;
            }
            set
            {
                // Assigning the current value is a no-op and fires nothing.
                if( mPlayState != value )
                {
                    ValidatePlaystateChange( mPlayState, value );
                    EPlayState oldState = mPlayState;
                    // Runs before the field changes; BeginClip and EndClip inside it can call
                    // ActivateContext, which assigns mPlayState itself, so the assignment on the
                    // next line is what makes the requested value win.
                    OnBeforePlaystateChanged( oldState, value );
                    mPlayState = value;
                    // For example Playing to Stopped records Playing here, while Stopped to
                    // Playing leaves the previous value untouched.
                    if( oldState == EPlayState.Playing || oldState == EPlayState.PlayingBackwards )
                        mPreviousPlayState = oldState;
                    mEvents.PlaystateChanged.Fire( mLauncher );
                }
            }
        }

        public EPlayState PreviousPlayState { get { return mPreviousPlayState; } }
        /// <summary>
        /// Returns the per-project directory (mFileDirectory), not the shared temp root held in
        /// mTempDir.
        /// </summary>
        public String FullTempDir { get { return mFileDirectory; } }
        public bool IsRecording { get { return mPlayState == EPlayState.Recording || mPlayState == EPlayState.StoppedRecording; } }
        public DateTime CreationDate { get { return mCreationDate; } }
        /// <summary>
        /// OfType works here as a cast of the concrete annotation list to the interface type.
        /// </summary>
        public IEnumerable<IPVD2ProjectAnnotation> Annotations { get { return mAnnotations.OfType<IPVD2ProjectAnnotation>(); } }
        public IPVD2ProjectAnnotation SelectedAnnotation { get { return mSelectedAnnotation; } set { mEvents.SelectedAnnotationChanged.SetAndFire( ref mSelectedAnnotation, value, mLauncher ); } }
        public IDBClip SelectedClip { get { return mSelectedClip; } set { mEvents.SelectedClipChanged.SetAndFire( ref mSelectedClip, value, mLauncher ); } }
        public String LastSaveFilename { get { return mLastSaveFilename; } set { mEvents.LastSaveFilenameChanged.SetAndFire( ref mLastSaveFilename, value, mLauncher ); } }
        public IEnumerable<uint> CollapsedProfileThreads
        {
            get { return mCollapsedProfileThreads.ToSafeEnumerable(); }
            set
            {
                // XOR of old and new sequences is non-empty only when they differ, so an unchanged
                // set fires no event; unlike HiddenProfileEvents this setter does not mark the
                // project dirty.
                if( mCollapsedProfileThreads.XOR( value ).Any() )
                {
                    mCollapsedProfileThreads = value.ToList();
                    mEvents.CollapsedProfileThreadsChanged.Fire( mLauncher );
                }
            }
        }

        public IEnumerable<ProfileDatasetEventId> HiddenProfileEvents
        {
            get { return mHiddenProfileEvents.ToSafeEnumerable(); }
            set
            {
                // Null is turned into an empty sequence first, so assigning null clears the list
                // instead of storing null.
                IEnumerable<ProfileDatasetEventId> safeValue = value.ToSafeEnumerable();
                if( mHiddenProfileEvents.XOR( safeValue ).Any() )
                {
                    mHiddenProfileEvents = safeValue.ToList();
                    mEvents.HiddenProfileEventsChanged.Fire( mLauncher );
                    // Hidden profile events are written to the manifest by Save, so a change here
                    // needs saving.
                    SetDirty();
                }
            }
        }
        /// <summary>
        /// Keeps regenerating the timestamped name until no directory of that name exists, so two
        /// projects created within the same timestamp never share a directory.
        /// </summary>
        public static string CreateProjectDirectory( string inTempDir, DateTime inTime, IAppLog inLog )
        {
            string dirname = Path.Combine( inTempDir, DateTime.Now.FormatForFileSystem() );
            while( Directory.Exists( dirname ) )
                dirname = Path.Combine( inTempDir, DateTime.Now.FormatForFileSystem() );

            inLog.Log( "Creating project dir: " + dirname.ToLoggerFile() );
            Directory.CreateDirectory( dirname );
            return dirname;
        }

        /// <summary>
        /// Base constructor every other constructor chains to; an unset project directory gets a
        /// fresh timestamped one under the temp root.
        /// </summary>
        public PVD2Project( PVD2ProjectArgs inArgs )
        {
            mLogger = inArgs.mLogger;
            mTempDir = inArgs.mTempDir;
            mCreationDate = inArgs.mCreationDate;
            if( !inArgs.mProjectDir.IsMeaningful() )
                mFileDirectory = CreateProjectDirectory( inArgs.mTempDir, inArgs.mCreationDate, inArgs.mLogger );
            else
                mFileDirectory = inArgs.mProjectDir;
            mEvents = inArgs.mEvents;
            mLauncher = inArgs.mLauncher;
            mSystem = inArgs.mSystem;

            mDBPagesInMemory = inArgs.mDBPagesInMemory;
            mLogger = inArgs.mLogger;
            mProjectAppInterface = inArgs.mProjectAppInterface;

            // Starts with a placeholder context whose clip is null and whose database is a
            // NullObjectFrameDB, so Context is non-null before any clip exists.
            mContext = CreateContext( null, null );
            mMenuTitle = inArgs.mMenuTitle;
            mTitle = inArgs.mTitle;
            mPropertyProvider = inArgs.mPropertyProvider;
        }

        /// <summary>
        /// Live-recording constructor: the recording clip spans Int64.MaxValue frames and events
        /// and has an empty resource id, so Thaw gives it DBLoaderManager.TempDB instead of opening
        /// a stream.
        /// </summary>
        public PVD2Project( PVD2ProjectArgs inArgs, AsyncLoader inLoader )
            : this( inArgs )
        {
            mFile = MultipleStreamFileNetImpl.Create( mFileDirectory );
            mLoader = new DBLoaderManager( inLoader, mEvents, mLauncher, OnLoadingFinished, mSystem, mLogger );
            mRecordingContext = CreateContext( new DBClip( DateTime.Now, DateTime.Now, Int64.MaxValue, Int64.MaxValue, "*Recording Monitor*", 0, "", 0, FilterClipAnnotations ) );
            DoBeginClip();
            // Written directly rather than through PlayState so OnBeforePlaystateChanged does not
            // start a second clip via BeginClip.
            mPlayState = EPlayState.Recording;
            mContext = mRecordingContext;
        }

        /// <summary>
        /// The database stays attached to the new context, so the first clip is open without a
        /// Thaw; when the database reports a timespan the clip stop becomes start plus that span.
        /// </summary>
        void DoAddConstructionClip( DBClip inClip, IObjectFrameDBNet theDB )
        {
            mContexts.Add( CreateContext( inClip, theDB ) );
            var tspan = theDB.GetDBTimespan();
            if( tspan.Key )
                inClip.mStop = inClip.mStart.Add( tspan.Value );
            mContext = mContexts.First();
        }

        /// <summary>
        /// Copies the pxd2 file into a new timestamped stream of the container and opens the
        /// database on the copy, leaving the source file untouched.
        /// </summary>
        public PVD2Project( PVD2ProjectArgs inArgs, String inPxd2Filename, Boolean inOpenOFDBFileImmediately )
            : this( inArgs )
        {
            mFile = MultipleStreamFileNetImpl.Create( mFileDirectory );
            
            var fileDetails = mFile.CreateStream( DateTime.Now.FormatForFileSystem(), "pxd2" );
            /* Copy the file into here. */
            File.Copy( inPxd2Filename, fileDetails.Value, true );
            var finfo = new FileInfo( inPxd2Filename );
            var fileSize = finfo.Length;
            // Resets attributes on the copy (for example a read-only flag carried over by
            // File.Copy) so the stream can later be rewritten or deleted.
            File.SetAttributes( fileDetails.Value, FileAttributes.Normal );

            IObjectFrameDBNet theDB = null;
            theDB = ObjectFrameDBNetImpl.CreateObjectFrameDB( mFileDirectory, mDBPagesInMemory, fileDetails.Value );

            // Size is taken from the source file; start and stop both begin at the creation date
            // until DoAddConstructionClip applies the database timespan.
            DBClip newClip = new DBClip( mCreationDate, mCreationDate, theDB.FrameCount, theDB.EventCount, "Clip 01", 0, fileDetails.Key, fileSize, FilterClipAnnotations );
            DoAddConstructionClip( newClip, theDB );
        }

        /// <summary>
        /// Builds a project around an in-memory database by saving it into a new stream first, so
        /// the clip has a resource id to reopen from later.
        /// </summary>
        public PVD2Project( PVD2ProjectArgs inArgs, IObjectFrameDBNet theDB )
            : this( inArgs )
        {
            mFile = MultipleStreamFileNetImpl.Create( mFileDirectory );
            var current = inArgs.mCreationDate;
            mCreationDate = inArgs.mCreationDate;

            var tspan = theDB.GetDBTimespan();
            if( tspan.Key )
                current.Subtract( tspan.Value );

            var filenameDetails = mFile.CreateStream( DateTime.Now.FormatForFileSystem(), "pxd2" );
            theDB.SaveDBToFile( filenameDetails.Value );

            DBClip newClip = new DBClip( mCreationDate, mCreationDate, theDB.FrameCount, theDB.EventCount, "Clip 01", 0, filenameDetails.Key, theDB.FileSize, FilterClipAnnotations );
            DoAddConstructionClip( newClip, theDB );
        }

        /// <summary>
        /// Opens a saved project: the container is unpacked into the project directory and
        /// manifest.xml, if present, supplies clips, annotations and hidden profile events.
        /// </summary>
        public PVD2Project( PVD2ProjectArgs inArgs, String inFilename )
            : this( inArgs )
        {
            mFile = MultipleStreamFileNetImpl.Create( inFilename, mFileDirectory );
            string val = mFile.GetStreamFilename( "manifest.xml" );
            if( val != null && val.Length > 0 )
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading the manifest.
                doc.XmlResolver = null;
                doc.Load( val );
                XmlElement root = doc.DocumentElement;
                PVD2ModelXmlReaderSerializer serializer = new PVD2ModelXmlReaderSerializer( root );
                // Manifests without a Version element read as version 1; the read's exception is
                // swallowed, and only higher versions switch the serializer's version.
                Int32 Version = 1;
                try
                {
                    serializer.Serialize( "Version", ref Version );
                }
                catch( Exception )
                {
                }

                if( Version > 1 )
                {
                    serializer.SetVersion( Version );
                }

                serializer.Serialize( "ClipIdCounter", ref mClipIdCounter );
                serializer.Serialize( "CreationDate", ref mCreationDate );
                using( var tempScope = new PVD2ModelXmlReaderSerializer.ScopedXmlReaderCurrentElement( serializer ) )
                {
                    // The child list is materialised with ToList before the loop starts repointing
                    // serializer.mCurrentElement at each child.
                    foreach( var element in serializer.FindChildrenByName( "Clip" ).ToList() )
                    {
                        serializer.mCurrentElement = element;
                        var clip = new DBClip( FilterClipAnnotations );
                        clip.Serialize( serializer );
                        // Clip contexts are created without a database; Thaw opens one from the
                        // clip's stream when the clip is activated.
                        mContexts.Add( CreateContext( clip ) );
                    }
                }
                using( var tempScope = new PVD2ModelXmlReaderSerializer.ScopedXmlReaderCurrentElement( serializer ) )
                {
                    foreach( var element in serializer.FindChildrenByName( "Annotation" ).ToList() )
                    {
                        serializer.mCurrentElement = element;
                        var annotation = new PVD2ProjectAnnotation( mEvents, mLauncher, GetClipForAnnotation );
                        annotation.Serialize( serializer );
                        mAnnotations.Add( annotation );
                    }
                }

                using( var tempScope = new PVD2ModelXmlReaderSerializer.ScopedXmlReaderCurrentElement( serializer ) )
                {
                    var hiddenProfileEvents = new List<ProfileDatasetEventId>();
                    foreach( var element in serializer.FindChildrenByName( "HiddenProfileEvent" ).ToList() )
                    {
                        serializer.mCurrentElement = element;
                        ProfileDatasetEventId evt = new ProfileDatasetEventId();
                        evt.Serialize( serializer );
                        hiddenProfileEvents.Add( evt );
                    }
                    // Replaced even when no elements were found, so a loaded project holds an
                    // empty list rather than null.
                    mHiddenProfileEvents = hiddenProfileEvents;
                }
            }

            mLastSaveFilename = inFilename;

            // A freshly loaded project matches its file, so it starts clean.
            mDirty = false;
            // The placeholder context is active here, so this freezes it and thaws the first
            // clip's stream.
            if( mContexts.Count > 0 )
                ActivateClip( mContexts[0].Clip );
        }

        PVD2ProjectAnnotation CreateAnnotation( String inClipResourceId, float[] inCam, String inUserCam, IObjectReference[] inHid,
            IObjectReference[] inSel, IObjectReference[] inWatch, IObjectReference inInspect, long inFrame, String inName, String inDescription )
        {
            // Passing GetClipForAnnotation lets the annotation look up its clip by resource id
            // whenever it needs one.
            return new PVD2ProjectAnnotation( inClipResourceId, inCam, inUserCam, inHid, inSel, inWatch, inInspect, inFrame, inName, inDescription, mEvents, mLauncher, GetClipForAnnotation );
        }

        void AddAnnotation( PVD2ProjectAnnotation inAnnotation )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Blocked in either recording play state, since annotations are tied to a saved
                // clip's resource id.
                if( IsRecording ) //don't annotate the recording clip
                    throw new Exception( "Cannot annotate the recording clip" );
                mAnnotations.Add( inAnnotation );
                SetDirty();
                mEvents.AnnotationsChanged.Fire( mLauncher );
            }
        }

        public void CreateAnnotation( string inName, string inDescription )
        {
            // Fired on the immediate launcher, not the batched one, so listeners store the current
            // view into the context before its Camera is read below.
            mEvents.StoreCameraTransform.Fire( mSystem.ImmediateEventLauncher );
            AddAnnotation( CreateAnnotation( ( (DBClip)mContext.Clip ).mResourceId, mContext.Camera, mContext.ActiveUserCamera,
                HiddenObjects.ToArray(), mContext.SelectedObjects.ToArray(), mWatchedObjects.ToArray(), mContext.InspectedObject, (long)mContext.DB.CurrentFrame,
                inName, inDescription ) );
        }

        public void RemoveAnnotation( IPVD2ProjectAnnotation inAnnotation )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Removing an annotation that is not in the list still marks the project dirty and
                // fires AnnotationsChanged.
                mAnnotations.Remove( (PVD2ProjectAnnotation)inAnnotation );
                SetDirty();
                mEvents.AnnotationsChanged.Fire( mLauncher );
            }
        }

        public void ActivateAnnotation( IPVD2ProjectAnnotation inAnnotation )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                PVD2ProjectAnnotation theAnnotation = (PVD2ProjectAnnotation)inAnnotation;
                // Finds the clip by resource id; if no clip matches, the whole call does nothing.
                DBContext context = mContexts.Where( item => ( (DBClip)item.Clip ).mResourceId == theAnnotation.mClipResourceId ).FirstOrDefault();
                if( context != null )
                {
                    // Activation comes first so the clip's database is open before the camera,
                    // selection and frame are restored onto it.
                    ActivateContext( context );
                    context.ActiveUserCamera = theAnnotation.mActiveUserCamera;
                    context.Camera = theAnnotation.mCamera;
                    // Hidden and watched objects are project-wide and go through the setters;
                    // camera, selection, inspection and frame belong to the context.
                    HiddenObjects = theAnnotation.mHiddenObjects;
                    context.SelectedObjects = theAnnotation.mSelectedObjects;
                    WatchedObjects = theAnnotation.mWatchedObjects;
                    context.InspectedObject = theAnnotation.mInspectedObject;
                    context.DB.CurrentFrame = theAnnotation.mFrame;
                }
            }
        }

        public void ActivateClip( IDBClip inClip )
        {
            // Saved contexts are searched first, then the recording context; if neither matches,
            // null is passed and ActivateContext substitutes an empty clip.
            DBContext theContext = mContexts.Where( item => object.Equals( item.Clip, inClip ) ).FirstOrDefault();
            if( theContext == null && mRecordingContext != null && object.Equals( mRecordingContext.Clip, inClip ) )
                theContext = mRecordingContext;
            ActivateContext( theContext );
        }

        /// <summary>
        /// Switching order: save the recording play state if leaving it, freeze the old context,
        /// thaw the new one, then set play state (Stopped for saved clips, the saved state for the
        /// recording) and refire the context's property events.
        /// </summary>
        internal void ActivateContext( DBContext inContext )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                if( inContext == null )
                    inContext = CreateContext( new DBClip( FilterClipAnnotations ) );
                // Reactivating the current context returns early without freezing or firing
                // anything; DoBeginClip and SplitContextClipAtCurrentFrame null mContext to get
                // past this.
                if( object.Equals( inContext, mContext ) )
                    return;

                var oldContextIsRecording = object.Equals( mRecordingContext, mContext );
                if( oldContextIsRecording )
                    mRecordingContextPlaystate = mPlayState;

                if( mContext != null )
                    Freeze();

                mContext = inContext;
                Thaw();

                var newContextIsRecording = object.Equals( mRecordingContext, mContext );
                if( newContextIsRecording == false )
                    mPlayState = EPlayState.Stopped;
                else mPlayState = mRecordingContextPlaystate;
                mContext.FireAllPropertyEvents();
            }
        }

        public void SetClipName( IDBClip inClip, String inName )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                var clip = (DBClip)inClip;
                // A null name or the current name is ignored, so no event fires and the project
                // stays clean.
                if( inName != null && !object.Equals( inName, clip.Name ) )
                {
                    clip.mName = inName;
                    mEvents.ClipNameChanged.Fire( mLauncher );
                    SetDirty();
                }
            }
        }

        public void RemoveClip( IDBClip inClip )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Removing a clip that is not a saved context, such as the recording clip, does
                // nothing.
                var clipContext = mContexts.Where( item => object.Equals( item.Clip, inClip ) ).FirstOrDefault();
                if( clipContext == null )
                    return;
                // The active clip is switched away before removal, to the first other clip or a
                // new empty one, so mContext never refers to a removed context.
                if( object.Equals( mContext, clipContext ) )
                {
                    var newContext = mContexts.Where( item => !object.Equals( item.Clip, inClip ) ).FirstOrDefault();
                    if( newContext == null )
                        newContext = CreateContext( new DBClip( FilterClipAnnotations ), null );
                    ActivateContext( newContext );
                }
                // RemoveContext also deletes the clip's stream and drops every annotation attached
                // to its resource id.
                RemoveContext( clipContext );
            }
        }

        /// <summary>
        /// Null is accepted by the setter and clears the hidden list.
        /// </summary>
        public void ShowAllObjects() { HiddenObjects = null; }
        /// <summary>
        /// Hides every object reference the active database reports.
        /// </summary>
        public void HideAllObjects() { HiddenObjects = this.Context.DB.AllObjectReferences; }
        public void ShowSelectedObjects() { ShowSelectedObjects( this.Context.SelectedObjects ); }
        public void HideSelectedObjects() { HideSelectedObjects( this.Context.SelectedObjects ); }

        /// <summary>
        /// Only operates on the root level of selected objects.  To operate on children, use IDBObject.ExpandTree.
        /// </summary>
        /// <param name="inSelectedObjects"></param>
        public void ShowSelectedObjects( IEnumerable<IObjectReference> inSelectedObjects )
        {
            // The selection is expanded through Context.DB.ExpandTree, removed from the hidden
            // set, and assigned back through the setter so HiddenObjectsChanged fires.
            HiddenObjects = HiddenObjects.Remove( Context.DB.ExpandTree( inSelectedObjects ) );
        }
        public void HideSelectedObjects( IEnumerable<IObjectReference> inSelectedObjects )
        {
            HiddenObjects = HiddenObjects.Concat( Context.DB.ExpandTree( inSelectedObjects ) );
        }


        /// <summary>
        /// Copies frames [inStartFrame, inEndFrame) of the source into a new database saved at
        /// inNewFilename and returns a clip describing it; the time range is interpolated from
        /// frame fractions, e.g. frames 250 to 750 of a 1000-frame clip running 10:00:00 to
        /// 10:00:10 give 10:00:02.5 to 10:00:07.5.
        /// </summary>
        DBClip CropDatabase( DBContext inSourceContext, String inNewName, String inNewId, string inNewFilename, long inStartFrame, long inEndFrame, bool inDisposeSourceBeforeSave )
        {
            SetDirty();
            var db = inSourceContext.DB.DB;
            // Seeks to the start frame before the cropper is created; the loop below then
            // transfers inEndFrame minus inStartFrame frames, one call per frame.
            db.CurrentFrame = inStartFrame;
            int numObjects = db.GetAllObjects().Count();
            DBClip sourceClip = (DBClip)inSourceContext.Clip;
            double startFraction = (double)( inStartFrame ) / (double)db.FrameCount;
            double endFraction = (double)( inEndFrame ) / (double)db.FrameCount;
            DateTime startTime = ExtensionMethods.LinearInterpolate( sourceClip.Start, sourceClip.Stop, startFraction );
            DateTime endTime = ExtensionMethods.LinearInterpolate( sourceClip.Start, sourceClip.Stop, endFraction );

            var cropper = db.Crop();
            int numObjects2 = cropper.NewDB.GetAllObjects().Count();


            for( long i = inStartFrame; i < inEndFrame; ++i )
                cropper.TransferNextFrame();

            var newDB = cropper.NewDB;
            cropper.Dispose();

            // Counts are read before the new database is disposed further down.
            var frameCount = newDB.FrameCount;
            var eventCount = newDB.EventCount;

            // TrimContextClip passes true because it saves over the source's own stream, which
            // must be released first.
            if( inDisposeSourceBeforeSave )
                DisposeDB( inSourceContext );

            newDB.SaveDBToFile( inNewFilename );
            var fInfo = new FileInfo( inNewFilename );
            var fileSize = fInfo.Length;

            newDB.Dispose();

            return new DBClip( startTime, endTime, frameCount, eventCount, inNewName, 0, inNewId, fileSize, FilterClipAnnotations );
        }

        /// <summary>
        /// Splits the active saved clip at the current frame into two new streams named after the
        /// original resource id with _1 and _2; the first gets frames up to the split frame, the
        /// second the rest, and the recording clip cannot be split since it is not in mContexts.
        /// </summary>
        public void SplitContextClipAtCurrentFrame( String inFirstClipName, String inSecondClipName )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                var theContext = mContexts.Where( item => object.Equals( item.Clip, mContext.Clip ) ).FirstOrDefault();
                if( theContext == null )
                    throw new Exception( "Cannot split clip; invalid clip" );

                FireBeforeContextChanged( theContext );
                DBClip ourClip = (DBClip)theContext.Clip;
                var rawname = System.IO.Path.GetFileNameWithoutExtension( ourClip.mResourceId );
                var nameOne = string.Format( "{0}_1", rawname );
                var nameTwo = string.Format( "{0}_2", rawname );

                var fileOneInfo = mFile.CreateStream( nameOne, "pxd2" );
                var fileTwoInfo = mFile.CreateStream( nameTwo, "pxd2" );
                var frameCount = theContext.DB.CurrentFrame;
                var totalFrameCount = theContext.DB.FrameCount;

                var firstClip = CropDatabase( theContext, inFirstClipName, fileOneInfo.Key, fileOneInfo.Value, 0, frameCount, false );
                // Reopening the first clip lands on its last frame, where the split happened.
                firstClip.mCurrentFrame = firstClip.FrameCount;

                var secondClip = CropDatabase( theContext, inSecondClipName, fileTwoInfo.Key, fileTwoInfo.Value, frameCount, totalFrameCount, false );

                var index = mContexts.IndexOf( theContext );
                Freeze();

                //Use inserts because RemoveContext can change the index.  It might (I believe) also change the order.  No existing context will change
                //index, however, after the old contexts have been removed.
                mContexts.Insert( index, theContext.Clone( secondClip ) );
                mContexts.Insert( index, theContext.Clone( firstClip ) );

                // Annotations are retargeted before RemoveContext, which drops every annotation
                // still on the old resource id; ToList snapshots them because changing the ids
                // alters the clip's filtered view. Splitting at 400, an annotation at 400 stays at
                // 400 on the first clip and one at 650 becomes 250 on the second.
                foreach( var annotation in ourClip.mAnnotationsAccess( ourClip ).ToList() )
                {
                    if( annotation.Frame <= frameCount )
                        annotation.mClipResourceId = firstClip.mResourceId;
                    else
                    {
                        annotation.mFrame -= frameCount;
                        annotation.mClipResourceId = secondClip.mResourceId;
                    }
                }

                RemoveContext( theContext );
                // Clearing mContext keeps ActivateContext from freezing the removed context again,
                // and it then opens the first new clip.
                mContext = null;
                mEvents.ClipsChanged.Fire( mLauncher );
                ActivateContext( mContexts[index] );
            }
        }

        /// <summary>
        /// Rewrites the active clip's own stream to keep only [inStartFrame, inEndFrame), keeping
        /// its name and resource id; annotations outside the range are removed and the rest shift
        /// down by the start, e.g. trimming 100 to 900 drops one at 50, moves 300 to 200 and 900 to
        /// 800.
        /// </summary>
        public void TrimContextClip( long inStartFrame, long inEndFrame )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                var theContext = mContexts.Where( item => object.Equals( item.Clip, mContext.Clip ) ).FirstOrDefault();
                if( theContext == null )
                    throw new Exception( "Cannot trim to start; invalid clip" );

                FireBeforeContextChanged( theContext );
                DBClip ourClip = (DBClip)theContext.Clip;
                String nameOne = mFile.GetStreamFilename( ourClip.mResourceId );

                // The source is disposed inside CropDatabase before saving because the output file
                // is the source's own stream.
                var trimmedClip = CropDatabase( theContext, ourClip.Name, ourClip.mResourceId, nameOne, inStartFrame, inEndFrame, true );
                theContext.SetClip( trimmedClip );

                // Read from the pre-trim clip object so the list still covers the annotations just
                // replaced by SetClip.
                var annotationList = ourClip.mAnnotationsAccess( ourClip ).ToList();

                var deadAnnotations = new List<PVD2ProjectAnnotation>( annotationList.Where( item => item.Frame < inStartFrame || item.Frame > inEndFrame ) );
                foreach( var marked in deadAnnotations )
                    RemoveAnnotation( marked );

                foreach( var remaining in annotationList.Remove( deadAnnotations ).ToList() )
                    remaining.mFrame -= inStartFrame;

                mEvents.AnnotationsChanged.Fire( mLauncher );
                // The context's database was released by the crop, so Thaw reopens the rewritten
                // stream.
                Thaw();
            }
        }

        public void TrimContextClipToStartFromCurrentFrame()
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Keeps the current frame through the end, then seeks to frame 0, which is the old
                // current frame.
                TrimContextClip( (long)( Context.DB.CurrentFrame ), Context.DB.FrameCount );
                Context.DB.CurrentFrame = 0;
            }
        }

        public void TrimContextClipToEndFromCurrentFrame()
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Keeps the start up to the current frame, then seeks to the new end.
                TrimContextClip( 0, (long)( Context.DB.CurrentFrame ) );
                Context.DB.CurrentFrame = Context.DB.FrameCount;
            }
        }

        public void Save( string inFilename )
        {
            IDBContext theContext = Context;
            // When no user camera is active, listeners are asked immediately to store the free
            // camera into the context before the manifest is written.
            if( theContext != null && !theContext.ActiveUserCamera.IsMeaningful() )
                mEvents.StoreCameraTransform.Fire( mSystem.ImmediateEventLauncher );

            String theResourceId = mFile.GetOrCreateResource( "manifest", "xml" );
            
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            XmlWriter writer = XmlWriter.Create( theResourceId, settings );
            writer.WriteStartElement( "PVD2Project" );
            PVD2ModelXmlWriterSerializer serializer = new PVD2ModelXmlWriterSerializer( writer );

            // Version 2 makes the reader call SetVersion when the file is loaded again.
            int Version = 2;
            serializer.Serialize( "Version", ref Version );
            serializer.Serialize( "ClipIdCounter", ref mClipIdCounter );
            serializer.Serialize( "CreationDate", ref mCreationDate );
            // Only saved clips are written; the recording clip is not part of mContexts and is
            // therefore never in the manifest.
            foreach( var item in mContexts.Select( item => item.Clip as DBClip ) )
            {
                writer.WriteStartElement( "Clip" );
                item.Serialize( serializer );
                writer.WriteEndElement();
            }

            foreach( var item in mAnnotations.ToSafeEnumerable() )
            {
                writer.WriteStartElement( "Annotation" );
                item.Serialize( serializer );
                writer.WriteEndElement();
            }

            foreach( var item in mHiddenProfileEvents.ToSafeEnumerable() )
            {
                writer.WriteStartElement( "HiddenProfileEvent" );
                item.Serialize( serializer );
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.Flush();
            writer.Close();

            // Packs the manifest and every clip stream into the target file; dirty state and
            // LastSaveFilename change only after this succeeds.
            mFile.Save( inFilename );
            mLogger.Log( "Saved project to: " + inFilename.ToLoggerFile() );
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                ClearDirty();
                LastSaveFilename = inFilename;
            }
        }

        PVD2ProjectArgs CreateProjectArgs( string inNewTitle )
        {
            // Reuses this project's services and creation date; the empty project directory makes
            // the new project create its own temp directory.
            return new PVD2ProjectArgs( inNewTitle, inNewTitle, mEvents, mLauncher, mSystem, mLogger, mTempDir,
                mProjectAppInterface, mPropertyProvider, mDBPagesInMemory, mCreationDate, "" );
        }

        /// <summary>
        /// Exports one clip by building a temporary project from the clip's stream, copying its
        /// start and stop times and recreating its annotations against the new resource id, then
        /// saving and disposing it, which deletes the temporary directory.
        /// </summary>
        public void SaveClip( IDBClip inClip, String inFilename )
        {
            mLogger.Log( string.Format( "Saving Clip {0} to file: {1}", inClip.Name, inFilename.ToLoggerFile() ) );
            var theClip = (DBClip)inClip;
            var streamName = mFile.GetStreamFilename( theClip.mResourceId );
            PVD2Project newNoom = new PVD2Project( CreateProjectArgs( theClip.Name ), streamName, false );

            var firstClip = (DBClip)newNoom.Clips.ElementAt( 0 );
            firstClip.mStart = theClip.mStart;
            firstClip.mStop = theClip.mStop;

            foreach( PVD2ProjectAnnotation annotation in theClip.Annotations )
                newNoom.AddAnnotation( newNoom.CreateAnnotation( firstClip.mResourceId, annotation.mCamera, annotation.mActiveUserCamera, annotation.mHiddenObjects, annotation.mSelectedObjects,
                    annotation.mWatchedObjects, annotation.mInspectedObject, annotation.mFrame, annotation.Name, annotation.Description ) );

            newNoom.Save( inFilename );
            newNoom.Dispose();
        }

        /// <summary>
        /// Release order: active database, then loader, then the context itself, then the
        /// container, and finally the project directory; a failed delete is logged rather than
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            DisposeDB( mContext );
            DisposeLoader();
            if( mContext != null )
            {
                mContext.Freeze();
                mContext = null;
            }

            if( mFile != null )
                mFile.Dispose();
            mFile = null;

            if( mFileDirectory.IsMeaningful() )
            {
                try { Directory.Delete( mFileDirectory, true ); }
                catch { mLogger.Log( "Failed to delete project directory: " + mFileDirectory.ToLoggerFile() ); }
            }

            // Cleared so a second Dispose skips the directory delete.
            mFileDirectory = "";
        }
        public void FireAllPropertyEvents()
        {
            FireAllPropertyEvents( mEvents, mLauncher );
        }

        /// <summary>
        /// Fires every project-level change event followed by DBContext's, letting a listener
        /// resync with all state in one pass.
        /// </summary>
        public static void FireAllPropertyEvents( IPVD2ProjectEvents inEvents, IEventLauncher inLauncher )
        {
            inEvents.DirtyChanged.Fire( inLauncher );
            inEvents.WatchedObjectsChanged.Fire( inLauncher );
            inEvents.HiddenObjectsChanged.Fire( inLauncher );
            inEvents.WatchedPropertiesChanged.Fire( inLauncher );
            inEvents.ContextChanged.Fire( inLauncher );
            inEvents.ClipsChanged.Fire( inLauncher );
            inEvents.ClipNameChanged.Fire( inLauncher );
            inEvents.PlaystateChanged.Fire( inLauncher );
            inEvents.AnnotationsChanged.Fire( inLauncher );
            inEvents.SelectedAnnotationChanged.Fire( inLauncher );
            inEvents.SelectedClipChanged.Fire( inLauncher );
            inEvents.LastSaveFilenameChanged.Fire( inLauncher );
            inEvents.TitleChanged.Fire( inLauncher );
            inEvents.MenuTitleChanged.Fire( inLauncher );
            inEvents.CollapsedProfileThreadsChanged.Fire( inLauncher );
            DBContext.FireAllPropertyEvents( inEvents, inLauncher );
        }

        //The DB notifies us that we've seeked, but not which context is active.  So we send through
        //and let the active context (or whichever you'd like) create the full current event changed message.
        public void DBSeeked()
        {
            mEvents.CurrentEventChanged.Fire( mLauncher );
        }

        void FireBeforeContextChanged( DBContext context )
        {
            if( context != null && context.DB != null )
                FireBeforeContextChanged( context.DB.DB );
            else FireBeforeContextChanged( (IObjectFrameDBNet)null );
        }
        /// <summary>
        /// Uses the immediate launcher so listeners hear of the change while the database is still
        /// alive; DisposeDB fires this just before disposing.
        /// </summary>
        void FireBeforeContextChanged( IObjectFrameDBNet DB ) { mEvents.BeforeContextChanged.Fire( mSystem.ImmediateEventLauncher, DB ); }

        /// <summary>
        /// Clears selections, cancels the active context's ongoing queries, then disposes its
        /// database and freezes it; without an open database only the event and selection reset
        /// happen.
        /// </summary>
        public void Freeze()
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                FireBeforeContextChanged( mContext );
                SelectedAnnotation = null;
                SelectedClip = null;
                if( mContext != null && mContext.DB != null )
                {
                    foreach( var query in mContext.OngoingQueries )
                        query.QueryState = EQueryObjectState.Canceled;

                    DisposeDB( mContext );
                    mContext.Freeze();
                }
            }
        }

        /// <summary>
        /// Acts only when the active context has no database: a clip with a stream is reopened and
        /// seeked to its remembered frame, and the recording context instead gets
        /// DBLoaderManager.TempDB.
        /// </summary>
        public void Thaw()
        {
            if( mContext != null && mContext.DB == null )
            {
                var theClip = (DBClip)mContext.Clip;
                if( theClip.mResourceId.IsMeaningful() )
                {
                    var clip = (DBClip)theClip;
                    String filename = mFile.GetStreamFilename( clip.mResourceId );
                    var dbImpl = ObjectFrameDBNetImpl.CreateObjectFrameDB( mFileDirectory, mDBPagesInMemory, filename );
                    dbImpl.CurrentFrame = clip.mCurrentFrame;
                    mContext.SetDB( CreateEngine( dbImpl, mContext ) );
                }
                else if( object.Equals( mContext, mRecordingContext ) )
                    mRecordingContext.SetDB( DBLoaderManager.TempDB );

                mEvents.ContextChanged.Fire( mLauncher );
            }
        }

        public void SyncCustomProperties()
        {
            // Only DBEngine databases carry custom properties; the null and temp databases are
            // skipped.
            if( mContext != null && mContext.DB != null && mContext.DB is PVD2Model.SimpleDom.DBEngine )
                ( (PVD2Model.SimpleDom.DBEngine)mContext.DB ).SyncCustomProperties();
        }

        /// <summary>
        /// Deletes the clip's stream from the container, drops its annotations, removes the context
        /// and fires both list events.
        /// </summary>
        void RemoveContext( DBContext clipContext )
        {
            SetDirty();
            var theClip = clipContext.Clip as DBClip;
            if( theClip != null && theClip.mResourceId.IsMeaningful() )
                mFile.RemoveStream( theClip.mResourceId );
            mAnnotations = new List<PVD2ProjectAnnotation>( mAnnotations.Where( item => item.mClipResourceId != theClip.mResourceId ) );
            mContexts.Remove( clipContext );
            mEvents.AnnotationsChanged.Fire( mLauncher );
            mEvents.ClipsChanged.Fire( mLauncher );
        }

        /// <summary>
        /// Handed to every DBClip so each clip queries the project's annotation list live by
        /// resource id.
        /// </summary>
        IEnumerable<PVD2ProjectAnnotation> FilterClipAnnotations( DBClip inClip ) { return mAnnotations.Where( item => item.mClipResourceId == inClip.mResourceId ); }
        /// <summary>
        /// Returns null when no saved clip has the annotation's resource id.
        /// </summary>
        DBClip GetClipForAnnotation( PVD2ProjectAnnotation inAnnotation )
        {
            return mContexts.Where( item => ( (DBClip)item.Clip ).mResourceId == inAnnotation.mClipResourceId ).Select( item => (DBClip)item.Clip ).FirstOrDefault();
        }

        /// <summary>
        /// The before-change event fires even for a null database, so listeners are always
        /// notified.
        /// </summary>
        void DisposeDB( IObjectFrameDBNet inDB )
        {
            FireBeforeContextChanged( inDB );
            if( inDB != null )
                inDB.Dispose();
        }
        /// <summary>
        /// Records mContext's current frame into its clip before disposing, so a later Thaw can
        /// seek back to it.
        /// </summary>
        void DisposeDB( DBContext inContext )
        {
            if( inContext != null && inContext.DB != null )
            {
                if( mContext.Clip != null )
                    ( (DBClip)mContext.Clip ).mCurrentFrame = mContext.DB.CurrentFrame;
                DisposeDB( inContext.DB.DB );
                inContext.SetDB( null );
            }
        }
        /// <summary>
        /// Fires DirtyChanged only on a real transition; ClearDirty below does the same in reverse.
        /// </summary>
        void SetDirty()
        {
            if( !mDirty )
            {
                mDirty = true;
                mEvents.DirtyChanged.Fire( mLauncher );
            }
        }

        void ClearDirty()
        {
            if( mDirty )
            {
                mDirty = false;
                mEvents.DirtyChanged.Fire( mLauncher );
            }
        }

        PVD2Model.SimpleDom.DBEngine CreateEngine( IObjectFrameDBNet inDB, DBContext inContext )
        {
            // DBApplicationInterface carries both this project and the owning context to the
            // engine.
            return new PVD2Model.SimpleDom.DBEngine( inDB, mLogger, new DBApplicationInterface( mProjectAppInterface, this, inContext ), mPropertyProvider );
        }

        /// <summary>
        /// Also handed to every DBContext, so play state requests from contexts pass through here;
        /// leaving Recording for StoppedRecording cuts a clip, and going back to Recording starts a
        /// new one.
        /// </summary>
        void OnBeforePlaystateChanged( EPlayState inCurrent, EPlayState inNewValue )
        {
            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                // Any non-recording target puts the loader back into its Playing load state.
                if( mLoader != null && inNewValue != EPlayState.Recording && inNewValue != EPlayState.StoppedRecording )
                    mLoader.mLoader.State = LoadState.Playing;
                if( inNewValue == EPlayState.Recording )
                    BeginClip();
                else if( inCurrent == EPlayState.Recording )
                    EndClip();
            }
        }

        void DisposeLoader()
        {
            if( mLoader != null )
            {
                // The recording database is announced inside the locker's using block so it stays
                // valid while listeners react, and the loader is disposed afterwards.
                using( var tempData = mLoader.GetRecordingDB() )
                    FireBeforeContextChanged( tempData.DB );
                mLoader.Dispose();
                mLoader = null;
            }
        }

        /// <summary>
        /// Loader callback: takes the clip start time from the loader before disposing it, then, if
        /// the recording was still recording, saves the final data as a new clip; the recording
        /// context is dropped for good.
        /// </summary>
        void OnLoadingFinished( IObjectFrameDBNet inFinalRecordingData )
        {
            var startTime = DateTime.Now;
            if( mLoader != null )
                startTime = mLoader.mClipStart;
            DisposeLoader();

            bool wasRecording = mPlayState == EPlayState.Recording || mPlayState == EPlayState.StoppedRecording;
            // While another clip is shown it stays shown, and the recording's own play state, kept
            // by ActivateContext, decides.
            var shownContext = wasRecording ? null : mContext;
            var recordingPlayState = wasRecording ? mPlayState : mRecordingContextPlaystate;

            var oldRecordingContext = mRecordingContext;
            mRecordingContext = null;
            // With mContext null, the Freeze inside EndClipWithoutSettupUpRecordingDB disposes
            // nothing, so a saved clip being shown keeps its database.
            mContext = null;

            using( var tempEventScope = new ScopedEventBatcher( mSystem ) )
            {
                if( recordingPlayState == EPlayState.Recording )
                {
                    var fileInfo = mFile.CreateStream( DateTime.Now.FormatForFileSystem(), "pxd2" );
                    var newClipName = string.Format( "Clip {0:00}", mClipIdCounter );
                    var clipAndDB = DBLoaderManager.CreateClip( startTime, fileInfo.Key, fileInfo.Value, newClipName, FilterClipAnnotations, inFinalRecordingData );
                    EndClipWithoutSettupUpRecordingDB( oldRecordingContext, clipAndDB );
                    if( wasRecording )
                        mPlayState = EPlayState.Stopped;
                }
                mContext = shownContext;
                DisposeDB( inFinalRecordingData );
                // If the recording was on screen, the view falls back to the first saved clip, or
                // an empty clip when there is none.
                if( wasRecording )
                    ActivateClip( Clips.FirstOrDefault() );
            }
        }

        /// <summary>
        /// Freezes whatever is shown, splits the loader, detaches the recording context's old
        /// database, then reactivates the recording context so Thaw gives it TempDB.
        /// </summary>
        void BeginClip()
        {
            Freeze();
            mLoader.Split();
            if( mRecordingContext.DB != null )
                mRecordingContext.SetDB( null );
            DoBeginClip();
        }

        void DoBeginClip()
        {
            // Nulling mContext gets past ActivateContext's same-context early return and skips its
            // Freeze.
            mContext = null;
            ActivateContext( mRecordingContext );
        }

        void EndClipWithoutSettupUpRecordingDB( DBContext inContext, KeyValuePair<DBClip, IObjectFrameDBNet> clipAndDB )
        {
            // The counter rises here, once for each recorded clip.
            mClipIdCounter++;
            // The new saved clip is a clone of the recording context carrying the newly created
            // clip.
            var newContext = inContext.Clone( clipAndDB.Key );
            Freeze();
            SetDirty();
            mContexts.Add( newContext );
            mEvents.ClipsChanged.Fire( mLauncher );
        }

        void EndClipWithoutSettingUpRecordingDB()
        {
            var fileDetails = mFile.CreateStream( DateTime.Now.FormatForFileSystem(), "pxd2" );
            // Cuts the recorded data so far into a new stream, named from the counter before it is
            // incremented.
            var clipAndDB = mLoader.Split( fileDetails.Key, fileDetails.Value, string.Format( "Clip {0:00}", mClipIdCounter ), FilterClipAnnotations );
            EndClipWithoutSettupUpRecordingDB( mRecordingContext, clipAndDB );
        }

        void EndClip()
        {
            EndClipWithoutSettingUpRecordingDB();
            // Freeze has just released the recording context's database; Thaw attaches TempDB
            // again so recording carries on.
            Thaw();
        }

        DBContext CreateContext( DBClip inClip )
        {
            // No database is set here; the context gets one from SetDB later, usually through
            // Thaw.
            DBContext retval = new DBContext( mEvents, mLauncher, mSystem, inClip, OnBeforePlaystateChanged );
            return retval;
        }

        DBContext CreateContext( DBClip inClip, IObjectFrameDBNet inDBImpl )
        {
            DBContext retval = CreateContext( inClip );
            if( inDBImpl != null )
                retval.SetDB( CreateEngine( inDBImpl, retval ) );
            else retval.SetDB( new PVD2Model.SimpleDom.NullObjectFrameDB() );
            return retval;
        }
    }
}
