using System;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.Implementation;
using Xunit;

namespace PVD2Model.Tests
{
	/// <summary>
	/// t3-profile.ofdb: SDK "Engine" with events 1 "Sim.solve", 2 "Sim.narrow.collide", 3 "idle"; the
	/// counter factors 2/1 (tens of ns) sit only in the old DBConfigurationData object, so one
	/// timestamp unit is 20 ns. One chunk in frame 1: thread 7 (Normal) and thread 3 (High, with a
	/// CUDA batch of three kernels in one block: solve, collide, collide 125000 ns later).
	/// </summary>
	public class ProfileTests
	{
		static ProfileNanosecondBounds B(ulong inStart, ulong inStop) { return new ProfileNanosecondBounds(inStart, inStop); }

		static ProfileDataset OpenFrameOne(Host inHost)
		{
			var app = inHost.Open("t3-profile.ofdb");
			app.DB.CurrentFrame = 1;
			return (ProfileDataset)app.DB.GetProfileDatasetForCurrentFrame();
		}

		[Fact]
		public void CurrentFrameProfileHoldsThreadsEventsAndCudaBatches()
		{
			using (var host = new Host())
			{
				var app = host.Open("t3-profile.ofdb");
				app.DB.CurrentFrame = 0;
				Assert.Null(app.DB.GetProfileDatasetForCurrentFrame());
				app.DB.CurrentFrame = 1;
				var ds = (ProfileDataset)app.DB.GetProfileDatasetForCurrentFrame();

				Assert.Equal(new uint[] { 3, 7 }, ds.Threads.Select(item => item.Name));
				var main = (ProfileThread)ds.Threads.Last();
				Assert.Equal(ThreadPriority.Normal, main.Priority);
				Assert.Equal(new[] { "Sim.solve", "Sim.narrow.collide" }, main.Events.Select(item => item.Subsystem + "." + item.Name));
				var solve = main.Events.First();
				Assert.Equal("Engine", solve.SDK);
				Assert.Equal(new[] { B(2000, 6000), B(8000, 9000) }, solve.Occurances.Select(item => item.Bounds));
				Assert.Equal(new long[] { 42, 8 }, solve.Occurances.Select(item => item.Value));
				Assert.Equal(new byte[] { 1, 2 }, new[] { solve.Occurances.First().CPUIdStart, solve.Occurances.First().CPUIdStop });
				Assert.Equal(B(2000, 9000), ds.Bounds);
				Assert.Equal(42L, solve.GetOccurancesValuesTotal(B(0, 7000)));

				// A stop before any start runs from 0, a start never stopped to the end of time.
				var worker = ds.Threads.First();
				var idle = worker.Events.Single(item => item.Name == "idle");
				Assert.Equal(new[] { B(0, 3000), B(4000, 5200), B(5600, ulong.MaxValue) }, idle.Occurances.Select(item => item.Bounds));
				Assert.Equal(1000UL + 1200 + 3400, idle.GetOccurancesTotal(ds.Bounds));
				// An id no Event child declares is named by its number.
				Assert.Equal(new[] { B(4200, 4400) }, worker.Events.Single(item => item.Name == "9").Occurances.Select(item => item.Bounds));
				Assert.Equal(new[] { B(2000, 3000), B(4000, 5200), B(5600, 9000) }, worker.GetOccupiedBounds(new ProfileDatasetEventId[0], ds.Bounds));

				var batch = ds.CudaBatches.Single();
				Assert.Equal(B(500000, 1000000), batch.Bounds);
				Assert.Equal(new[] { "Engine/Sim.solve", "Engine/Sim.narrow.collide" }, batch.Events.Select(item => item.Id.ToString()));
				Assert.Equal(new[] { B(500000, 750000), B(750000, 1000000) }, batch.Events.Select(item => item.Bounds));

				app.HiddenProfileEvents = new[] { new ProfileDatasetEventId("Engine", "Sim", "solve") };
				Assert.Equal(new[] { "collide" }, main.GetExposedEvents(app.HiddenProfileEvents).Select(item => item.Name));
				ds.RecalculateBounds(app.HiddenProfileEvents);
				Assert.Equal(B(750000, 1000000), batch.Bounds);
				Assert.Equal(B(2400, 1000000), ds.Bounds);
			}
		}

		[Fact]
		public void FrameProfileTakesOnlyTheFramesOwnChunks()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				app.DB.CurrentFrame = 2;
				var ds = (ProfileDataset)app.DB.GetProfileDatasetForCurrentFrame();
				var solve = ds.Threads.Single().Events.Single(item => item.Name == "solve");
				Assert.Equal(new[] { B(4000, 4500) }, solve.Occurances.Select(item => item.Bounds));
			}
		}

		[Fact]
		public void CudaKernelsOfOneBlockAreSkewedByTheirEarliestOffset()
		{
			using (var host = new Host())
			{
				var collide = (CudaEvent)OpenFrameOne(host).CudaBatches.Single().Events.Last();
				Assert.Equal(new[] { B(750000, 1000000), B(875000, 950000) }, collide.Occurances.Select(item => item.Bounds));
				// Each range is clipped on its own.
				Assert.Equal(100000UL, collide.GetOccurancesTotal(B(900000, 1000000)));
				Assert.Equal(250000UL, collide.GetOccurancesTotal(B(750000, 1000000)));
			}
		}
	}
}
