/*
 * Builds the model's named callback events as a chain of classes, where each class adds its own
 * events on top of its base and exposes them as read-only properties. Every constructor first
 * passes the same IEventMap to its base constructor, then uses that map for each event it creates.
 * As a result, a PVD2AppEvents instance holds the events of every class above it, all made against
 * one map. LogBufferEvents stands outside the chain and is contained by PVD2AppEvents instead.
 * Fields are set only in constructors, so each property returns one fixed event object for the
 * life of the instance.
 */
using ObjectFrameDBNet;
using PVD2Model;

namespace PVD2Model.Implementation
{
	/// <summary>
	/// Root of the event chain; it holds only the current-event-changed event, created from the map
	/// passed to the constructor.
	/// </summary>
	class ObjectFrameDBEvents : IObjectFrameDBEvents
	{
		/// <summary>
		/// Assigned once in the constructor and never replaced, so every read of
		/// CurrentEventChanged returns the same object.
		/// </summary>
		private EmptyCallbackEvent mCurrentEventChanged;
		
		public ObjectFrameDBEvents( IEventMap inMap )
		{
			// Each event is given a name string, made of the namespace, the declaring interface
			// and the event name joined by dots, plus the map shared by the whole chain.
			mCurrentEventChanged	= new EmptyCallbackEvent("PVD2Model.IObjectFrameDBEvents.CurrentEventChanged", inMap);
		}

		//IObjectFrameDBEvents
		public EmptyCallbackEvent CurrentEventChanged { get { return mCurrentEventChanged; } }
	}

	/// <summary>
	/// Adds the selection, inspection, camera and query events; the IObjectFrameDBEvents contract
	/// is met by the inherited CurrentEventChanged property.
	/// </summary>
	class DBContextEvents : ObjectFrameDBEvents,IDBContextEvents, IObjectFrameDBEvents
	{
		private EmptyCallbackEvent mSelectedObjectsChanged;
		private EmptyCallbackEvent mInspectedPropertyChanged;
		private EmptyCallbackEvent mInspectedObjectChanged;
		private EmptyCallbackEvent mStoreCameraTransform;
		private EmptyCallbackEvent mActiveUserCameraChanged;
		private EmptyCallbackEvent mOngoingQueriesChanged;
		
		/// <summary>
		/// The base constructor runs first with the same map, so CurrentEventChanged already exists
		/// before these six events are created.
		/// </summary>
		public DBContextEvents( IEventMap inMap )
			: base (inMap)
		{
			mSelectedObjectsChanged = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.SelectedObjectsChanged", inMap);
			mInspectedPropertyChanged = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.InspectedPropertyChanged", inMap);
			mInspectedObjectChanged = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.InspectedObjectChanged", inMap);
			mStoreCameraTransform = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.StoreCameraTransform", inMap);
			mActiveUserCameraChanged = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.ActiveUserCameraChanged", inMap);	
			mOngoingQueriesChanged = new EmptyCallbackEvent("PVD2Model.IDBContextEvents.OngoingQueriesChanged", inMap);	
		}
		
		//IDBContextEvents
		public EmptyCallbackEvent SelectedObjectsChanged				{ get { return mSelectedObjectsChanged; } }
		public EmptyCallbackEvent InspectedPropertyChanged				{ get { return mInspectedPropertyChanged; } }
		public EmptyCallbackEvent InspectedObjectChanged				{ get { return mInspectedObjectChanged; } }
		public EmptyCallbackEvent StoreCameraTransform { get { return mStoreCameraTransform; } }
		public EmptyCallbackEvent ActiveUserCameraChanged { get { return mActiveUserCameraChanged; } }
		public EmptyCallbackEvent OngoingQueriesChanged { get { return mOngoingQueriesChanged; } }
	}
	
	///<summary>
	/// Events called based on the results of file or network operations
	///</summary>
	class LoaderManagerEvents : DBContextEvents, ILoaderManagerEvents  
	{
		private EmptyCallbackEvent mLoadingFinished;
		private EmptyCallbackEvent mLoadingPausedChanged;
		
		/// <summary>
		/// Unlike its neighbours, this event carries a double each time it fires; the meaning and
		/// range of that value are set by the code that raises it.
		/// </summary>
		private SingleArgEvent<double> mLoadingProgress;
		
		/// <summary>
		/// Chains through DBContextEvents and ObjectFrameDBEvents with the same map, so a loader
		/// events object also exposes every context event and the current-event event.
		/// </summary>
		public LoaderManagerEvents( IEventMap inMap )
			: base( inMap )
		{
			mLoadingFinished = new EmptyCallbackEvent("PVD2Model.ILoaderManagerEvents.LoadingFinished", inMap);
			mLoadingProgress = new SingleArgEvent<double>("PVD2Model.ILoaderManagerEvents.LoadingProgress", inMap);
			mLoadingPausedChanged = new EmptyCallbackEvent("PVD2Model.ILoaderManagerEvents.LoadingPausedChanged", inMap);	
		}
		
