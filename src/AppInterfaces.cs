using System;
using System.Collections.Generic;

namespace PVD2Model
{
	/// <summary>
	/// Destination of log messages. The shorter Log calls are extension methods in
	/// PVD2Model.Util.ExtensionMethods that forward here.
	/// </summary>
	public interface IAppLog
	{
		void Log( string inMessage, string inLevel, DateTime inTime );
		void LogMultiple( IEnumerable<AppLogMessage> inMessages );
	}

	public interface IAppLogBuffer
	{
		IEnumerable<AppLogMessage> Messages { get; }
		ILogBufferEvents Events { get; }
	}

	public enum GraphUnitType
	{
		Nanoseconds,
	}

	/// <summary>
	/// What the script commands need from the host's user interface.
	/// </summary>
	public interface IAppUI
	{
		string GetScriptUserInput( string inPrompt );
		void CreateLineChart( string inTitle, IDataset inDataset );
		void CreateLineChart( string inTitle, IDataset inDataset, GraphUnitType inUnits );
	}

	/// <summary>
	/// Hook back into the host application for query bookkeeping.
	/// </summary>
	public interface IProjectAppInterface
	{
		void HandleQueriesChanged();
		/// <summary>
		/// The host decides on which thread and when the finished callback runs.
		/// </summary>
		void HandleQueryFinished( EmptyCallback inQueryFinishedCallback );
	}

	public enum OptionType
	{
		None = 0,
		Some,
	}
}
