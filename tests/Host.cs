using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PVD2Model;
using PVD2Model.Implementation;

namespace PVD2Model.Tests
{
	/// <summary>
	/// Joins the library's parts as the host application does: an EventMap as event map, launcher
	/// and batching system, an AppLogImpl, the app events and PVD2AppImpl.Create. Finished-query
	/// callbacks are queued, as a UI thread would, and run by Pump on the test's thread.
	/// </summary>
	public sealed class Host : IDisposable, IAppUI, IProjectAppInterface
	{
		public readonly string TempDir;
		public readonly AppLogImpl Log;
		public readonly EventMap Map;
		public readonly IPVD2AppEvents Events;
		public readonly IPVD2App App;
		public readonly Queue<string> UserInput = new Queue<string>();
		public readonly List<KeyValuePair<string, IDataset>> Charts = new List<KeyValuePair<string, IDataset>>();
		public int QueriesChangedCount;
		readonly BlockingCollection<EmptyCallback> mFinished = new BlockingCollection<EmptyCallback>();

		public Host()
		{
			TempDir = Path.Combine(Path.GetTempPath(), "pvd2tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(TempDir);
			Log = new AppLogImpl();
			Map = new EventMap(Log);
			Events = PVD2ProjectEventsImpl.CreatePVD2AppEvents(Map);
			App = PVD2AppImpl.Create(new PVD2AppArgs(Log, this, Map, this, Events, TempDir, 4));
		}

		public static string DataFile(string inName)
		{
			return Path.Combine(AppContext.BaseDirectory, "Data", inName);
		}

		/// <summary>Opens a capture from tests/Data as the active project.</summary>
		public IPVD2App Open(string inDataFile)
		{
			App.OpenProject(DataFile(inDataFile), inDataFile, inDataFile);
			return App;
		}

		public string TempFile(string inName) { return Path.Combine(TempDir, inName); }

		public IEnumerable<AppLogMessage> Messages { get { return Log.Messages; } }

		/// <summary>Runs the next finished-query callback, waiting for it up to ten seconds.</summary>
		public bool Pump()
		{
			EmptyCallback theCallback;
			if (!mFinished.TryTake(out theCallback, 10000))
				return false;
			theCallback();
			return true;
		}

		public string GetScriptUserInput(string inPrompt) { return UserInput.Count > 0 ? UserInput.Dequeue() : null; }
		public void CreateLineChart(string inTitle, IDataset inDataset) { Charts.Add(new KeyValuePair<string, IDataset>(inTitle, inDataset)); }
		public void CreateLineChart(string inTitle, IDataset inDataset, GraphUnitType inUnits) { CreateLineChart(inTitle, inDataset); }
		public void HandleQueriesChanged() { Interlocked.Increment(ref QueriesChangedCount); }
		public void HandleQueryFinished(EmptyCallback inQueryFinishedCallback) { mFinished.Add(inQueryFinishedCallback); }

		public void Dispose()
		{
			App.Dispose();
			try { Directory.Delete(TempDir, true); } catch (IOException) { }
		}
	}
}
