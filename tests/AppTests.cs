/*
 * xUnit tests that drive the app through a Host, which each test disposes at the end of its using
 * block. They check the starting state (an untitled project with a temp directory, and no listed
 * projects or clips), and how named dynamic commands are registered, called and logged when they
 * fail. They also check that opening a capture makes a project with one clip and that the app's
 * properties forward to the active project. The last test checks that files that cannot be opened
 * leave the project list and the active project unchanged.
 */
using System;
using System.IO;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.SimpleDom;
using Xunit;

namespace PVD2Model.Tests
{
	public class AppTests
	{
		[Fact]
		public void AppStartsWithAnUntitledProjectRunsNamedCommandsAndForwardsToTheActiveProject()
		{
			using (var host = new Host())
			{
				var app = host.App;
				// Read the directory now, because opening a capture replaces this project and the
				// test later checks that the directory is gone.
				string untitledDir = app.ActiveProject.FullTempDir;
				Assert.Empty(app.Projects);
				Assert.Empty(app.Clips);
				Assert.True(Directory.Exists(untitledDir));

				int calls = 0;
				app.SetDynamicCommand("count", "counts", () => ++calls);
				app.CallDynamicCommand("count");
				// An unknown name is expected to do nothing and not throw, so the count stays at
				// 1.
				app.CallDynamicCommand("no such command");
				Assert.Equal(1, calls);
				Assert.Equal("count", app.DynamicCommands.Single().Name);

				host.Open("scene.ofdb");
				// The unlisted untitled project is disposed when replaced.
				Assert.False(Directory.Exists(untitledDir));
				var project = app.ActiveProject;
				// Assert.Same shows that the app hands out the active project's own DB and Clip
				// objects, not copies.
				Assert.Same(project.Context.DB, app.DB);
				Assert.Same(project.Context.Clip, app.Clip);
				app.Title = "renamed";
				Assert.Equal("renamed", project.Title);
				// Selecting handle 2 also makes it the inspected object, as the next two asserts
				// check.
				app.SelectedObjects = new IObjectReference[] { new CDBObjectBaseReference(new SObjectHandle(2)) };
				Assert.Equal(2, project.Context.SelectedObjects.Single().Handle.m_Handle);
				Assert.Equal(2, app.InspectedObject.Handle.m_Handle);
				// The frame set through app.DB shows in the project because both names point to
				// the same database.
				app.DB.CurrentFrame = 2;
				Assert.Equal(2, project.Context.DB.CurrentFrame);
			}
		}

		[Fact]
		public void ThrowingCommandIsLoggedAsAnErrorAndDoesNotReachTheCaller()
		{
			using (var host = new Host())
			{
				host.App.SetDynamicCommand("boom", "", () => { throw new InvalidOperationException("kaboom"); });
				host.App.CallDynamicCommand("boom");
				// Only Error-level messages are kept, so the asserts prove that the failure was
				// logged at that level.
				var errors = host.Messages.Where(m => m.Level == AppLogMessageLevel.Error).Select(m => m.Message).ToList();
				Assert.Contains("Failed to call boom", errors);
				Assert.Contains(errors, m => m.Contains("kaboom"));
			}
		}

		[Fact]
		public void OpeningACaptureMakesAProjectWithOneClipFromTheDatabase()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				Assert.Same(app.ActiveProject, app.Projects.Single());
				Assert.Equal("scene.ofdb", app.Title);
				var clip = app.Clips.Single();
				Assert.Same(clip, app.Clip);
				Assert.Equal("Clip 01", clip.Name);
				// Four frames and 29 events are what scene.ofdb holds.
				Assert.Equal(4, clip.FrameCount);
				Assert.Equal(29, clip.EventCount);
				// Last frame end 3000 ticks of ten nanoseconds: 30 microseconds.
				Assert.Equal(TimeSpan.FromTicks(300), clip.Stop - clip.Start);
				Assert.Equal(4, app.DB.FrameCount);
				// The clip's size is the on-disk length of the capture file.
				Assert.Equal(new FileInfo(Host.DataFile("scene.ofdb")).Length, clip.FileSize);
			}
		}

		[Fact]
		public void OpenProjectRefusesMissingUnknownAndStreamFiles()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				var active = app.ActiveProject;
				string unknown = host.TempFile("t1.txt");
				File.WriteAllText(unknown, "JUNK\nnot a capture\n");
				Assert.ThrowsAny<Exception>(() => app.OpenProject(host.TempFile("missing.ofdb"), "m", "m"));
				Assert.ThrowsAny<Exception>(() => app.OpenProject(unknown, "u", "u"));
				// A live stream file is refused just as a missing or non-capture file is.
				Assert.ThrowsAny<Exception>(() => app.OpenProject(Host.DataFile("t1-live.ofls"), "s", "s"));
				Assert.Single(app.Projects);
				Assert.Same(active, app.ActiveProject);
			}
		}
	}
}
