/*
 * Provides the public factory that exposes the internal project manager only through
 * IPVD2ProjectManager. Also defines two plain holders: a named command with a tooltip and a
 * callback, and the bundle of services and settings used to build the application.
 */
using ObjectFrameDBNet;
using PVD2Model.Util;

namespace PVD2Model
{
	public static class PVD2ProjectManagerImpl
	{
		/// <summary>
		/// The concrete manager type stays internal to the Implementation namespace; outside code
		/// gets it only through Create.
		/// </summary>
		static IPVD2ProjectManager DoCreate(PVD2ProjectManagerArgs inArgs)
		{
			return new Implementation.PVD2ProjectManager(inArgs);
		}
		public static IPVD2ProjectManager Create(PVD2ProjectManagerArgs inArgs)
		{
			return DoCreate(inArgs);
		}
	}
	
	public class DynamicCommand
	{
		public readonly string Name;
		public readonly string ToolTip;
		public readonly EmptyCallback Handler;
		/// <summary>
		/// Stores name, tooltip and handler as given, with no checks.
		/// </summary>
		public DynamicCommand(string inName, string inToolTip, EmptyCallback inHandler)
		{
			Name = inName;
			ToolTip = inToolTip;
			Handler = inHandler;
		}
	}

	public class PVD2AppArgs
	{

		public readonly IAppLog mLogger;
		public readonly IAppUI mUI;
		public readonly IBatchingEventSystem mSystem;
		public readonly IProjectAppInterface mProjectAppInterface;
		public readonly IPVD2AppEvents mAppEvents;
		public readonly string mTempDir;
		public readonly int mDBPagesInMemory = 4;
		/// <summary>
		/// Every field is readonly, so the values passed here are fixed for the life of the object.
		/// </summary>
		public PVD2AppArgs(IAppLog inLogger, IAppUI inUI, IBatchingEventSystem inSystem, IProjectAppInterface inProjectAppInterface,
			IPVD2AppEvents inAppEvents, string inTempDir, int inDBPagesInMemory)
		{
			mLogger = inLogger;
			mUI = inUI;
			mSystem = inSystem;
			mProjectAppInterface = inProjectAppInterface;
			mAppEvents = inAppEvents;
			mTempDir = inTempDir;
			mDBPagesInMemory = inDBPagesInMemory;
		}
	}
}
