/*
 * Exercises the project model against small captures: opening a database or a saved file as a
 * project, saving and reopening it, splitting, trimming and removing clips, and annotations that
 * record and restore the view. It also covers hiding and showing objects and switching the active
 * project. Each test builds its own disposable Host, opens data files through it and drives the
 * returned IPVD2App. In the t1 data the Step property tracks the source frame, so reading it shows
 * which source frame a clip's local frame maps to. Handle lists are compared sorted, so the order
 * in which the app returns objects does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.Implementation;
using PVD2Model.SimpleDom;
using Xunit;

namespace PVD2Model.Tests
{
	/// <summary>
	/// Projects over tests/Data/t1-steps.ofdb: a root (1) with a child (2) and grandchild (3), a
	/// lone body (4); object 2's Step equals the frame number in frames 1 to 6.
	/// </summary>
	public class ProjectTests
	{
		/// <summary>
		/// Builds a bare reference from a handle number; it is only resolved when realized against
		/// a database, as Step does.
		/// </summary>
		internal static IObjectReference Ref(int inHandle)
		{
			return new CDBObjectBaseReference(new SObjectHandle(inHandle));
		}

		internal static int[] Handles(IEnumerable<IObjectReference> inRefs)
		{
			// Sorts the handle numbers so that assertions compare sets of objects.
			return inRefs.Select(r => r.Handle.m_Handle).OrderBy(h => h).ToArray();
		}

		internal static int Step(IPVD2App inApp, int inHandle)
		{
			// Resolves the reference in the app's current database at its current frame, so the
			// result depends on the active clip and CurrentFrame; in the unsplit t1 clip frame 5
			// reads 5.
			return Convert.ToInt32(Ref(inHandle).Realize(inApp.DB).GetPropertyValue("Step"));
		}

		static PVD2ProjectAnnotation Annotation(IPVD2App inApp, string inName)
		{
			// Single throws if no annotation or more than one has the name, so each test gives its
			// annotations distinct names.
			return inApp.Annotations.Cast<PVD2ProjectAnnotation>().Single(a => a.Name == inName);
		}

		static void AnnotateAt(IPVD2App inApp, long inFrame, string inName)
		{
			// The annotation captures the current frame, so the frame must be set before
			// CreateAnnotation.
			inApp.DB.CurrentFrame = inFrame;
			inApp.CreateAnnotation(inName, "");
		}

		[Fact]
		public void DatabaseInMemoryIsSavedIntoTheProjectFolderAsTheClipStream()
		{
			using (var host = new Host())
			{
				var app = host.App;
				// The database is built in memory from the data file rather than opened as a file,
				// so the stream found below can only come from the project writing it out.
				var db = ObjectFrameDBNetImpl.CreateObjectFrameDB(host.TempDir, 4, Host.DataFile("t1-steps.ofdb"));
				app.OpenProject(db, "memory", "memory menu");
				var project = app.ActiveProject;
				var clip = app.Clips.Single();
				Assert.Equal("Clip 01", clip.Name);
				// Seven frames, numbered 0 to 6.
				Assert.Equal(7, clip.FrameCount);
				Assert.Equal(18, clip.EventCount);
				// Single also checks that exactly one .pxd2 stream was written into the project's
				// temporary folder.
				string stream = Directory.GetFiles(project.FullTempDir, "*.pxd2").Single();
				using (var saved = ObjectFrameDBNetImpl.CreateObjectFrameDB(host.TempDir, 4, stream))
					Assert.Equal(18, saved.EventCount);

				// Switching away and back reopens the clip from its stream.
				host.Open("scene.ofdb");
				app.ActiveProject = project;
				// The reactivated project holds a newly opened database, not the one passed in,
				// yet frame 5 still reads Step 5.
				Assert.NotSame(db, app.DB.DB);
				app.DB.CurrentFrame = 5;
				Assert.Equal(5, Step(app, 2));
			}
		}

		[Fact]
		public void SavedProjectReopensWithClipsAnnotationsAndHiddenProfileEvents()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				app.SetClipName(app.Clip, "Intro");
				// The selection is stored with the annotation created below and must survive the
				// save.
				app.SelectedObjects = new[] { Ref(2) };
				AnnotateAt(app, 3, "mark");
				var hidden = new ProfileDatasetEventId("sdk", "sub", "evt");
				app.HiddenProfileEvents = new[] { hidden };
				// Renaming the clip, annotating and setting hidden events mark the project dirty;
				// saving clears the flag and records the file name.
				Assert.True(app.Dirty);
				string file = host.TempFile("t1.pvd2");
				app.Save(file);
				Assert.False(app.Dirty);
				Assert.Equal(file, app.LastSaveFilename);
				Assert.Single(Directory.GetFiles(host.TempDir, "t1.pvd2"));

				// Opening the saved file adds a second project beside the first rather than
				// replacing it, and the new project starts clean with the saved name.
				app.OpenProject(file, "again", "again");
				Assert.Equal(2, app.Projects.Count());
				Assert.False(app.Dirty);
				Assert.Equal(file, app.LastSaveFilename);
				var clip = app.Clips.Single();
				Assert.Same(clip, app.Clip);
				Assert.Equal("Intro", clip.Name);
				Assert.Equal(7, app.DB.FrameCount);
				Assert.Equal(hidden, app.HiddenProfileEvents.Single());
				var mark = Annotation(app, "mark");
				Assert.Same(clip, mark.Clip);
				Assert.Equal(3, mark.Frame);
				Assert.Equal(new[] { 2 }, Handles(mark.mSelectedObjects));
				// Activating the annotation restores frame 3, confirmed through Step.
				app.ActivateAnnotation(mark);
				Assert.Equal(3, Step(app, 2));
			}
		}

		[Fact]
		public void ClipsCanBeSplitActivatedRenamedSavedTrimmedAndRemoved()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				app.DB.CurrentFrame = 2;
				// Splitting 7 frames at frame 2 gives A frames 0..2 (3 frames) and B frames 2..6
				// (5 frames); the split frame belongs to both, and A stays active at the same
				// frame.
				app.SplitContextClipAtCurrentFrame("A", "B");
				Assert.Equal(new[] { "A", "B" }, app.Clips.Select(c => c.Name));
				var first = app.Clips.First();
				var second = app.Clips.Last();
				Assert.Same(first, app.Clip);
				Assert.Equal(3, first.FrameCount);
				Assert.Equal(5, second.FrameCount);
				Assert.Equal(2, app.DB.CurrentFrame);
				Assert.Equal(2, Step(app, 2));

				app.ActivateClip(second);
				Assert.Same(second, app.Clip);
				app.DB.CurrentFrame = 1;
				// Local frame 1 of B is source frame 3, since B starts at source frame 2.
				Assert.Equal(3, Step(app, 2));
				app.SetClipName(second, "Second");
				Assert.Equal("Second", second.Name);
				string file = host.TempFile("t1-clip.pvd2");
				// B is saved before it is removed, so it can be reopened as its own project at the
				// end.
				app.SaveClip(second, file);

				app.RemoveClip(second);
				Assert.Same(first, app.Clips.Single());
				Assert.Same(first, app.Clip);
				app.DB.CurrentFrame = 1;
				// Trimming A (source 0..2) to start at local frame 1 leaves 2 frames, source 1 and
				// 2, and moves the current frame to 0; local frame 1 then reads Step 2.
				app.TrimContextClipToStartFromCurrentFrame();
				Assert.Equal(2, app.Clip.FrameCount);
				Assert.Equal(0, app.DB.CurrentFrame);
				app.DB.CurrentFrame = 1;
				Assert.Equal(2, Step(app, 2));

				app.OpenProject(file, "clip", "clip");
				// The saved B keeps its 5 frames, and its local frame 4 is source frame 6.
				Assert.Equal(5, app.Clips.Single().FrameCount);
				app.DB.CurrentFrame = 4;
				Assert.Equal(6, Step(app, 2));
			}
		}

		[Fact]
		public void SplitKeepsAnnotationsUpToTheSplitFrameAndRebasesLaterOnesOnTheSecondClip()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				AnnotateAt(app, 1, "f1");
				AnnotateAt(app, 3, "f3");
				AnnotateAt(app, 5, "f5");
				app.DB.CurrentFrame = 3;
				// When the clip is split at 3, f1 and f3 stay on A at their frames, while f5 moves
				// to B at frame 5 - 3 = 2, because B's frame 0 is source frame 3.
				app.SplitContextClipAtCurrentFrame("A", "B");
				var first = app.Clips.First();
				var second = app.Clips.Last();
				Assert.Equal(new[] { "f1", "f3" }, first.Annotations.Cast<PVD2ProjectAnnotation>().Select(a => a.Name).OrderBy(n => n));
				Assert.Equal(new long[] { 1, 3 }, first.Annotations.Cast<PVD2ProjectAnnotation>().Select(a => a.Frame).OrderBy(f => f));
				var moved = (PVD2ProjectAnnotation)second.Annotations.Single();
				Assert.Equal("f5", moved.Name);
				Assert.Equal(2, moved.Frame);
				Assert.Same(second, moved.Clip);
				// Activating an annotation of an inactive clip switches to that clip, and its
				// frame 2 reads Step 5.
				app.ActivateAnnotation(moved);
				Assert.Same(second, app.Clip);
				Assert.Equal(5, Step(app, 2));
			}
		}

		[Fact]
		public void TrimDropsAnnotationsOutsideTheRangeAndShiftsTheRest()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				AnnotateAt(app, 1, "f1");
				AnnotateAt(app, 2, "f2");
				AnnotateAt(app, 4, "f4");
				AnnotateAt(app, 5, "f5");
				// Trimming to frames 2..4 keeps 3 frames; f1 and f5 fall outside and are dropped,
				// and f2 and f4 shift down by 2, to frames 0 and 2.
				app.TrimContextClip(2, 4);
				Assert.Equal(3, app.Clip.FrameCount);
				Assert.Equal(new[] { "f2", "f4" }, app.Annotations.Cast<PVD2ProjectAnnotation>().Select(a => a.Name).OrderBy(n => n));
				Assert.Equal(0, Annotation(app, "f2").Frame);
				Assert.Equal(2, Annotation(app, "f4").Frame);
				app.ActivateAnnotation(Annotation(app, "f4"));
				Assert.Equal(4, Step(app, 2));

				app.DB.CurrentFrame = 1;
				// Trimming the 3-frame clip (source 2..4) to end at local frame 1 keeps source 2
				// and 3 with the frame unchanged (Step 3), and f4, at frame 2, is dropped.
				app.TrimContextClipToEndFromCurrentFrame();
				Assert.Equal(2, app.Clip.FrameCount);
				Assert.Equal(1, app.DB.CurrentFrame);
				Assert.Equal(3, Step(app, 2));
				Assert.Equal("f2", ((PVD2ProjectAnnotation)app.Annotations.Single()).Name);
			}
		}

		[Fact]
		public void TrimToStartShowsTheTrimmedFrameAsFrameZero()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				app.DB.CurrentFrame = 1;
				// Unlike the end trim, the start trim rebases the clip: source frame 1 becomes
				// frame 0, and all four objects are present there.
				app.TrimContextClipToStartFromCurrentFrame();
				Assert.Equal(0, app.DB.CurrentFrame);
				Assert.Equal(new[] { 1, 2, 3, 4 }, Handles(app.DB.AllObjects.Select(o => o.ToReference())));
				Assert.Equal(1, Step(app, 2));
			}
		}

		[Fact]
		public void AnnotationStoresTheViewAndRestoresItOnItsClip()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				var clip = app.Clip;
				app.DB.CurrentFrame = 4;
				app.Camera = new float[] { 1, 2, 3 };
				app.ActiveUserCamera = "top";
				app.SelectedObjects = new[] { Ref(2) };
				app.InspectedObject = Ref(1);
				app.HiddenObjects = new[] { Ref(3) };
				app.WatchedObjects = new[] { Ref(4) };
				// The annotation records the frame, camera, user camera, selection, inspected
				// object, hidden objects and watched objects of the current view.
				app.CreateAnnotation("look", "four");
				var look = (PVD2ProjectAnnotation)app.Annotations.Single();
				Assert.Same(clip, look.Clip);
				Assert.Equal(4, look.Frame);
				Assert.Equal(new float[] { 1, 2, 3 }, look.mCamera);
				Assert.Equal("top", look.mActiveUserCamera);
				Assert.Equal(new[] { 2 }, Handles(look.mSelectedObjects));
				Assert.Equal(new[] { 3 }, Handles(look.mHiddenObjects));
				Assert.Equal(new[] { 4 }, Handles(look.mWatchedObjects));
				Assert.Equal(1, look.mInspectedObject.Handle.m_Handle);

				// The view is reset and another clip made active, so the restore below has to
				// change every recorded field.
				app.DB.CurrentFrame = 0;
				app.Camera = new float[0];
				app.ActiveUserCamera = "";
				app.SelectedObjects = null;
				app.HiddenObjects = null;
				app.WatchedObjects = null;
				app.ActivateClip(null);
				Assert.NotSame(clip, app.Clip);

				// Restoring the view switches back to the annotation's clip before the frame and
				// object lists are applied.
				app.ActivateAnnotation(look);
				Assert.Same(clip, app.Clip);
				Assert.Equal(4, app.DB.CurrentFrame);
				Assert.Equal(new float[] { 1, 2, 3 }, app.Camera);
				Assert.Equal("top", app.ActiveUserCamera);
				Assert.Equal(new[] { 2 }, Handles(app.SelectedObjects));
				Assert.Equal(new[] { 3 }, Handles(app.HiddenObjects));
				Assert.Equal(new[] { 4 }, Handles(app.WatchedObjects));
				Assert.Equal(1, app.InspectedObject.Handle.m_Handle);

				// Removing the annotation drops it from both the app's list and its clip's list.
				app.RemoveAnnotation(look);
				Assert.Empty(app.Annotations);
				Assert.Empty(clip.Annotations);
			}
		}

		[Fact]
		public void HidingAndShowingCoverWholeSubtreesAndCollapsedThreadsChangeOnlyOnADifferentSet()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				app.DB.CurrentFrame = 1;
				app.HideAllObjects();
				Assert.Equal(new[] { 1, 2, 3, 4 }, Handles(app.HiddenObjects));
				app.ShowAllObjects();
				Assert.Empty(app.HiddenObjects);
				app.SelectedObjects = new[] { Ref(1) };
				// Hiding the selected root 1 also hides its child 2 and grandchild 3, but not the
				// lone body 4.
				app.HideSelectedObjects();
				Assert.Equal(new[] { 1, 2, 3 }, Handles(app.HiddenObjects));
				// Showing 2 unhides its subtree, 2 and 3, so only 1 stays hidden.
				app.ShowSelectedObjects(new[] { Ref(2) });
				Assert.Equal(new[] { 1 }, Handles(app.HiddenObjects));

				int changes = 0;
				host.Events.CollapsedProfileThreadsChanged.Register(() => ++changes);
				app.CollapsedProfileThreads = new uint[] { 1, 2 };
				// The same set in another order raises no event and leaves {1, 2}, so changes
				// stays 1.
				app.CollapsedProfileThreads = new uint[] { 2, 1 };
				Assert.Equal(1, changes);
				Assert.Equal(new uint[] { 1, 2 }, app.CollapsedProfileThreads);

				host.Events.WatchedPropertiesChanged.Register(() => ++changes);
				app.WatchedProperties = new[] { "Step" };
				Assert.Equal(new[] { "Step" }, app.WatchedProperties);
				// Setting a list and clearing it with null each raise WatchedPropertiesChanged,
				// taking changes from 1 to 3; null reads back as an empty list.
				app.WatchedProperties = null;
				Assert.Empty(app.WatchedProperties);
				Assert.Equal(3, changes);
			}
		}

		[Fact]
		public void SwitchingProjectsFreezesTheOldAndThawsTheNewAndOnlyInactiveOnesClose()
		{
			using (var host = new Host())
			{
				var app = host.Open("t1-steps.ofdb");
				var steps = app.ActiveProject;
				app.DB.CurrentFrame = 3;
				// Opening a second file makes it active and freezes the first project, whose
				// context drops its database.
				var scene = host.Open("scene.ofdb").ActiveProject;
				Assert.Null(steps.Context.DB);
				Assert.NotNull(scene.Context.DB);
				// The active project cannot be closed: the attempt throws and both projects
				// remain.
				Assert.ThrowsAny<Exception>(() => app.CloseProject(scene));
				Assert.Equal(2, app.Projects.Count());

				app.ActiveProject = steps;
				Assert.Null(scene.Context.DB);
				// Thawing the steps project restores its current frame, 3.
				Assert.Equal(3, app.DB.CurrentFrame);
				Assert.Equal(3, Step(app, 2));
				string sceneDir = scene.FullTempDir;
				// Closing the now inactive scene removes it and deletes its temporary folder.
				app.CloseProject(scene);
				Assert.Same(steps, app.Projects.Single());
				Assert.False(Directory.Exists(sceneDir));

				// With no project active, the next one still becomes active.
				app.ActiveProject = null;
				app.ActiveProject = steps;
				Assert.Equal(3, Step(app, 2));
			}
		}
	}
}
