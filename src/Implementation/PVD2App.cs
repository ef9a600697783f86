/*
 * Gives the application one object that owns the project manager and also stands in for it, for
 * its active project and for that project's database context, so callers reach all of them through
 * a single IPVD2App. The constructor keeps the logger, event system, UI and app events handed in
 * through PVD2AppArgs and builds the project manager from them. Nearly every other member forwards
 * to mProjectManager, to its ActiveProject, or to that project's Context. ActiveProject is looked
 * up again on each call, so changing the active project redirects all project and context members
 * at once. Beside this it keeps a table of named dynamic commands that are registered and then
 * invoked by name, with any exception logged.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
	/// <summary>
	/// Has no access modifier, so it is internal; code outside the assembly gets instances only as
	/// IPVD2App through PVD2AppImpl.Create.
	/// </summary>
	class PVD2App : IPVD2App
	{
		IAppLog				mLogger;
		IBatchingEventSystem mEventSystem;
		/// <summary>
		/// Created in the constructor and owned here: Dispose disposes it and sets it to null,
		/// after which every member that forwards to it throws NullReferenceException.
		/// </summary>
		IPVD2ProjectManager	mProjectManager;
		/// <summary>
		/// Unlike the other fields taken from the arguments, this one can be replaced after
		/// construction through the UI setter.
		/// </summary>
		IAppUI				mUI;
		IPVD2AppEvents		mEvents;
		/// <summary>
		/// Keyed by command name and ordered by the default string comparer, so DynamicCommands
		/// lists commands in name order and a second registration under the same name replaces the
		/// first.
		/// </summary>
		SortedDictionary<string, DynamicCommand> mDynamicCommands = new SortedDictionary<string, DynamicCommand>();

		/// <summary>
		/// inArgs and inArgs.mSystem must be non-null because EventLauncher is read from the event
		/// system, which is then passed both as the launcher's owner and as the batching system;
		/// the fields are assigned first because the project manager arguments are built from them.
		/// </summary>
		public PVD2App(PVD2AppArgs inArgs)
		{
			mLogger			= inArgs.mLogger;
			mEventSystem	= inArgs.mSystem;
			mUI				= inArgs.mUI;
			mEvents			= inArgs.mAppEvents;
			mProjectManager	= PVD2ProjectManagerImpl.Create(
				new PVD2ProjectManagerArgs(
					mEvents,
					mEventSystem.EventLauncher,
					mEventSystem,
					mLogger,
					inArgs.mTempDir,
					inArgs.mProjectAppInterface,
					inArgs.mDBPagesInMemory));
		}

		#region IPVD2App Members

		public IAppLog Logger { get { return mLogger; } }
		public IBatchingEventSystem EventSystem { get { return mEventSystem; } }
		public IPVD2ProjectManager ProjectManager { get { return mProjectManager; } }
		public IAppUI UI { get { return mUI; } set { mUI = value; } }
		/// <summary>
		/// Returns the dictionary's live value collection, so later SetDynamicCommand calls show up
		/// in it.
		/// </summary>
		public IEnumerable<DynamicCommand> DynamicCommands { get { return mDynamicCommands.Values; } }
		public IPVD2AppEvents AppEvents { get { return mEvents; } }

		/// <summary>
		/// Any exception from the handler is written to the log as two Error entries, first the
		/// command name and then the exception itself, and is not rethrown, so the caller cannot
		/// tell that the command failed.
		/// </summary>
		void SafeCallDynamicCommand(string inName, EmptyCallback inHandler)
		{
			try
			{
				inHandler();
			}
			catch (Exception e)
			{
				Logger.Log("Failed to call " + inName, AppLogMessageLevel.Error);
				Logger.Log(e, AppLogMessageLevel.Error);
			}
		}

		/// <summary>
		/// A null handler may be stored; CallDynamicCommand then skips it.
		/// </summary>
		public void SetDynamicCommand(string inName, string inToolTip, EmptyCallback inHandler)
		{
			mDynamicCommands[inName] = new DynamicCommand(inName, inToolTip, inHandler);
		}

		/// <summary>
		/// Unknown names and commands without a handler do nothing and report nothing; otherwise
		/// the handler runs at once on the calling thread.
		/// </summary>
		public void CallDynamicCommand(string inName)
		{
			DynamicCommand dynCommand;
			if (mDynamicCommands.TryGetValue(inName, out dynCommand) &&
				dynCommand.Handler != null)
			{
				SafeCallDynamicCommand(inName, dynCommand.Handler);
			}
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// A second call finds the field null and does nothing; only the project manager is
		/// disposed, while the logger, event system, UI and events, which came from the caller, are
		/// left alone.
		/// </summary>
		public void Dispose()
		{
			if (mProjectManager != null)
				mProjectManager.Dispose();

			mProjectManager = null;
		}

		#endregion

		#region IPVD2ProjectManager Members

		public IEnumerable<IPVD2Project> Projects
		{
			get { return mProjectManager.Projects; }
		}

		public IPVD2Project ActiveProject 
		{
			get 
			{
				// A missing active project is only logged and null is still returned; the project
				// and context members below go through ActiveProject without checking, so they
				// throw NullReferenceException in that case.
				IPVD2Project proj = mProjectManager.ActiveProject;
				if (proj == null) mLogger.Log("Active project is null!");
				return proj; 
			}
			set { mProjectManager.ActiveProject = value; } 
		}

		/// <summary>
		/// Explicit implementation: code holding this object as IPVD2ProjectManager gets the
		/// application's logger rather than a value forwarded from mProjectManager.
		/// </summary>
		IAppLog IPVD2ProjectManager.Log 
		{
			get { return Logger; }
		}

		public IPVD2ProjectManagerEvents ProjectManagerEvents
		{
			get { return mProjectManager.ProjectManagerEvents; }
		}

		public FileLoaderFactory FileLoaderFactory
		{
			get { return mProjectManager.FileLoaderFactory; }
		}

		public string TempDir
		{
			get { return mProjectManager.TempDir; }
			set { mProjectManager.TempDir = value; }
		}

		public int DBPagesInMemory
		{
			get { return mProjectManager.DBPagesInMemory; }
		}

		/// <summary>
		/// The three OpenProject overloads differ only in their source: a file name, an AsyncLoader
		/// with creation date and directories, or an already open database; each passes its
		/// arguments on unchanged.
		/// </summary>
		public void OpenProject(string inFilename, string inTitle, string inMenuTitle)
		{
			mProjectManager.OpenProject(inFilename, inTitle, inMenuTitle);
		}

		public void OpenProject(AsyncLoader inLoader, DateTime inCreationDate, string inTempDir, string inProjectDir)
		{
			mProjectManager.OpenProject(inLoader, inCreationDate, inTempDir, inProjectDir);
		}

		public void OpenProject(IObjectFrameDBNet inDB, string inTitle, string inMenuTitle)
		{
			mProjectManager.OpenProject(inDB, inTitle, inMenuTitle);
		}

		public void CloseProject(IPVD2Project inProject)
		{
			mProjectManager.CloseProject(inProject);
		}

		#endregion

		#region IPVD2CustomPropertyProvider Members

		public void AddCustomProperty(string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			mProjectManager.AddCustomProperty(inName, inType, inDelegate);
		}

		public void UnsafeAddCustomProperty(string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			mProjectManager.UnsafeAddCustomProperty(inName, inType, inDelegate);
		}

		public void AddCustomProperty(SFullClassName inTypeName, string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			mProjectManager.AddCustomProperty(inTypeName, inName, inType, inDelegate);
		}

		public void UnsafeAddCustomProperty(SFullClassName inTypeName, string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			mProjectManager.UnsafeAddCustomProperty(inTypeName, inName, inType, inDelegate);
		}

		public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GeneralCustomProperties
		{
			get { return mProjectManager.GeneralCustomProperties; }
		}

		public IEnumerable<KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>> SpecificCustomProperties
		{
			get { return mProjectManager.SpecificCustomProperties; }
		}

		public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GetSpecificCustomProperties(SFullClassName inTypeName)
		{
			return mProjectManager.GetSpecificCustomProperties(inTypeName);
		}

		#endregion
		#region IPVD2Project Members

		/// <summary>
		/// Each member in this region reads mProjectManager.ActiveProject on every access, so it
		/// acts on whichever project is active at that moment and needs one to exist.
		/// </summary>
		public IDBLoaderManager Loader
		{
			get { return mProjectManager.ActiveProject.Loader; }
		}

		public IDBContext Context
		{
			get { return mProjectManager.ActiveProject.Context; }
		}

		public IRecordingDBLocker GetActiveDB()
		{
			return mProjectManager.ActiveProject.GetActiveDB();
		}

		public IEnumerable<IDBClip> Clips
		{
			get { return mProjectManager.ActiveProject.Clips; }
		}

		public IDBClip RecordingClip
		{
			get { return mProjectManager.ActiveProject.RecordingClip; }
		}

		public bool Dirty
		{
			get { return mProjectManager.ActiveProject.Dirty; }
		}

		public string Title
		{
			get { return mProjectManager.ActiveProject.Title; }
			set { mProjectManager.ActiveProject.Title = value; }
		}

		public string MenuTitle
		{
			get { return mProjectManager.ActiveProject.MenuTitle; }
			set { mProjectManager.ActiveProject.MenuTitle = value; }
		}

		public IEnumerable<IObjectReference> WatchedObjects
		{
			get { return mProjectManager.ActiveProject.WatchedObjects; }
			set { mProjectManager.ActiveProject.WatchedObjects = value; }
		}

		public IEnumerable<IObjectReference> HiddenObjects
		{
			get { return mProjectManager.ActiveProject.HiddenObjects; }
			set { mProjectManager.ActiveProject.HiddenObjects = value; }
		}

		public IEnumerable<string> WatchedProperties
		{
			get { return mProjectManager.ActiveProject.WatchedProperties; }
			set { mProjectManager.ActiveProject.WatchedProperties = value; }
		}

		public EPlayState PlayState
		{
			get { return mProjectManager.ActiveProject.PlayState; }
			set { mProjectManager.ActiveProject.PlayState = value; }
		}

		public EPlayState PreviousPlayState
		{
			get { return mProjectManager.ActiveProject.PreviousPlayState; }
		}

		public string FullTempDir
		{
			get { return mProjectManager.ActiveProject.FullTempDir; }
		}

		public bool IsRecording
		{
			get { return mProjectManager.ActiveProject.IsRecording; }
		}

		public IEnumerable<IPVD2ProjectAnnotation> Annotations
		{
			get { return mProjectManager.ActiveProject.Annotations; }
		}

		public IPVD2ProjectAnnotation SelectedAnnotation
		{
			get { return mProjectManager.ActiveProject.SelectedAnnotation; }
			set { mProjectManager.ActiveProject.SelectedAnnotation = value; }
		}

		public IDBClip SelectedClip
		{
			get { return mProjectManager.ActiveProject.SelectedClip; }
			set { mProjectManager.ActiveProject.SelectedClip = value; }
		}

		public string LastSaveFilename
		{
			get { return mProjectManager.ActiveProject.LastSaveFilename; }
			set { mProjectManager.ActiveProject.LastSaveFilename = value; }
		}

		public IEnumerable<uint> CollapsedProfileThreads
		{
			get { return mProjectManager.ActiveProject.CollapsedProfileThreads; }
			set { mProjectManager.ActiveProject.CollapsedProfileThreads = value; }
		}

		public IEnumerable<ProfileDatasetEventId> HiddenProfileEvents
		{
			get { return mProjectManager.ActiveProject.HiddenProfileEvents; }
			set { mProjectManager.ActiveProject.HiddenProfileEvents = value; }
		}

		public DateTime CreationDate
		{
			get { return mProjectManager.ActiveProject.CreationDate; }
		}

		public void ActivateClip(IDBClip inClip)
		{
			mProjectManager.ActiveProject.ActivateClip(inClip);
		}

		public void SetClipName(IDBClip inClip, string inName)
		{
			mProjectManager.ActiveProject.SetClipName(inClip, inName);
		}

		public void RemoveClip(IDBClip inClip)
		{
			mProjectManager.ActiveProject.RemoveClip(inClip);
		}

		public void CreateAnnotation(string inName, string inDescription)
		{
			mProjectManager.ActiveProject.CreateAnnotation(inName, inDescription);
		}

		public void RemoveAnnotation(IPVD2ProjectAnnotation inAnnotation)
		{
			mProjectManager.ActiveProject.RemoveAnnotation(inAnnotation);
		}

		public void ActivateAnnotation(IPVD2ProjectAnnotation inAnnotation)
		{
			mProjectManager.ActiveProject.ActivateAnnotation(inAnnotation);
		}

		public void ShowAllObjects()
		{
			mProjectManager.ActiveProject.ShowAllObjects();
		}

		public void HideAllObjects()
		{
			mProjectManager.ActiveProject.HideAllObjects();
		}

		public void ShowSelectedObjects()
		{
			mProjectManager.ActiveProject.ShowSelectedObjects();
		}

		public void HideSelectedObjects()
		{
			mProjectManager.ActiveProject.HideSelectedObjects();
		}

		public void ShowSelectedObjects(IEnumerable<IObjectReference> inSelectedObjects)
		{
			mProjectManager.ActiveProject.ShowSelectedObjects(inSelectedObjects);
		}

		public void HideSelectedObjects(IEnumerable<IObjectReference> inSelectedObjects)
		{
			mProjectManager.ActiveProject.HideSelectedObjects(inSelectedObjects);
		}

		public void SplitContextClipAtCurrentFrame(string inFirstClipName, string inSecondClipName)
		{
			mProjectManager.ActiveProject.SplitContextClipAtCurrentFrame(inFirstClipName, inSecondClipName);
		}

		public void TrimContextClip(long inStartFrame, long inEndFrame)
		{
			mProjectManager.ActiveProject.TrimContextClip(inStartFrame, inEndFrame);
		}

		public void TrimContextClipToStartFromCurrentFrame()
		{
			mProjectManager.ActiveProject.TrimContextClipToStartFromCurrentFrame();
		}

		public void TrimContextClipToEndFromCurrentFrame()
		{
			mProjectManager.ActiveProject.TrimContextClipToEndFromCurrentFrame();
		}

		public void Save(string inFilename)
		{
			mProjectManager.ActiveProject.Save(inFilename);
		}

		public void SaveClip(IDBClip inClip, string inFilename)
		{
			mProjectManager.ActiveProject.SaveClip(inClip, inFilename);
		}

		#endregion
		#region IDBContext Members

		/// <summary>
		/// These go one step further, through ActiveProject.Context; only Camera and
		/// ActiveUserCamera test Context for null, and none of them test ActiveProject.
		/// </summary>
		public IObjectFrameDB DB
		{
			get { return mProjectManager.ActiveProject.Context.DB; }
		}

		public IDBClip Clip
		{
			get { return mProjectManager.ActiveProject.Context.Clip; }
		}

		public IEnumerable<IQueryObject> OngoingQueries
		{
			get { return mProjectManager.ActiveProject.Context.OngoingQueries; }
		}

		public IEnumerable<IObjectReference> SelectedObjects
		{
			get { return mProjectManager.ActiveProject.Context.SelectedObjects; }
			set { mProjectManager.ActiveProject.Context.SelectedObjects = value; }
		}

		public float[] Camera
		{
			get 
			{ 
				// With no context the getter returns a new zero-length array and the setter drops
				// the value, so callers must cope with an empty camera array.
				if (mProjectManager.ActiveProject.Context != null) 
					return mProjectManager.ActiveProject.Context.Camera;
				return new float[0];
			}
			set
			{
				if (mProjectManager.ActiveProject.Context != null)
					mProjectManager.ActiveProject.Context.Camera = value;
			}
		}

		public string ActiveUserCamera
		{
			get
			{
				// Returns an empty string when there is no context.
				if (mProjectManager.ActiveProject.Context != null)
					return mProjectManager.ActiveProject.Context.ActiveUserCamera;
				return "";
			}
			set { mProjectManager.ActiveProject.Context.ActiveUserCamera = value; }
		}

		public string InspectedProperty
		{
			get { return mProjectManager.ActiveProject.Context.InspectedProperty; }
			set { mProjectManager.ActiveProject.Context.InspectedProperty = value; }
		}

		public IObjectReference InspectedObject
		{
			get { return mProjectManager.ActiveProject.Context.InspectedObject; }
			set { mProjectManager.ActiveProject.Context.InspectedObject = value; }
		}

		public void UpdateOngoingQueries()
		{
			mProjectManager.ActiveProject.Context.UpdateOngoingQueries();
		}


		#endregion
	}
}
