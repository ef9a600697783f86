/*
 * Feeds the records of a live stream file through an anonymous pipe to an AsyncLoader opened as a
 * project, one frame at a time. Because loading runs on another thread, the tests poll the active
 * database's frame count. They check play states, clips saved when recording stops or loading is
 * cancelled, pausing of loading, refused operations while recording, and the disconnect callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.Util;
using Xunit;

namespace PVD2Model.Tests
{
	/// <summary>
	/// Live recording through the stand-in's AsyncLoader fed from a pipe with the records of
	/// tests/Data/t1-live.ofls: one body whose Step equals the frame number.
	/// </summary>
	public class LiveRecordingTests
	{
		/// <summary>Writes the live stream's lines through its next frame record, then flushes.</summary>
		sealed class Feed : IDisposable
		{
			/// <summary>
			/// mNext is a cursor shared across NextFrame calls, so each call resumes where the last
			/// one stopped.
			/// </summary>
			readonly string[] mLines = File.ReadAllLines(Host.DataFile("t1-live.ofls"));
			int mNext;
			public readonly AnonymousPipeServerStream Server = new AnonymousPipeServerStream(PipeDirection.Out);
			readonly StreamWriter mWriter;
			public readonly AsyncLoader Loader;

			public Feed()
			{
				// AutoFlush sends each line as soon as it is written, so the loader sees a frame
				// without waiting for disposal. The newline is fixed to "\n" on every platform.
				mWriter = new StreamWriter(Server) { AutoFlush = true, NewLine = "\n" };
				// The reading end is built from the server's client handle within the same
				// process.
				Loader = new AsyncLoader("t1", new AnonymousPipeClientStream(PipeDirection.In, Server.ClientSafePipeHandle));
			}

			public void NextFrame()
			{
				string line;
				// Writes lines up to and including the next one that starts with "frame".
				do
				{
					line = mLines[mNext++];
					mWriter.WriteLine(line);
				}
				while (!line.StartsWith("frame"));
			}

			/// <summary>
			/// Disposing the server closes the write end of the pipe; the disconnect test relies on
			/// this.
			/// </summary>
			public void Dispose() { Server.Dispose(); }
		}

		static long ActiveFrames(IPVD2App inApp)
		{
			// Reads FrameCount under the locker that GetActiveDB returns, then releases it through
			// using.
			using (var locker = inApp.GetActiveDB())
				return locker.DB.FrameCount;
		}

		static void WaitForFrames(IPVD2App inApp, long inFrames)
		{
			var watch = Stopwatch.StartNew();
			// Waits for an exact count rather than at least that many. It polls every 5 ms and
			// fails after 10 seconds.
			while (ActiveFrames(inApp) != inFrames)
			{
				Assert.True(watch.ElapsedMilliseconds < 10000, "timed out waiting for frame " + inFrames);
				Thread.Sleep(5);
			}
		}

		[Fact]
		public void RecordingShowsTheGrowingDatabaseAndEndsClipsFromWhatWasRecorded()
		{
			using (var host = new Host())
			using (var feed = new Feed())
			{
				var app = host.App;
				// Opening a loader starts in Recording, with the recording clip active and no
				// saved clips.
				app.OpenProject(feed.Loader);
				Assert.Single(app.Projects);
				Assert.Equal(EPlayState.Recording, app.PlayState);
				Assert.Same(app.RecordingClip, app.Clip);
				Assert.Empty(app.Clips);

				feed.NextFrame();
				WaitForFrames(app, 2);
				feed.NextFrame();
				WaitForFrames(app, 3);

				// Stopping the recording saves the recorded frames as "Clip 01", with 3 frames.
				app.PlayState = EPlayState.StoppedRecording;
				var clip1 = app.Clips.Single();
				Assert.Equal("Clip 01", clip1.Name);
				Assert.Equal(3, clip1.FrameCount);

				// Playing a clip leaves the loader Playing (still loading); the toggle pauses it.
				app.ActivateClip(clip1);
				app.PlayState = EPlayState.Playing;
				app.Loader.ToggleLoadingPause();
				Assert.True(app.Loader.IsLoadingPaused);
				// Returning to the recording clip restores StoppedRecording. While loading is
				// paused, the frame written next is not loaded, so the count stays at 1.
				app.ActivateClip(app.RecordingClip);
				Assert.Equal(EPlayState.StoppedRecording, app.PlayState);
				feed.NextFrame();
				Thread.Sleep(100);
				Assert.Equal(1, ActiveFrames(app));
				// Unpausing lets the frame already in the pipe load.
				app.Loader.ToggleLoadingPause();
				Assert.False(app.Loader.IsLoadingPaused);
				WaitForFrames(app, 2);

				// Recording again starts a fresh database that begins at one frame.
				app.PlayState = EPlayState.Recording;
				Assert.Same(app.RecordingClip, app.Clip);
				WaitForFrames(app, 1);
				feed.NextFrame();
				WaitForFrames(app, 2);

				// Cancelling clears the loader and the recording clip and sets Stopped. The
				// recording is saved as "Clip 02" with 2 frames, and clip1 becomes active again.
				app.Loader.CancelLoading();
				Assert.Null(app.Loader);
				Assert.Null(app.RecordingClip);
				Assert.Equal(EPlayState.Stopped, app.PlayState);
				Assert.Equal(new[] { "Clip 01", "Clip 02" }, app.Clips.Select(c => c.Name));
				Assert.Equal(2, app.Clips.Last().FrameCount);
				Assert.Same(clip1, app.Clip);
				app.DB.CurrentFrame = 2;
				// The body's Step equals the frame number, so frame 2 reads 2.
				Assert.Equal(2, ProjectTests.Step(app, 1));
			}
		}

		[Fact]
		public void LoadingThatEndsWhileAnotherClipIsShownKeepsThatClipAndTheRecording()
		{
			using (var host = new Host())
			using (var feed = new Feed())
			{
				var app = host.App;
				app.OpenProject(feed.Loader);
				feed.NextFrame();
				WaitForFrames(app, 2);
				// Stopping and then recording again saves Clip 01 and starts a new recording.
				app.PlayState = EPlayState.StoppedRecording;
				app.PlayState = EPlayState.Recording;
				feed.NextFrame();
				WaitForFrames(app, 2);
				var clip1 = app.Clips.Single();
				app.ActivateClip(clip1);

				// Cancelling while clip1 is shown keeps clip1 active, saves the recording as Clip
				// 02, and logs no error.
				app.Loader.CancelLoading();
				Assert.Same(clip1, app.Clip);
				app.DB.CurrentFrame = 1;
				Assert.Equal(1, ProjectTests.Step(app, 1));
				Assert.Equal(new[] { "Clip 01", "Clip 02" }, app.Clips.Select(c => c.Name));
				Assert.DoesNotContain(host.Messages, item => item.Level == AppLogMessageLevel.Error);
			}
		}

		[Fact]
		public void DisconnectReachesTheDisconnectCallback()
		{
			using (var host = new Host())
			using (var feed = new Feed())
			using (var disconnected = new ManualResetEventSlim())
			{
				host.App.OpenProject(feed.Loader);
				// The callback is set after opening. Disposing the server end then closes the
				// pipe.
				host.App.Loader.DisconnectCallback = () => disconnected.Set();
				feed.Server.Dispose();
				Assert.True(disconnected.Wait(10000));
			}
		}

		[Fact]
		public void RecordingClipRefusesAnnotationsAndNonRecordingPlayStates()
		{
			using (var host = new Host())
			using (var feed = new Feed())
			{
				var app = host.App;
				app.OpenProject(feed.Loader);
				// While the recording clip is active, annotations and the Playing state are
				// refused both when recording and when stopped. The state remains
				// StoppedRecording.
				Assert.ThrowsAny<Exception>(() => app.CreateAnnotation("live", ""));
				Assert.ThrowsAny<Exception>(() => app.PlayState = EPlayState.Playing);
				app.PlayState = EPlayState.StoppedRecording;
				Assert.ThrowsAny<Exception>(() => app.CreateAnnotation("stopped", ""));
				Assert.Empty(app.Annotations);
				Assert.Equal(EPlayState.StoppedRecording, app.PlayState);
			}
		}
	}
}
