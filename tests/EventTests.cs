/*
 * Checks event dispatch through EventMap. App events raised inside a ScopedEventBatcher wait for
 * the outermost batch to end, while StoreCameraTransform runs at once. Typed events register, fire
 * and unregister plain delegates or an IPVD2EventHandler, and a throwing handler is logged as an
 * error without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PVD2Model;
using PVD2Model.Implementation;
using Xunit;

namespace PVD2Model.Tests
{
	public class EventTests
	{
		/// <summary>
		/// Records each generic event as its name followed by its comma-joined arguments.
		/// </summary>
		class Recorder : IPVD2EventHandler
		{
			public readonly List<string> Seen = new List<string>();
			public void HandleEvent(EventSpecification inEvent) { Seen.Add(inEvent.Name + ":" + string.Join(",", inEvent.Args)); }
		}

		[Fact]
		public void AppEventsWaitForTheOutermostBatchButImmediateOnesDoNot()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				// The frame is set before any handler is registered, so its change is not
				// recorded.
				app.DB.CurrentFrame = 1;
				var fired = new List<string>();
				host.Events.SelectedObjectsChanged.Register(() => fired.Add("selected"));
				host.Events.StoreCameraTransform.Register(() => fired.Add("store"));
				host.Events.ActiveUserCameraChanged.Register(() => fired.Add("camera"));
				host.Map.RegisterSingleArgEventHandler<int>("b", value => fired.Add("b" + value));
				using (new ScopedEventBatcher(host.Map))
				{
					// The selection opens and ends its own batch inside this one.
					app.SelectedObjects = app.DB.AllObjectReferences.Take(1).ToArray();
					app.ActiveUserCamera = "top";
					host.Map.FireEventArgs("b", 1);
					// Inside the batch only StoreCameraTransform has run; the selection, camera
					// and named "b" events are still waiting.
					Assert.Equal(new[] { "store" }, fired);
				}
				// Once the outermost batch ends, the deferred events fire in the order they were
				// raised.
				Assert.Equal(new[] { "store", "selected", "camera", "b1" }, fired);
			}
		}

		[Fact]
		public void HandlersRegisterFireAndUnregisterByName()
		{
			var log = new AppLogImpl();
			var map = new EventMap(log);
			var seen = new List<string>();
			EmptyCallback empty = () => seen.Add("empty");
			SingleArgDelegate<int> one = value => seen.Add("one " + value);
			DoubleArgDelegate<string, int> two = (name, value) => seen.Add(name + " " + value);
			var generic = new Recorder();
			var emptyEvent = new EmptyCallbackEvent("e", map);
			var oneEvent = new SingleArgEvent<int>("o", map);
			var twoEvent = new DoubleArgEvent<string, int>("t", map);
			emptyEvent.Register(empty);
			// The exception is logged at Error level (checked below), and the other handlers still
			// run.
			emptyEvent.Register(() => { throw new InvalidOperationException("boom"); });
			oneEvent.Register(one);
			twoEvent.Register(two);
			// The generic handler receives the event name "t" and both arguments.
			twoEvent.Register(generic);

			emptyEvent.Fire(map);
			oneEvent.Fire(map, 7);
			twoEvent.Fire(map, "x", 3);
			Assert.Equal(new[] { "empty", "one 7", "x 3" }, seen);
			Assert.Equal(new[] { "t:x,3" }, generic.Seen);
			Assert.Contains(log.Messages, item => item.Level == AppLogMessageLevel.Error && item.Message.Contains("boom"));

			emptyEvent.UnRegister(empty);
			oneEvent.UnRegister(one);
			// two stays registered, so only "y 4" is seen. generic keeps just its earlier entry.
			twoEvent.UnRegister(generic);
			seen.Clear();
			emptyEvent.Fire(map);
			oneEvent.Fire(map, 8);
			twoEvent.Fire(map, "y", 4);
			Assert.Equal(new[] { "y 4" }, seen);
			Assert.Single(generic.Seen);
		}
	}
}
