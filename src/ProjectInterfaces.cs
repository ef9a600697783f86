/*
 * Defines the project-level contracts. An IPVD2Project owns its clips, loader and the IDBContext
 * of the active clip, along with viewer state such as watched and hidden objects, annotations and
 * play state. IPVD2App inherits the project manager, project and context interfaces, so callers
 * can reach the active project and context straight from the app, as example/Program.cs does with
 * Clip, DB and Save. The app also holds the log, the event system and the named dynamic commands
 * that scripts register and call.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;

namespace PVD2Model
{
	/// <summary>
	/// Stopped is the zero value: a new project is not playing.
	/// </summary>
	public enum EPlayState
	{
		Stopped = 0,
		Playing,
		PlayingBackwards,
		Recording,
		StoppedRecording,
	}

	/// <summary>
	/// Holds a database for the duration of a using block; a live loader stays locked until
	/// Dispose.
	/// </summary>
	public interface IRecordingDBLocker : IDisposable
	{
		/// <summary>
		/// Read the database only inside the using block; after Dispose the lock is released.
		/// </summary>
		IObjectFrameDBNet DB { get; }
	}

	public interface IDBLoaderManager
	{
		void ToggleLoadingPause();
		bool IsLoadingPaused { get; }
		void CancelLoading();
		/// <summary>
		/// Has both a getter and a setter, so a host can replace the callback after loading has
		/// started.
		/// </summary>
		EmptyCallback DisconnectCallback { get; set; }
	}

	public interface IPVD2ProjectAnnotation
	{
	}

	/// <summary>
	/// The viewer state of one clip.
	/// </summary>
	public interface IDBContext
	{
		IObjectFrameDB DB { get; }
		IDBClip Clip { get; }
		IEnumerable<IQueryObject> OngoingQueries { get; }
		IEnumerable<IObjectReference> SelectedObjects { get; set; }
		float[] Camera { get; set; }
		string ActiveUserCamera { get; set; }
		string InspectedProperty { get; set; }
		IObjectReference InspectedObject { get; set; }
		void UpdateOngoingQueries();
	}

	public interface IPVD2Project
	{
		IDBLoaderManager Loader { get; }
		IDBContext Context { get; }
		/// <summary>
		/// The caller owns the returned locker and must dispose it to release a live loader.
		/// </summary>
		IRecordingDBLocker GetActiveDB();
		IEnumerable<IDBClip> Clips { get; }
		IDBClip RecordingClip { get; }
		bool Dirty { get; }
		string Title { get; set; }
		string MenuTitle { get; set; }
		IEnumerable<IObjectReference> WatchedObjects { get; set; }
		IEnumerable<IObjectReference> HiddenObjects { get; set; }
		IEnumerable<string> WatchedProperties { get; set; }
		EPlayState PlayState { get; set; }
		/// <summary>
		/// Has no setter; it changes only as a side effect of setting PlayState.
		/// </summary>
		EPlayState PreviousPlayState { get; }
		string FullTempDir { get; }
		bool IsRecording { get; }
		IEnumerable<IPVD2ProjectAnnotation> Annotations { get; }
		IPVD2ProjectAnnotation SelectedAnnotation { get; set; }
		IDBClip SelectedClip { get; set; }
		string LastSaveFilename { get; set; }
		IEnumerable<uint> CollapsedProfileThreads { get; set; }
		IEnumerable<ProfileDatasetEventId> HiddenProfileEvents { get; set; }
		DateTime CreationDate { get; }
		void ActivateClip( IDBClip inClip );
		void SetClipName( IDBClip inClip, string inName );
		void RemoveClip( IDBClip inClip );
		void CreateAnnotation( string inName, string inDescription );
		void RemoveAnnotation( IPVD2ProjectAnnotation inAnnotation );
		void ActivateAnnotation( IPVD2ProjectAnnotation inAnnotation );
		void ShowAllObjects();
		void HideAllObjects();
		void ShowSelectedObjects();
		void HideSelectedObjects();
		void ShowSelectedObjects( IEnumerable<IObjectReference> inSelectedObjects );
		void HideSelectedObjects( IEnumerable<IObjectReference> inSelectedObjects );
		/// <summary>
		/// Takes a name for each of the two clips that result from the split at the current frame.
		/// </summary>
		void SplitContextClipAtCurrentFrame( string inFirstClipName, string inSecondClipName );
		void TrimContextClip( long inStartFrame, long inEndFrame );
		void TrimContextClipToStartFromCurrentFrame();
		void TrimContextClipToEndFromCurrentFrame();
		void Save( string inFilename );
		/// <summary>
		/// Unlike Save, which writes the whole project, this writes the one clip given.
		/// </summary>
		void SaveClip( IDBClip inClip, string inFilename );
	}

	/// <summary>
	/// The application object: its own members, and the project manager, active project and
	/// active context members it passes through.
	/// </summary>
	public interface IPVD2App : IPVD2ProjectManager, IPVD2Project, IDBContext, IDisposable
	{
		IAppLog Logger { get; }
		IBatchingEventSystem EventSystem { get; }
		IPVD2ProjectManager ProjectManager { get; }
		IAppUI UI { get; set; }
		IEnumerable<DynamicCommand> DynamicCommands { get; }
		IPVD2AppEvents AppEvents { get; }
		void SetDynamicCommand( string inName, string inToolTip, EmptyCallback inHandler );
		/// <summary>
		/// Runs a command registered earlier under this exact name through SetDynamicCommand;
		/// example/Program.cs registers its commands through ScriptExtensions first.
		/// </summary>
		void CallDynamicCommand( string inName );
	}
}
