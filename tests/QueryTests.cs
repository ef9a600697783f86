/*
 * Runs database queries over every frame of a capture and checks the datasets they produce, the
 * threads they run on and their life cycle. A query is either a per-frame delegate returning
 * values or a FrameQueryResult, or an IPropertyQueryHandler. Each frame's values become a row
 * whose first column is Frame, and the rows follow one another in Data. By default a query runs on
 * its own thread and is listed in OngoingQueries, and the tests call host.Pump once per query
 * before reading its result. RunQueryInMainThread runs a query before RunDBQuery returns, and
 * setting QueryState pauses or cancels a running query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObjectFrameDBNet;
using PVD2Model.Implementation;
using PVD2Model.SimpleDom;
using PVD2Model.Util;
using Xunit;

namespace PVD2Model.Tests
{
	public class QueryTests
	{
		static double Mass(IObjectFrameDB inDB, IEnumerable<IDBObject> inObjects)
		{
			// Sums Mass over the objects whose type is named Body, at whatever frame the query has
			// stepped the database to.
			return inObjects.Where(item => item.TypeName.m_Name == "Body").Sum(item => (double)(float)item.GetPropertyValue("Mass"));
		}

		/// <summary>Numbers the frames it handles and throws on the second.</summary>
		sealed class SecondFrameFails : IPropertyQueryHandler
		{
			/// <summary>
			/// Counts the frames handled so far; the state lives in the handler instance for the
			/// whole query.
			/// </summary>
			int mFrames;
			/// <summary>
			/// Adds no instance property objects before the query starts.
			/// </summary>
			public IEnumerable<InstancePropertyObject> BeforeQueryStarts(IObjectFrameDB inDB) { return new InstancePropertyObject[0]; }
			public FrameQueryResult HandleFrame(IDBPropertyQueryFrameResult inFrame)
			{
				// The counter is incremented before the comparison, so the first frame yields 1
				// and the second one throws.
				if (++mFrames == 2)
					throw new InvalidOperationException("bad frame");
				return new FrameQueryResult(new[] { "n" }, new double[] { mFrames });
			}
		}

		[Fact]
		public void QueryRunsOverAllFramesOnItsOwnThread()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				IDataset result = null;
				// Three frames give the rows (0, 0), (1, 1.5) and (2, 2.5): Frame, then the summed
				// Mass.
				app.DB.RunDBQuery((objects, db) => new[] { Mass(db, objects) }, new[] { "Mass" }, dataset => result = dataset);
				// The query stays listed as ongoing until UpdateOngoingQueries prunes it after it
				// finishes.
				IQueryObject query = app.OngoingQueries.Single();
				Assert.True(host.Pump());
				Assert.Equal(new[] { "Frame", "Mass" }, result.Columns);
				Assert.Equal(new[] { 0, 0, 1, 1.5, 2, 2.5 }, result.Data);
				Assert.Equal(EQueryObjectState.Finished, query.QueryState);
				Assert.Contains(host.Messages, item => item.Message == "Query Mass finished");
				// The query stepped a branch, not the project's database.
				Assert.Equal(0, app.DB.CurrentFrame);
				app.UpdateOngoingQueries();
				Assert.Empty(app.OngoingQueries);
			}
		}

		[Fact]
		public void EngineWithoutAnApplicationInterfaceCallsBackFromTheQueryThread()
		{
			using (var host = new Host())
			using (var done = new ManualResetEventSlim())
			{
				// The engine is built directly with null where the application interface goes, so
				// no pump is involved; the callback arrives on the query thread, and the event
				// hands it back to the test.
				var engine = new DBEngine(ObjectFrameDBNetImpl.CreateObjectFrameDB(host.TempDir, 4, Host.DataFile("t2-profile.ofdb")), host.Log, null, host.App.ProjectManager);
				IDataset result = null;
				engine.RunDBQuery((objects, db) => new[] { Mass(db, objects) }, new[] { "Mass" }, dataset => { result = dataset; done.Set(); });
				Assert.True(done.Wait(10000));
				Assert.Equal(new[] { 0, 0, 1, 1.5, 2, 2.5 }, result.Data);
			}
		}

		[Fact]
		public void QueriesFinishDespiteAFailingFrameOrNoFramesOrProfileData()
		{
			using (var host = new Host())
			{
				// One failed frame of six is logged and left out.
				var app = host.Open("t1-steps.ofdb");
				IDataset result = null;
				// Each row reads frame, then counter; the second handled frame threw and has no
				// row, so the rows are (1, 1) and then (3, 3) through (6, 6).
				app.DB.RunDBQuery(new SecondFrameFails(), "failing", dataset => result = dataset);
				Assert.True(host.Pump());
				Assert.Equal(new double[] { 1, 1, 3, 3, 4, 4, 5, 5, 6, 6 }, result.Data);
				Assert.Contains(host.Messages, item => item.Level == AppLogMessageLevel.Error && item.Message.Contains("bad frame"));

				// A capture of one frame without profile data or timestamp factors.
				string file = host.TempFile("empty.ofdb");
				// A minimal capture written on the spot: a header line and one timestamp line.
				File.WriteAllText(file, "OFDB\ntimestamp\t0\t0\n");
				app.OpenProject(file, "empty", "empty");
				IDataset rows = null, times = null;
				app.DB.RunDBQuery((objects, db) => new double[] { 1 }, new[] { "x" }, dataset => rows = dataset);
				app.DB.RunDBQuery(new ProfilePropertyQueryHandler(new[] { new ProfileDatasetEventId("Engine", "Sim", "solve") }, host.Log), "times", dataset => times = dataset);
				Assert.True(host.Pump());
				// One pump for each of the two queries.
				Assert.True(host.Pump());
				// One frame gives one row: Frame 0, then the delegate's 1.
				Assert.Equal(new double[] { 0, 1 }, rows.Data);
				Assert.NotNull(times);
			}
		}

		[Fact]
		public void VariableColumnQueryOnTheMainThreadGivesASparseDataset()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				((DBEngineBase)app.DB).RunQueryInMainThread = true;
				IDataset result = null;
				// With RunQueryInMainThread set, the query runs to completion inside this call.
				app.DB.RunDBQuery((objects, db) =>
				{
					// Frame 0 returns no columns, frame 1 only Mass, and later frames Extra before
					// Mass.
					if (db.CurrentFrame == 0)
						return new FrameQueryResult(new string[0], new double[0]);
					if (db.CurrentFrame == 1)
						return new FrameQueryResult(new[] { "Mass" }, new[] { Mass(db, objects) });
					return new FrameQueryResult(new[] { "Extra", "Mass" }, new[] { 1, Mass(db, objects) });
				}, "sparse", dataset => result = dataset);
				// It ran before returning, without being listed; the host still runs the callback.
				Assert.Empty(app.OngoingQueries);
				Assert.Null(result);
				Assert.True(host.Pump());
				// Columns are ordered as first seen, so Extra follows Mass although frame 2 lists
				// it first; cells a frame did not give are 0, giving the rows (0, 0, 0), (1, 1.5,
				// 0) and (2, 2.5, 1).
				Assert.Equal(new[] { "Frame", "Mass", "Extra" }, result.Columns);
				Assert.Equal(new[] { 0, 0, 0, 1, 1.5, 0, 2, 2.5, 1 }, result.Data);
			}
		}

		[Fact]
		public void PropertyQueriesGiveValuesAndProfileTotalsPerFrame()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				app.DB.CurrentFrame = 1;
				IObjectReference sdk = app.DB.AllObjects.First().ToReference();
				IObjectReference body = app.DB.AllObjects.Last().ToReference();
				var ids = new[] { new ProfileDatasetEventId("Engine", "Sim", "solve"), new ProfileDatasetEventId("Engine", "Sim", "collide") };
				IDataset fast = null, mixed = null, times = null, values = null;
				// The only object has Mass, so this takes the fast path.
				app.DB.RunPropertyQuery(new[] { body }, "Mass", new[] { "Mass" }, "mass", dataset => fast = dataset);
				// The SDK has no Mass, so this takes the slower query over every frame.
				app.DB.RunPropertyQuery(new[] { body, sdk }, "Mass", new[] { "Body", "SDK" }, "mixed", dataset => mixed = dataset);
				app.DB.RunDBQuery(new ProfilePropertyQueryHandler(ids, host.Log), "times", dataset => times = dataset);
				app.DB.RunDBQuery(new ProfileValuePropertyQueryHandler(ids, host.Log), "values", dataset => values = dataset);
				for (int idx = 0; idx < 4; ++idx)
					Assert.True(host.Pump());

				// Property queries label their rows from frame 1.
				Assert.Equal(new[] { "Frame", "Mass" }, fast.Columns);
				// The rows are (1, 1.5) and (2, 2.5), with none for frame 0.
				Assert.Equal(new[] { 1, 1.5, 2, 2.5 }, fast.Data);
				Assert.Equal(new[] { "Frame", "Body", "SDK" }, mixed.Columns);
				// Every frame from 0 appears, with 0 where the SDK has no Mass: (0, 0, 0), (1,
				// 1.5, 0) and (2, 2.5, 0).
				Assert.Equal(new[] { 0, 0, 0, 1, 1.5, 0, 2, 2.5, 0 }, mixed.Data);
				// Each event id becomes a column named from its three parts as a/b.c.
				Assert.Equal(new[] { "Frame", "Engine/Sim.solve", "Engine/Sim.collide" }, times.Columns);
				// Profile rows also start at frame 1; the totals here and the values below differ
				// for the same ids.
				Assert.Equal(new double[] { 1, 2000, 500, 2, 500, 100 }, times.Data);
				Assert.Equal(new double[] { 1, 0, 42, 2, 0, -5 }, values.Data);
			}
		}

		[Fact]
		public void RowsArePaddedOrCutToTheColumns()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				((DBEngineBase)app.DB).RunQueryInMainThread = true;
				IDataset result = null;
				// Frame 1 returns one value and the other frames return three, against two
				// columns.
				app.DB.RunDBQuery((objects, db) => db.CurrentFrame == 1 ? new double[] { 7 } : new double[] { 1, 2, 3 }, new[] { "a", "b" }, dataset => result = dataset);
				Assert.True(host.Pump());
				Assert.Equal(new[] { "Frame", "a", "b" }, result.Columns);
				// A short row is padded with 0 and a long one is cut: (0, 1, 2), (1, 7, 0) and (2,
				// 1, 2).
				Assert.Equal(new double[] { 0, 1, 2, 1, 7, 0, 2, 1, 2 }, result.Data);
			}
		}

		[Fact]
		public void PausedQueryWaitsAndCancelledQueryNeverCallsBack()
		{
			using (var host = new Host())
			{
				var app = host.Open("t2-profile.ofdb");
				var entered = new ManualResetEventSlim();
				var gate = new ManualResetEventSlim();
				int frames = 0;
				bool cancelledCalledBack = false;
				// The delegate signals on entry and then blocks on the gate, so the state can
				// change while a frame is in progress.
				app.DB.RunDBQuery((objects, db) => { Interlocked.Increment(ref frames); entered.Set(); gate.Wait(); return new double[0]; },
					new[] { "x" }, dataset => cancelledCalledBack = true);
				IQueryObject query = app.OngoingQueries.Single();
				Assert.True(entered.Wait(10000));
				// The query is paused while its first frame is blocked; releasing the gate lets
				// that frame finish, but no second frame starts.
				query.QueryState = EQueryObjectState.Paused;
				gate.Set();
				Thread.Sleep(300);
				Assert.Equal(1, frames);

				// Cancelling the paused query stops it without running further frames.
				query.QueryState = EQueryObjectState.Canceled;
				Thread.Sleep(300);
				Assert.Equal(1, frames);
				Assert.Equal(EQueryObjectState.Canceled, query.QueryState);
				// Running, Paused, Canceled; the Finished that follows a cancel is swallowed.
				Assert.Equal(3, host.QueriesChangedCount);

				// The next callback the host gets is another query's.
				((DBEngineBase)app.DB).RunQueryInMainThread = true;
				// This query runs on the main thread, so it has finished before the pump below.
				IDataset other = null;
				app.DB.RunDBQuery((objects, db) => new double[0], new[] { "y" }, dataset => other = dataset);
				Assert.True(host.Pump());
				Assert.NotNull(other);
				// The cancelled query's callback never ran.
				Assert.False(cancelledCalledBack);
			}
		}
	}
}