		//ILoaderManagerEvents
		public EmptyCallbackEvent LoadingFinished { get { return mLoadingFinished; } }
		/// <summary>
		/// Subscribers reach this event through the property LoadingPauseChanged, while its name
		/// string ends in LoadingPausedChanged; code that looks it up by name must use the string
		/// form.
		/// </summary>
		public EmptyCallbackEvent LoadingPauseChanged { get { return mLoadingPausedChanged; } }
		public SingleArgEvent<double> LoadingProgress{ get { return mLoadingProgress; } }
	}

	///<summary>
	/// Events that must be implemented for an entire PVD2 project -
	/// Events that can only be fired once a document is loaded.
	/// </summary>
	class PVD2ProjectEvents : LoaderManagerEvents, IPVD2ProjectEvents
	{	
		private EmptyCallbackEvent mDirtyChanged;
		private EmptyCallbackEvent mWatchedObjectsChanged;
		private EmptyCallbackEvent mHiddenObjectsChanged;
		private EmptyCallbackEvent mWatchedPropertiesChanged;
		
		/// <summary>
		/// The only project-level event that carries an argument, an IObjectFrameDBNet;
		/// ContextChanged below carries none.
		/// </summary>
		private SingleArgEvent<IObjectFrameDBNet> mBeforeContextChanged;
		private EmptyCallbackEvent mContextChanged;
		
		private EmptyCallbackEvent mClipsChanged;
		private EmptyCallbackEvent mClipNameChanged;
		private EmptyCallbackEvent mPlaystateChanged;
		
		private EmptyCallbackEvent mAnnotationsChanged;
		private EmptyCallbackEvent mSelectedAnnotationChanged;
		
		private EmptyCallbackEvent mSelectedClipChanged;
		
		private EmptyCallbackEvent mLastSaveFilenameChanged;
		
		private EmptyCallbackEvent mTitleChanged;
		private EmptyCallbackEvent mMenuTitleChanged;
		
		private EmptyCallbackEvent mCollapsedProfileThreadsChanged;
		private EmptyCallbackEvent mHiddenProfileEventsChanged;
		
		/// <summary>
		/// By the time this body runs, the base constructors have already created the loader,
		/// context and current-event events on the same map.
		/// </summary>
		public PVD2ProjectEvents( IEventMap inMap )
			: base(inMap)
		{
			mDirtyChanged						= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.DirtyChanged", inMap);
			mWatchedObjectsChanged				= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.WatchedObjectsChanged", inMap);
			mHiddenObjectsChanged				= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.HiddenObjectsChanged", inMap);
			mWatchedPropertiesChanged			= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.WatchedPropertiesChanged", inMap);
			
			mBeforeContextChanged				= new SingleArgEvent<IObjectFrameDBNet>("PVD2Model.IPVD2ProjectEvents.BeforeContextChanged", inMap);
			mContextChanged						= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.ContextChanged", inMap);
			
			mClipsChanged						= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.ClipsChanged", inMap);
			mClipNameChanged					= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.ClipNameChanged", inMap);
			mPlaystateChanged					= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.PlaystateChanged", inMap);
			
			mAnnotationsChanged					= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.AnnotationsChanged", inMap);
			mSelectedAnnotationChanged			= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.SelectedAnnotationChanged", inMap);
			
			mSelectedClipChanged				= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.SelectedClipChanged", inMap);
			
			// The name string here ends in LastSaveFilename without a Changed suffix, unlike the
			// property that exposes it.
			mLastSaveFilenameChanged			= new EmptyCallbackEvent("PVD2Model.IPVD2ProjectEvents.LastSaveFilename", inMap);
			
			mTitleChanged						= new EmptyCallbackEvent( "PVD2Model.IPVD2ProjectEvents.TitleChanged", inMap );
			mMenuTitleChanged					= new EmptyCallbackEvent( "PVD2Model.IPVD2ProjectEvents.MenuTitleChanged", inMap );
			
			mCollapsedProfileThreadsChanged		= new EmptyCallbackEvent( "PVD2Model.IPVD2ProjectEvents.CollapsedProfileThreadsChanged", inMap );
			mHiddenProfileEventsChanged			= new EmptyCallbackEvent( "PVD2Model.IPVD2ProjectEvents.HiddenProfileEventsChanged", inMap );
		}
		
