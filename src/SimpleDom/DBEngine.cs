/*
 * Moves the database's current event and frame and steps playback one frame at a time. Both
 * setters do nothing without a valid database; otherwise they seek, then clear cached database
 * info and tell the application interface about the seek.
 */
using System;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	public class DBEngine : DBEngineBase
	{
		public DBEngine( IAppLog inApp, IDBApplicationInterface inAppInterface, IPVD2CustomPropertyProvider inProvider)
			: base( inApp, inAppInterface, inProvider ){}
		
		public DBEngine( IObjectFrameDBNet inDB, IAppLog inApp, IDBApplicationInterface inAppInterface, IPVD2CustomPropertyProvider inProvider)
			: base( inDB, inApp, inAppInterface, inProvider ){}
		
		void DatabaseSeeked(string inLogLevel, Int64 inValue)
		{
			clearCachedDBInfo();
			if ( AppInterface != null ) AppInterface.DBSeeked();
		}

		public override Int64 CurrentEvent
		{
			get
			{
				return DB.CurrentEvent;
			}
			set
			{
				if ( DB.HasValidDatabase )
				{
					DB.CurrentEvent = value;
					DatabaseSeeked( AppLogMessageLevel.Seek, value );
				}
			}
		}
		public override Int64 CurrentFrame
		{
			get
			{
				return DB.CurrentFrame;
			}
			set
			{
				if ( DB.HasValidDatabase )
				{
					DB.CurrentFrame = value;
					DatabaseSeeked( AppLogMessageLevel.SeekToFrame, value );
				}
			}
		}
		/// <summary>
		/// Returns false when there is no later frame event or when it equals the current one. The
		/// result is still written back in those cases, which triggers a seek notification.
		/// </summary>
		bool DoNextFrame()
		{
			Int64 currentEvent = CurrentEvent;
			SBoolLongLongResult result = DB.FindNextFrameEvent( currentEvent );
			if ( result.m_Valid )
			{
				if ( result.m_Result != DB.CurrentEvent ) CurrentEvent = result.m_Result;
				else
				{
					CurrentEvent = result.m_Result;
					return false;
				}
			}
			else
			{
				CurrentEvent = result.m_Result;
				return false;
			}
			return true;
		}
		public override void NextFrame()
		{
			DoNextFrame();

		}
		public override void PlaybackNextFrame()
		{
			Int64 currentFrame = CurrentFrame;
			Int64 frameCount = FrameCount;
			if ( !DoNextFrame() )
			{
				AppInterface.StopPlayback();
			}
		}

		public override void PreviousFrame()
		{
			Int64 currentFrame = DB.CurrentFrame;
			if ( currentFrame != 0 )
			{
				--currentFrame;
				CurrentFrame = currentFrame;
			}
			// Also reached when already on frame 0: from frame 1 it seeks to 0 and stops; from
			// frame 0 it only stops.
			if ( currentFrame == 0 ) AppInterface.StopPlayback();
		}

	}
}
