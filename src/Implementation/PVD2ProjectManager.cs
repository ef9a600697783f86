/*
 * Keeps a list of opened profiling projects and, separately, one active project, which need not be
 * in that list: the constructor creates an untitled active project that is never added. Each
 * OpenProject overload builds project arguments from the manager's shared event system, launcher,
 * logger and temp directory, creates the project and hands it to InternalAddProject, which makes
 * it active and appends it. Switching the active project freezes the old one, disposes it if it is
 * not listed, and thaws the new one. Custom properties, general or per class name, are pushed to
 * the active project and announced through an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using ObjectFrameDBNet;

using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{
	internal class PVD2ProjectManager : IPVD2ProjectManager, IPVD2CustomPropertyProvider, IDisposable
	{
		/// <summary>
		/// Returns a projection instead of the List itself, so callers cannot cast it back and
		/// mutate it; enumeration still reads the live list.
		/// </summary>
		public IEnumerable<IPVD2Project> Projects { get { return mProjects.Select(item=>item); } }
		public IPVD2Project ActiveProject
		{
			get { return mActiveProject; }
			set
			{
				// The batcher groups the events fired below, and leaving early through return
				// still disposes it, because it is inside a using block.
				using (new ScopedEventBatcher(mSystem))
				{
					if (object.Equals(value, mActiveProject))
					{
						return;
					}
					// When the outgoing project has no meaningful active user camera,
					// StoreCameraTransform is fired on the immediate launcher, so it is delivered
					// at once instead of being held by the batcher, while the old project is still
					// active.
					if (mActiveProject != null && mActiveProject.Context != null && !mActiveProject.Context.ActiveUserCamera.IsMeaningful())
					{
						mEvents.StoreCameraTransform.Fire(mSystem.ImmediateEventLauncher);
					}
					if (mActiveProject != null)
					{
						mActiveProject.Freeze();
					}
					
					// A project that is not in mProjects, such as the untitled one the constructor
					// makes, is referenced only here, so it is disposed when it is replaced;
					// listed projects are only frozen.
					bool mustCloseOldActiveProject = mActiveProject != null && !mProjects.Contains(mActiveProject);
					if (mustCloseOldActiveProject)
					{
						mActiveProject.Dispose();
					}

					// The cast accepts a PVD2Project or null; any other IPVD2Project
					// implementation throws InvalidCastException.
					mActiveProject = (PVD2Project)value;
					if (mActiveProject != null)
					{
						mActiveProject.Thaw();
					}
					mEvents.ActiveProjectChanged.Fire(mLauncher);
					// After the switch, every project property event is fired on the manager's
					// events as well, not only ActiveProjectChanged.
					PVD2Project.FireAllPropertyEvents(mEvents, mLauncher);
				}
			}
		}
		public IPVD2ProjectManagerEvents ProjectManagerEvents { get { return mEvents; } }

		/// <summary>
		/// Projects opened through OpenProject; the active project may or may not be one of them.
		/// </summary>
		private List<PVD2Project> mProjects = new List<PVD2Project>();
		private PVD2Project mActiveProject;
		private IBatchingEventSystem mSystem;
		private IEventLauncher mLauncher;
		private IPVD2ProjectManagerEvents mEvents;
		private string mTempDir;
		public string TempDir { get { return mTempDir; } set { mTempDir = value; } }
		private int mDBPagesInMemory;
		public int DBPagesInMemory { get { return mDBPagesInMemory; } }
		private IAppLog mLogger;
		public IAppLog Log { get { return mLogger; } }

		private IProjectAppInterface mAppInterface;
		private List<KeyValuePair<string, IPropertyAccessor>> mGenericCustomProperties = new List<KeyValuePair<string, IPropertyAccessor>>();
		private Dictionary<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>> mSpecificCustomProperties = new Dictionary<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>();
		public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GeneralCustomProperties { get { return mGenericCustomProperties; } }
		public IEnumerable<KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>> SpecificCustomProperties { get { return mSpecificCustomProperties; } }
		/// <summary>
		/// For a class name with no entry, returns a new empty list that is not stored, so adding
		/// to it registers nothing.
		/// </summary>
		public IEnumerable<KeyValuePair<string, IPropertyAccessor>> GetSpecificCustomProperties(SFullClassName inTypeName)
		{
			IEnumerable<KeyValuePair<string,IPropertyAccessor>> theRet;
			if (!mSpecificCustomProperties.TryGetValue(inTypeName, out theRet))
			{
				theRet = new List<KeyValuePair<string,IPropertyAccessor>>();
			}
			return theRet;
		}
		
		private FileLoaderFactory mFileLoaderFactory;
		public FileLoaderFactory FileLoaderFactory { get { return mFileLoaderFactory; } }

		public PVD2ProjectManager(PVD2ProjectManagerArgs inArgs)
		{
			mSystem = inArgs.mSystem;
			mLauncher = inArgs.mLauncher;
			mEvents = inArgs.mEvents;
			mTempDir = inArgs.mTempDir;
			mDBPagesInMemory = inArgs.mDBPagesInMemory;
			mLogger = inArgs.mLogger;
			mAppInterface = inArgs.mProjectAppInterface;
		
			//This creates an untitled project.
			mActiveProject = new PVD2Project(CreateProjectArgs("", ""));
			// The file loader factory uses the same temp directory; OpenProject with a filename
			// needs it to classify files.
			mFileLoaderFactory = FileLoaderFactoryImpl.CreateFileLoaderFactory(mTempDir);
		}

		/// <summary>
		/// The project is made active before it is appended, so ActiveProjectChanged fires before
		/// ProjectsChanged.
		/// </summary>
		void InternalAddProject(PVD2Project inProject)
		{
			ActiveProject = inProject;
			mProjects.Add(inProject);
			mEvents.ProjectsChanged.Fire(mLauncher);
		}

		private PVD2ProjectArgs CreateProjectArgs(string inTitle, string inMenuTitle)
		{
			// Uses the current time, the manager's temp directory and an empty project directory.
			return CreateProjectArgs(inTitle, inMenuTitle, System.DateTime.Now, mTempDir, "");
		}

		private PVD2ProjectArgs CreateProjectArgs(string inTitle, string inMenuTitle, System.DateTime inCreationDate, string inTempDir, string inProjectDir)
		{
			return new PVD2ProjectArgs(inTitle, inMenuTitle, mEvents, mLauncher, mSystem, mLogger, inTempDir, mAppInterface, this, mDBPagesInMemory, inCreationDate, inProjectDir);
		}

		public void OpenProject(string inFilename, string inTitle, string inMenuTitle)
		{
			using (new ScopedEventBatcher(mSystem))
			{
				var theType = FileTypes.Unknown;
				// A missing file raises a plain Exception, not FileNotFoundException.
				if (!File.Exists(inFilename))
				{
					throw new Exception("File doesn't exist");
				}
				//Do some simple sanity checks on the file.
				FileInfo theInfo = new FileInfo(inFilename);
				var theLength = theInfo.Length;

				using (var theFile = new FileStream(inFilename, FileMode.Open, FileAccess.Read))
				{
					// The first four bytes, read as an unsigned int in the machine's byte order,
					// select the file type. A file shorter than four bytes leaves the unread bytes
					// of the new buffer at zero.
					byte[] theIntData = new byte[4];
					theFile.Read(theIntData, 0, 4);
					uint theFileType = System.BitConverter.ToUInt32(theIntData, 0);
					theType = mFileLoaderFactory.GetFileType(theFileType);
				}
				
				PVD2Project theProject = null;
				var theArgs = CreateProjectArgs(inTitle, inMenuTitle);
				// default is listed first but, as in any C# switch, is taken only when no case
				// matches. Stream files are rejected, so callers must convert them before calling
				// this.
				switch (theType)
				{
				default:
					throw new Exception("Unrecognized file type");
				case FileTypes.OFDB:
					theProject = (PVD2Project)PVD2ProjectImpl.CreateFromOFDBFile(theArgs, inFilename);
					break;
				case FileTypes.Project:
					theProject = (PVD2Project)PVD2ProjectImpl.CreateFromProjectFile(theArgs, inFilename);
					break;
				case FileTypes.Stream:
					throw new Exception("Project managers don't handle the stream types, pre-convert data before you get here");
				}
				// Reached only for OFDB and Project files; the surrounding batcher also groups the
				// events that InternalAddProject fires.
				InternalAddProject(theProject);
			}
		}

		/// <summary>
		/// Unlike the other two overloads, this one opens no event batcher of its own.
		/// </summary>
		public void OpenProject(IObjectFrameDBNet inDb, string inTitle, string inMenuTitle)
		{
			PVD2ProjectArgs theArgs = CreateProjectArgs(inTitle, inMenuTitle);
			PVD2Project theProject = (PVD2Project)PVD2ProjectImpl.Create(theArgs,inDb);
			InternalAddProject(theProject);
		}
		public void OpenProject(AsyncLoader inLoader, DateTime inCreationDate, string inTempDir, string inProjectDir)
		{
			using (new ScopedEventBatcher(mSystem))
			{
				string theRemoteConnection = inLoader.RemoteConnectionName;
				String theTitle = "";
				String theMenuTitle = "";
				// With a remote connection name such as "host1", the title becomes "host1" and the
				// menu title "host1 - PVD2"; otherwise both stay empty.
				if (theRemoteConnection.IsMeaningful())
				{
					theTitle = theRemoteConnection;
					theMenuTitle = string.Format("{0} - PVD2", theTitle);
				}
				PVD2ProjectArgs theArgs = CreateProjectArgs(theMenuTitle, theTitle, inCreationDate, inTempDir, inProjectDir);
				PVD2Project theProject = (PVD2Project)PVD2ProjectImpl.Create(theArgs, inLoader);
				InternalAddProject(theProject);
			}
		}
		public void CloseProject(IPVD2Project inProject)
		{
			using (new ScopedEventBatcher(mSystem))
			{
				PVD2Project thePvdProject = (PVD2Project)inProject;
				// The active project must first be replaced through ActiveProject before it can be
				// closed.
				if (object.Equals(thePvdProject, mActiveProject))
				{
					throw new Exception("Cannot close the active project");
				}
				// A project that is not in the list is still disposed, but ProjectsChanged fires
				// only when the list actually shrank.
				bool theRemoved = mProjects.Contains(thePvdProject);
				if (theRemoved)
				{
					mProjects.Remove(thePvdProject);
				}
				thePvdProject.Dispose();
				if (theRemoved)
				{
					mEvents.ProjectsChanged.Fire(mLauncher);
				}
			}
		}

		public void AddCustomProperty(String inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			// Wraps the delegate in CallDelegate, so its exceptions are logged and its result is
			// marshalled to inType.
			UnsafeAddCustomProperty(inName, inType, inObj => CallDelegate(inObj, inDelegate, inType, inName));
		}

		/// <summary>
		/// Unlike AddCustomProperty, stores the delegate as given, without CallDelegate's logging
		/// and marshalling.
		/// </summary>
		public void UnsafeAddCustomProperty(String inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			IPropertyAccessor theProperty = new CustomPropertyType(inType, inDelegate, inName);
			DBEngineBase.AddOrOverrideItem(mGenericCustomProperties, new KeyValuePair<string, IPropertyAccessor>(inName, theProperty));
			OnCustomPropertyChanged();
		}

		public void AddCustomProperty(SFullClassName inTypeName, String inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			UnsafeAddCustomProperty(inTypeName, inName, inType, inObj => CallDelegate(inObj, inDelegate, inType, inName));
		}
		public void UnsafeAddCustomProperty(SFullClassName inTypeName, String inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate)
		{
			IEnumerable<KeyValuePair<string, IPropertyAccessor>> theProperties;
			// The per-class list is created and stored on first use. The cast below depends on
			// every stored value being a List, which holds because this method is the only one
			// that adds entries.
			if (!mSpecificCustomProperties.TryGetValue(inTypeName, out theProperties))
			{
				theProperties = new List<KeyValuePair<string, IPropertyAccessor>>();
				mSpecificCustomProperties[inTypeName] = theProperties;
			}
			List<KeyValuePair<string, IPropertyAccessor>> theList = (List<KeyValuePair<string, IPropertyAccessor>>)theProperties;
			IPropertyAccessor theProperty = new CustomPropertyType(inType, inDelegate, inName);
			DBEngineBase.AddOrOverrideItem(theList, new KeyValuePair<string, IPropertyAccessor>(inName, theProperty));
			OnCustomPropertyChanged();
		}

		public void Dispose()
		{
			// Clearing ActiveProject first disposes an unlisted active project and makes a listed
			// one closable, since CloseProject refuses to close the active project.
			ActiveProject = null;
			// Each CloseProject call removes mProjects[0], so the loop ends once the list is
			// empty.
			while (mProjects.Count > 0)
			{
				CloseProject(mProjects[0]);
			}
		}

		/// <summary>
		/// Only the active project is synced here; the other listed projects are not updated by
		/// this call.
		/// </summary>
		private void OnCustomPropertyChanged()
		{
			if (mActiveProject != null)
			{
				mActiveProject.SyncCustomProperties();
			}
			mEvents.CustomPropertiesChanged.Fire(mLauncher);
		}

		/// <summary>
		/// If the delegate throws, the error and the exception are logged and null is marshalled in
		/// its place, so the failure does not reach the caller.
		/// </summary>
		private object CallDelegate(IDBObject inObject, SingleArgDelegateWithReturn<object, IDBObject> inDelegate, EExtendedPropertyType inType, string inName)
		{
			object theRetType = null;
			try
			{
				theRetType = inDelegate(inObject);
			}
			catch (Exception e)
			{
				mLogger.Log(string.Format("Error getting property {0}", inName), AppLogMessageLevel.Error);
				mLogger.Log(e, AppLogMessageLevel.Error);
			}
			return Marshalling.MarshalTo(theRetType, inType, inObject.DB);
		}
	}
}
