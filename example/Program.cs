/*
 * Runs the model end to end on the console: it opens a capture, prints every object's properties
 * at each frame, runs one query from a script command and one of its own, saves the project and
 * reopens it, then prints the logged errors. ConsoleHost acts as both the script UI and the
 * query-finished hook. The callbacks it receives from query threads wait in a blocking queue until
 * Main drains them with RunFinishedQueries, so each query must start before its matching drain
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using PVD2Model;
using PVD2Model.Implementation;
using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model.Example
{
	/// <summary>
	/// The host's user interface on the console. Finished-query callbacks are queued, as a UI
	/// thread would queue them, and run by the main thread in RunFinishedQueries.
	/// </summary>
	class ConsoleHost : IAppUI, IProjectAppInterface
	{
		/// <summary>
		/// BlockingCollection lets HandleQueryFinished add callbacks from a query thread while
		/// RunFinishedQueries waits for them on the main thread.
		/// </summary>
		readonly BlockingCollection<EmptyCallback> mFinishedQueries = new BlockingCollection<EmptyCallback>();

		/// <summary>Runs the given number of finished-query callbacks, waiting for each up to ten seconds.</summary>
		public void RunFinishedQueries(int inCount)
		{
			EmptyCallback theCallback;
			// The loop ends at the first TryTake that times out after 10000 ms. Asking for more
			// callbacks than arrive therefore costs at most one ten-second wait, and each callback
			// taken runs on the calling thread.
			for (int idx = 0; idx < inCount && mFinishedQueries.TryTake(out theCallback, 10000); ++idx)
				theCallback();
		}

		#region IAppUI Members
		public string GetScriptUserInput(string inPrompt)
		{
			Console.WriteLine(inPrompt);
			return Console.ReadLine();
		}

		public void CreateLineChart(string inTitle, IDataset inDataset)
		{
			Console.WriteLine("Chart \"{0}\"", inTitle);
			Console.WriteLine("  {0}", string.Join("\t", inDataset.Columns));
			double[] theData = inDataset.Data.ToArray();
			// Data is flat, row after row, so each row starts a column count further on: two
			// columns and six values print rows starting at 0, 2 and 4, two values each.
			for (int row = 0; row < theData.Length; row += inDataset.Columns.Length)
				Console.WriteLine("  {0}", string.Join("\t", theData.Skip(row).Take(inDataset.Columns.Length)));
		}

		public void CreateLineChart(string inTitle, IDataset inDataset, GraphUnitType inUnits)
		{
			// The units argument is ignored, so both overloads print the same table.
			CreateLineChart(inTitle, inDataset);
		}
		#endregion

		#region IProjectAppInterface Members
		public void HandleQueriesChanged() { }

		public void HandleQueryFinished(EmptyCallback inQueryFinishedCallback)
		{
			mFinishedQueries.Add(inQueryFinishedCallback);
		}
		#endregion
	}

	class Program
	{
		/// <summary>The text of a display value from PropertyAccessor.GetUIPropertyValue.</summary>
		static string DisplayText(object inValue)
		{
			// The first matching wrapper type decides which text is used; any other value falls
			// back to ToString, and null gives "".
			if (inValue is DBString) return ((DBString)inValue).Value;
			if (inValue is DBObjectId) return ((DBObjectId)inValue).Value;
			if (inValue is DBFloat3) return ((DBFloat3)inValue).StrValue;
			if (inValue is DBPlane) return ((DBPlane)inValue).StrValue;
			if (inValue is DBFrame) return ((DBFrame)inValue).StrValue;
			if (inValue is DBBitfield) return ((DBBitfield)inValue).StrValue;
			if (inValue is DBBounds3) return ((DBBounds3)inValue).FormattedValue;
			if (inValue is DBTransform) return ((DBTransform)inValue).FormattedValue;
			if (inValue is DBU32Array4) return ((DBU32Array4)inValue).FormattedValue;
			return inValue == null ? "" : inValue.ToString();
		}

		static float Speed(IDBObject inObject)
		{
			float[] theVelocity = inObject.GetPropertyValue("LinearVelocity") as float[];
			// Returns the length of the velocity vector, e.g. (3, 4, 0) gives 5, computed in
			// float; it gives 0 when the property is not a float[].
			return theVelocity == null ? 0 : (float)Math.Sqrt(theVelocity[0] * theVelocity[0] + theVelocity[1] * theVelocity[1] + theVelocity[2] * theVelocity[2]);
		}

		static void Main(string[] args)
		{
			string theCapture = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.ofdb");
			string theProjectFile = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "sample-project.pvd2");
			// A fresh folder for each run, named by a 32-hex-digit Guid, so runs never share
			// files; it is deleted at the end.
			string theTempDir = Path.Combine(Path.GetTempPath(), "pvd2example", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(theTempDir);

			// The parts joined as the host application joins them.
			var log = new AppLogImpl();
			// The log given to EventMap is the one whose errors are printed after the app closes,
			// so failures in event handlers show up there.
			var map = new EventMap(log);
			var events = PVD2ProjectEventsImpl.CreatePVD2AppEvents(map);
			ConsoleHost theHost = new ConsoleHost();
			// theHost goes in twice, because the class serves both as IAppUI and as
			// IProjectAppInterface.
			using (IPVD2App app = PVD2AppImpl.Create(new PVD2AppArgs(log, theHost, map, theHost, events, theTempDir, 4)))
			{
				// Must come before CallDynamicCommand, which finds commands by the name they were
				// registered under.
				new ScriptExtensions(app).RegisterDynamicCommands();

				string theTitle = Path.GetFileName(theCapture);
				app.OpenProject(theCapture, theTitle, theTitle);
				Console.WriteLine("Opened {0}: clip \"{1}\", {2} frames", theCapture, app.Clip.Name, app.DB.FrameCount);
				for (long frame = 0; frame < app.DB.FrameCount; ++frame)
				{
					// Setting CurrentFrame moves the database, so AllObjects below lists the
					// objects at that frame.
					app.DB.CurrentFrame = frame;
					Console.WriteLine("Frame {0}", frame);
					foreach (IDBObject obj in app.DB.AllObjects)
					{
						// Properties lives on DBObjectBase, not on IDBObject; any other IDBObject
						// implementation would fail this cast.
						DBObjectBase theObject = (DBObjectBase)obj;
						var theValues = theObject.Properties.Select(prop => string.Format("{0}={1}", prop, DisplayText(PropertyAccessor.GetUIPropertyValue(prop, obj))));
						Console.WriteLine("  {0}", string.Join(", ", theValues));
					}
				}

				// A script command that runs a query, and a query of our own over all frames. Each
				// finishes on its query thread; its callback runs here.
				app.CallDynamicCommand("Graph Actor Contact Characteristics");
				theHost.RunFinishedQueries(1);
				// The two values returned line up with the two column names given to RunDBQuery,
				// in order.
				DatabaseQueryObject theQuery = (inObjects, inDB) => new double[] { inObjects.Count(), inObjects.Sum(item => Speed(item)) };
				app.DB.RunDBQuery(theQuery, new string[] { "Objects", "Total Speed" }, inDataset => theHost.CreateLineChart("Objects and total speed", inDataset));
				// Drains the one callback this query queues, which per the comment above is where
				// the chart gets printed.
				theHost.RunFinishedQueries(1);

				app.Save(theProjectFile);
				Console.WriteLine("Saved {0}", theProjectFile);
				// Reopening the saved file shows that the clips and frame count survive the round
				// trip.
				app.OpenProject(theProjectFile, "saved project", "saved project");
				Console.WriteLine("Reopened {0}: clips {1}, {2} frames", theProjectFile, string.Join(", ", app.Clips.Select(clip => "\"" + clip.Name + "\"")), app.DB.FrameCount);
			}

			// The log stays readable after the using block has disposed the app.
			foreach (AppLogMessage message in log.Messages.Where(item => item.Level == AppLogMessageLevel.Error))
				Console.WriteLine("Error: {0}", message.Message);
			// Only IOException is swallowed, so a folder that is still in use does not end the run
			// with an error.
			try { Directory.Delete(theTempDir, true); } catch (IOException) { }
		}
	}
}
