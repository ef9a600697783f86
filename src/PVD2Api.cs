using System;
using System.Linq;


using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model
{
    //These are a set of bulk queries, designed to support the client.  These should 
    //probably be moved off to another interface.
    public struct FrameQueryResult
    {
        public readonly string[] Columns;
        public readonly double[] Data;
        public FrameQueryResult(string[] c, double[] d)
        {
            Columns = c;
            Data = d;
        }
    }

    
    //Any non-duplicated argument from the PVD2Project object to its parent project manager.
    public class PVD2ProjectArgs
    {
        //A name to display in the project UI window
        public readonly string mTitle;
        //A possibly subtly different name to display in the project menu.
        public readonly string mMenuTitle;
        public readonly IPVD2ProjectEvents mEvents;
        //Don't launch events directly, use this.
        public readonly IEventLauncher mLauncher;
        public readonly IBatchingEventSystem mSystem;
        public readonly IAppLog mLogger;
        public readonly string mTempDir;
        public readonly string mProjectDir;
        //Hook back into the main application
        public readonly IProjectAppInterface mProjectAppInterface;
        //May be null, in which case you will be strongly tied to serializing into OFDB format.
        public readonly IPVD2CustomPropertyProvider mPropertyProvider;

        /// <summary>
        /// Overwritten by every constructor; the initialiser only shows the default callers pass.
        /// </summary>
        public readonly int mDBPagesInMemory = 4;
        public readonly DateTime mCreationDate = DateTime.Now;

        //Backwards compatibility constructor
        public PVD2ProjectArgs(string inTitle
            , string inMenuTitle
            , IPVD2ProjectEvents events
            , IEventLauncher launcher
            , IBatchingEventSystem system
            , IAppLog logger
            , string inTempDir
            , IProjectAppInterface projectAppInterface
            , IPVD2CustomPropertyProvider inPropertyProvider
            , int DBPagesInMemory)
            : this ( inTitle, inMenuTitle, events, launcher, system, logger, inTempDir
            , projectAppInterface, inPropertyProvider, DBPagesInMemory
            , DateTime.Now, ""){ }

        public PVD2ProjectArgs(string inTitle
            , string inMenuTitle
            , IPVD2ProjectEvents events
            , IEventLauncher launcher
            , IBatchingEventSystem system
            , IAppLog logger
            , string inTempDir
            , IProjectAppInterface projectAppInterface
            , IPVD2CustomPropertyProvider inPropertyProvider
            , int DBPagesInMemory
            , DateTime inCreationDate
            , string inProjectDir)
        {
            mTitle = inTitle;
            mMenuTitle = inMenuTitle;
            mEvents = events;
            mLauncher = launcher;
            mSystem = system;
            mLogger = logger;
            mProjectAppInterface = projectAppInterface;
            mPropertyProvider = inPropertyProvider;
            mDBPagesInMemory = DBPagesInMemory;
            mTempDir = inTempDir;
            mCreationDate = inCreationDate;
            mProjectDir = inProjectDir;
        }
    }

    //The project interface is the only way to create a project.
    public static class PVD2ProjectImpl
    {
        public static IPVD2Project Create(PVD2ProjectArgs inArgs)
        {
            return DoCreate(inArgs);
        }

        public static IPVD2Project Create(PVD2ProjectArgs inArgs, AsyncLoader inLoader)
        {
            return DoCreate(inArgs, inLoader);
        }

        public static IPVD2Project Create(PVD2ProjectArgs inArgs, IObjectFrameDBNet inDB)
        {
            return DoCreate(inArgs, inDB);
        }

        public static IPVD2Project CreateFromOFDBFile(PVD2ProjectArgs inArgs, string inFilename)
        {
            return DoCreateFromOFDBFile(inArgs, inFilename);
        }
        public static IPVD2Project CreateFromProjectFile(PVD2ProjectArgs inArgs, string inFilename)
        {
            return DoCreateFromProjectFile(inArgs, inFilename);
        }



        static IPVD2Project DoCreate(PVD2ProjectArgs inArgs)
        {
            return new PVD2Model.Implementation.PVD2Project(inArgs);
        }
        static IPVD2Project DoCreate(PVD2ProjectArgs inArgs, AsyncLoader inLoader)
        {
            return new PVD2Model.Implementation.PVD2Project(inArgs, inLoader);
        }
        static IPVD2Project DoCreate(PVD2ProjectArgs inArgs, IObjectFrameDBNet inDB)
        {
            return new PVD2Model.Implementation.PVD2Project(inArgs, inDB);
        }
        static IPVD2Project DoCreateFromOFDBFile(PVD2ProjectArgs inArgs, string inFilename)
        {
            // The trailing true picks the OFDB-file overload over the project-file one, which
            // shares the same argument types.
            return new PVD2Model.Implementation.PVD2Project(inArgs, inFilename, true);
        }

        static IPVD2Project DoCreateFromProjectFile(PVD2ProjectArgs inArgs, string inFilename)
        {
            return new PVD2Model.Implementation.PVD2Project(inArgs, inFilename);
        }

    }

    //Encapsulates externally provided functionality that will be used to configure a 
    //project manager instance.  This is basically a grab-bag of everything you need to open
    //an individual project.
    public class PVD2ProjectManagerArgs
    {
        public readonly IPVD2ProjectManagerEvents mEvents;
        //Don't launch events directly, use this.
        //Callbacks are event oriented, but we need a shared time to actually invoke the callbacks
        //to batch up events.
        public readonly IEventLauncher mLauncher;
        public readonly IBatchingEventSystem mSystem;
        public readonly IAppLog mLogger;
        public readonly string mTempDir;
        //Hook back into the main application
        public readonly IProjectAppInterface mProjectAppInterface;

        public readonly int mDBPagesInMemory = 4;
        public PVD2ProjectManagerArgs(IPVD2ProjectManagerEvents events
            , IEventLauncher launcher
            , IBatchingEventSystem system
            , IAppLog logger
            , string inTempDir
            , IProjectAppInterface projectAppInterface
            , int DBPagesInMemory)
        {
            mEvents = events;
            mLauncher = launcher;
            mSystem = system;
            mLogger = logger;
            mProjectAppInterface = projectAppInterface;
            mDBPagesInMemory = DBPagesInMemory;
            mTempDir = inTempDir;
        }
    }
}