		//IPVD2ProjectEvents
		public EmptyCallbackEvent DirtyChanged { get { return mDirtyChanged; } }
		public EmptyCallbackEvent WatchedObjectsChanged { get { return mWatchedObjectsChanged; } }
		public EmptyCallbackEvent HiddenObjectsChanged { get { return mHiddenObjectsChanged; } }
		public EmptyCallbackEvent WatchedPropertiesChanged { get { return mWatchedPropertiesChanged; } }
		
		public SingleArgEvent<IObjectFrameDBNet> BeforeContextChanged { get { return mBeforeContextChanged; } }
		public EmptyCallbackEvent ContextChanged { get { return mContextChanged; } }
		
		public EmptyCallbackEvent ClipsChanged { get { return mClipsChanged; } }
		public EmptyCallbackEvent ClipNameChanged { get { return mClipNameChanged; } }
		public EmptyCallbackEvent PlaystateChanged { get { return mPlaystateChanged; } }
		
		public EmptyCallbackEvent AnnotationsChanged { get { return mAnnotationsChanged; } }
		public EmptyCallbackEvent SelectedAnnotationChanged { get { return mSelectedAnnotationChanged; } }
		
		public EmptyCallbackEvent SelectedClipChanged { get { return mSelectedClipChanged; } }
		
		public EmptyCallbackEvent LastSaveFilenameChanged { get { return mLastSaveFilenameChanged; } }
		
		public EmptyCallbackEvent TitleChanged { get { return mTitleChanged; } }
		public EmptyCallbackEvent MenuTitleChanged { get { return mMenuTitleChanged; } }

		public EmptyCallbackEvent CollapsedProfileThreadsChanged { get { return mCollapsedProfileThreadsChanged; } }
		public EmptyCallbackEvent HiddenProfileEventsChanged { get { return mHiddenProfileEventsChanged; } }
	}

	/// <summary>
	/// Adds the project-list, active-project and custom-property events on top of the full project
	/// event set.
	/// </summary>
	class PVD2ProjectManagerEvents: PVD2ProjectEvents, IPVD2ProjectManagerEvents
	{
		private EmptyCallbackEvent mProjectsChanged;
		private EmptyCallbackEvent mActiveProjectChanged;
		private EmptyCallbackEvent mCustomPropertiesChanged;

		public PVD2ProjectManagerEvents( IEventMap inMap )
			: base( inMap )
		{
			mProjectsChanged                    = new EmptyCallbackEvent("PVD2Model.IPVD2ProjectManagerEvents.ProjectsChanged", inMap);
			mActiveProjectChanged               = new EmptyCallbackEvent("PVD2Model.IPVD2ProjectManagerEvents.ActiveProjectChanged", inMap);
			mCustomPropertiesChanged            = new EmptyCallbackEvent("PVD2Model.IPVD2ProjectManagerEvents.CustomPropertiesChanged", inMap);
		}
		
		public EmptyCallbackEvent ProjectsChanged { get { return mProjectsChanged; } }
		public EmptyCallbackEvent ActiveProjectChanged { get { return mActiveProjectChanged; } }
		public EmptyCallbackEvent CustomPropertiesChanged { get { return mCustomPropertiesChanged; } }
	}
	
	/// <summary>
	/// Implements ILogBufferEvents on its own rather than through the chain, and is also contained
	/// by PVD2AppEvents.
	/// </summary>
	class LogBufferEvents : ILogBufferEvents
	{
		private EmptyCallbackEvent mLogMessagesAdded;
		
		public LogBufferEvents( IEventMap inMap )
		{
			mLogMessagesAdded = new EmptyCallbackEvent("PVD2Model.ILogBufferEvents.LogMessagesAdded", inMap);	
		}
		
		public EmptyCallbackEvent LogMessagesAdded { get { return mLogMessagesAdded; } }
	}
	
	class PVD2AppEvents : PVD2ProjectManagerEvents, IPVD2AppEvents
	{
		private EmptyCallbackEvent mDynamicCommandsChanged;
		
		/// <summary>
		/// A C# class has a single base class, and here that slot is taken by
		/// PVD2ProjectManagerEvents, so the log event is reached through this contained object.
		/// </summary>
		private LogBufferEvents mLogEvents;
		
		public PVD2AppEvents( IEventMap inMap )
			: base( inMap )
		{
			// Built from the same map as every other event in the chain.
			mLogEvents = new LogBufferEvents( inMap );
			mDynamicCommandsChanged = new EmptyCallbackEvent("PVD2Model.IPVD2AppEvents.DynamicCommandsChanged", inMap);	
		}
		
		public EmptyCallbackEvent DynamicCommandsChanged { get { return mDynamicCommandsChanged; } }
		/// <summary>
		/// Forwards to the contained object, so repeated reads return the one event created in the
		/// constructor.
		/// </summary>
		public EmptyCallbackEvent LogMessagesAdded { get { return mLogEvents.LogMessagesAdded; } }
	}
}
