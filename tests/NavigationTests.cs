/*
 * Checks navigation on scene.ofdb. Stepping frames moves the current event, fractions map onto
 * frames and events, and playback stops at either end of the frame range while plain stepping does
 * not.
 */
using Xunit;

namespace PVD2Model.Tests
{
	public class NavigationTests
	{
		[Fact]
		public void FramesStepAndConvertToEventsAndFractions()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				int seeks = 0;
				host.Events.CurrentEventChanged.Register(() => ++seeks);
				Assert.Equal(0, app.DB.CurrentFrame);
				app.DB.NextFrame();
				// Frame 1 starts at event 21, and frame 2 at event 26.
				Assert.Equal(21, app.DB.CurrentEvent);
				app.DB.NextFrame();
				Assert.Equal(2, app.DB.CurrentFrame);
				Assert.Equal(26, app.DB.CurrentEvent);
				app.DB.PreviousFrame();
				Assert.Equal(1, app.DB.CurrentFrame);
				// Each of the three steps raised CurrentEventChanged once.
				Assert.Equal(3, seeks);
				// Frame 1 out of a last frame of 3 gives 1/3.
				Assert.Equal(1.0 / 3.0, app.DB.CurrentFrameFraction, 9);

				// 0.9 lands on frame 3, the last frame, whose event fraction is 1.0.
				app.DB.CurrentFrameFraction = 0.9;
				Assert.Equal(3, app.DB.CurrentFrame);
				Assert.Equal(1.0, app.DB.CurrentEventFraction);
				// An event fraction of 0.8 picks event 23, which lies between 21 and 26 and so
				// inside frame 1.
				app.DB.CurrentEventFraction = 0.8;
				Assert.Equal(23, app.DB.CurrentEvent);
				Assert.Equal(1, app.DB.CurrentFrame);
			}
		}

		[Fact]
		public void PlaybackStopsAtEitherEnd()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				app.DB.CurrentFrame = 2;
				app.PlayState = EPlayState.Playing;
				app.DB.PlaybackNextFrame();
				Assert.Equal(3, app.DB.CurrentFrame);
				Assert.Equal(EPlayState.Playing, app.PlayState);
				// Plain stepping past the end leaves playback alone; playback reaching it stops.
				app.DB.NextFrame();
				Assert.Equal(EPlayState.Playing, app.PlayState);
				app.DB.PlaybackNextFrame();
				Assert.Equal(3, app.DB.CurrentFrame);
				Assert.Equal(EPlayState.Stopped, app.PlayState);

				app.DB.CurrentFrame = 1;
				app.PlayState = EPlayState.PlayingBackwards;
				// Stepping back to frame 0 while playing backwards stops playback and keeps
				// PlayingBackwards as PreviousPlayState.
				app.DB.PreviousFrame();
				Assert.Equal(0, app.DB.CurrentFrame);
				Assert.Equal(EPlayState.Stopped, app.PlayState);
				Assert.Equal(EPlayState.PlayingBackwards, app.PreviousPlayState);
			}
		}
	}
}
