/*
 * Drives the script commands that ScriptExtensions registers as dynamic commands, over the small
 * captures described above the class. Each command is called by name through CallDynamicCommand. A
 * command that prompts reads the next string queued on host.UserInput, and its effect is read back
 * either as the sorted handles of the selection or as the charts the host collects. Computed
 * properties such as Object Type, Object Id, Child Count and Total Data Size are checked on single
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PVD2Model;
using PVD2Model.SimpleDom;
using PVD2Model.Util;
using Xunit;

namespace PVD2Model.Tests
{
	/// <summary>
	/// t3-script.ofdb: scene 1 with contact array 9; actors box 2 (shapes 5, 8, stream id 16), ball 3
	/// (shape 6, stream id 17), ground 4 (static, shape 7); contacts 5-7, 6-7, 5-8 in frame 1 and
	/// 6-5 added in frame 2; "Convex Meshes" 10 with meshes 11 (9 ints as "Triangle data") and 12
	/// (3 ints as "Triangle Data").
	/// </summary>
	public class ScriptTests
	{
		static IPVD2App OpenWithCommands(Host inHost, string inFile)
		{
			var app = inHost.Open(inFile);
			// Commands run at frame 1, where the first three contacts exist.
			app.DB.CurrentFrame = 1;
			new ScriptExtensions(app).RegisterDynamicCommands();
			return app;
		}

		static int[] Run(Host inHost, string inCommand, string inInput)
		{
			// The input is queued before the call, so the command's prompt can read it.
			inHost.UserInput.Enqueue(inInput);
			inHost.App.CallDynamicCommand(inCommand);
			// Returns the handles of the selection the command left, sorted.
			return inHost.App.SelectedObjects.Select(item => item.Handle.m_Handle).OrderBy(item => item).ToArray();
		}

		[Fact]
		public void SelectionCommandsSelectMatchingObjects()
		{
			using (var host = new Host())
			{
				var app = OpenWithCommands(host, "t3-script.ofdb");
				Assert.Equal(new[] { 11 }, Run(host, "Select Objects", "ConvexMesh"));
				// Box has three contact hits (one contact through both its shapes), ground two, ball one.
				Assert.Equal(new[] { 2, 4 }, Run(host, "Find high contact actors", "1"));
				// The list is split on commas, with or without spaces; 0 and x select nothing.
				Assert.Equal(new[] { 3, 12 }, Run(host, "Find objects by Id", "3, 12,0,x"));
				// 0x11 is read as hex, 17, the ball's stream id.
				Assert.Equal(new[] { 3 }, Run(host, "Find objects by Stream Id", "0x11"));
				// A contact's missing shape adds nothing.
				var counts = new Dictionary<IDBObject, int>();
				new ScriptExtensions(app).CountParentOfType(null, item => true, counts);
				Assert.Empty(counts);

				var box = app.DB.AllObjects.Single(item => item.Handle.m_Handle == 2);
				Assert.Equal("physx3.PxRigidDynamic", box.GetPropertyValue("Object Type"));
				Assert.Equal(2, box.GetPropertyValue("Object Id"));
				// Child Count is 2: shapes 5 and 8.
				Assert.Equal(2, box.GetPropertyValue("Child Count"));
				var meshes = app.DB.AllObjects.Single(item => item.Handle.m_Handle == 10);
				Assert.Equal("Convex Meshes", meshes.GetPropertyValue("Object Type"));
				// Mesh 11's 9 ints plus mesh 12's 3 ints make 12 ints of 4 bytes, 48B, so both
				// spellings of the triangle key are counted.
				Assert.Equal("48B", meshes.GetPropertyValue("Total Data Size"));
				Assert.DoesNotContain(host.Messages, item => item.Level == AppLogMessageLevel.Error);
			}
		}

		[Fact]
		public void GraphCommandsChartContactsAndFrameTimes()
		{
			using (var host = new Host())
			{
				var app = OpenWithCommands(host, "t3-script.ofdb");
				app.CallDynamicCommand("Graph Actor Contact Characteristics");
				Assert.True(host.Pump());
				Assert.Equal(new[] { "Number Of Actors With Contacts", "Contacts Per Actor Per Frame", "Total Contacts" }, host.Charts.Select(item => item.Key));
				// Rows are frame, average, max; in frame 1 the box has 3 hits, the ground 2 and
				// the ball 1, so the average is 6 / 3 = 2 and the max is 3.
				Assert.Equal(new[] { "Frame", "Average Contacts", "Max Contacts" }, host.Charts[1].Value.Columns);
				// Frame 2: 8 hits over 3 actors average to 2 (integer division).
				Assert.Equal(new double[] { 0, 0, 0, 1, 2, 3, 2, 2, 4 }, host.Charts[1].Value.Data);
				// Three actors have contacts in both frame 1 and frame 2.
				Assert.Equal(new double[] { 0, 0, 1, 3, 2, 3 }, host.Charts[0].Value.Data);
				// Total contacts: 3 in frame 1, and 4 once 6-5 is added.
				Assert.Equal(new double[] { 0, 0, 1, 3, 2, 4 }, host.Charts[2].Value.Data);

				host.Charts.Clear();
				// This chart is present without a pump.
				app.CallDynamicCommand("Graph Inner And Total Frame Times");
				var times = host.Charts.Single();
				Assert.Equal("Inner vs. Total Frame Time", times.Key);
				Assert.Equal(new double[] { 1, 8000, 10000, 2, 7500, 10000 }, times.Value.Data);
				// The command leaves the current frame where it was.
				Assert.Equal(1, app.DB.CurrentFrame);
			}
		}

		[Fact]
		public void ThreadUtilizationLeavesOutHiddenEventsAndEmptyThreads()
		{
			using (var host = new Host())
			{
				var app = OpenWithCommands(host, "t3-profile.ofdb");
				// Thread 3 keeps no event; thread 7 keeps only collide, 2400..3200 ns.
				app.HiddenProfileEvents = new[] { new ProfileDatasetEventId("Engine", "Sim", "solve"),
					new ProfileDatasetEventId("Engine", "", "idle"), new ProfileDatasetEventId("Engine", "", "9") };
				app.CallDynamicCommand("Graph Thread Utilization");
				Assert.True(host.Pump());
				var chart = host.Charts.Single();
				Assert.Equal("Thread Utilization Graph (ms)", chart.Key);
				Assert.Equal(new[] { "Frame", "Frame Timespan(ms)", "Thread 7(ms)" }, chart.Value.Columns);
				// Frame 1 spans 0.007 ms; thread 7 keeps only collide, 3200 - 2400 = 800 ns =
				// 0.0008 ms.
				double[] expected = { 0, 0, 0, 1, 0.007, 0.0008 };
				double[] actual = chart.Value.Data.ToArray();
				Assert.Equal(expected.Length, actual.Length);
				for (int idx = 0; idx < expected.Length; ++idx)
					Assert.Equal(expected[idx], actual[idx], 12);
			}
		}
	}
}
