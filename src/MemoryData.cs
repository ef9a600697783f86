using System;
using System.Collections.Generic;
using System.Linq;

namespace PVD2Model
{
	///<summary>
	/// Translatable to native code
	///</summary>
	public class EventSpecification
	{
		public readonly string Name;
		public readonly IEnumerable<object> Args;

		public EventSpecification(string n, IEnumerable<object> a)
		{
			Name = n;
			Args = a;
		}
	}
	
	///<summary>
	/// Batch all events during the scope of this object. Automatically
	/// unbatches when the scope is destroyed. 
	///</summary>
	public class ScopedEventBatcher : IDisposable
	{
		/// <summary>
		/// May be null; in that case the batcher does nothing on creation or on Dispose.
		/// </summary>
		private IBatchingEventSystem mSystem;

		public ScopedEventBatcher( IBatchingEventSystem inSystem ) 
		{ 
			mSystem = inSystem;
			if (mSystem != null)
				mSystem.BeginBatch();
		}
		/// <summary>
		/// Each Dispose calls EndBatch, so disposing twice ends two batches; use this in a using
		/// block.
		/// </summary>
		public void Dispose() { if (mSystem != null) mSystem.EndBatch(); }
	}
	
	///<summary>
	///Possible levels of log messages
	///</summary>
	public static class AppLogMessageLevel 
	{
		/// <summary>
		/// Levels are compared as plain strings, so the text values act as identifiers.
		/// </summary>
		public static readonly string SeekToFrame	= "Seek To Frame";
		public static readonly string Seek	= "Seek";
		public static readonly string Info	= "Info";
		public static readonly string Warning = "Warning";
		public static readonly string Error = "Error";
		public static readonly string ScriptOutput = "Script Output";
		public static readonly string ScriptError = "Script Error";
		public static readonly string GlobalError = "Global Error";
		public static readonly string NetworkError = "Network Error";
		public static readonly string DBError = "DB Error";
		public static readonly string DBWarning = "DB Warning";
		public static readonly string Performance = "Performance"; 
	}

	///<summary>
	/// A log message and its associated metadata
	///</summary>
	public class AppLogMessage
	{
		public readonly DateTime Date;
		public readonly string Message;
		public readonly string Level;
		public readonly long LogId;
		
		public AppLogMessage(string inMessage, DateTime inDate, string inLevel, long inLogId)
		{
			Date = inDate;
			Message = inMessage;
			Level = inLevel;
			LogId = inLogId;
		}
		
		/// <summary>
		/// Defaults to the Info level and the current local time.
		/// </summary>
		public AppLogMessage(string inMessage, long inLogId)
			: this( inMessage, DateTime.Now, AppLogMessageLevel.Info, inLogId) {}
		
		public AppLogMessage(string inMessage, string inLevel, long inLogId)
			: this(inMessage, DateTime.Now, inLevel, inLogId) {}
	}
	
	///<summary>
	/// Id for memory allocation. This closely mirrors the native unique Id used by PVD1.
	///</summary>
	public class MemoryEntryId
	{
		public readonly string mType;
		public readonly string mFile;
		public readonly uint mLine;
		
		///<summary>Type field of the unique Id, from the project database</summary>
		public string Type
		{
			get { return mType; }
		}
		
		///<summary>File field of the unique Id, from the project database.
		/// This will return an empty string instead of null.</summary>
		public string File
		{
			get { return mFile; }
		}
		
		///<summary>Line field of the unique Id, from the project database</summary>
		public uint Line
		{
			get { return mLine; }
		}
		
		/// <summary>
		/// Null becomes an empty string. If the marker appears after position zero, everything up
		/// to and including it is removed, along with the final character. For "X::getName() [with
		/// T = Foo]" the result is "Foo".
		/// </summary>
		public static string getValidAllocatorString( string inVal )
		{
			inVal = getValidString( inVal );
			string removalString = "getName() [with T = ";
			int trimStart = inVal.IndexOf( removalString );
			if ( trimStart > 0 )
			{
				int removalEnd = trimStart + removalString.Length;
				inVal = inVal.Substring( removalEnd, inVal.Length - removalEnd - 1 );
			}
			return inVal;
		}
		
		public static string getValidString( string inVal )
		{
			if ( inVal != null )
				return inVal;
			return "";
		}

		public MemoryEntryId( string tp, string fl, uint line )
		{
			mType = getValidAllocatorString( tp );
			mFile = getValidString( fl );
			mLine = line;
		}
		
		/// <summary>
		/// Type and File are never null after construction, so hashing is safe; this stays
		/// consistent with Equals, which compares all three fields.
		/// </summary>
		public override int GetHashCode()
		{
			return Type.GetHashCode() ^ File.GetHashCode() ^ Line.GetHashCode();
		}
		
		public override bool Equals ( object obj )
		{
			MemoryEntryId val = obj as MemoryEntryId;
			return val != null && val.Type == this.Type && val.File == this.File && val.Line == this.Line;
		}
	}
	
	///<summary>
	///Simple optional type
	///</summary>
	public struct Option<TDataType>
	{
		/// <summary>
		/// mData is only meaningful when mType is Some; Value throws for None.
		/// </summary>
		public readonly OptionType mType;
		TDataType mData;
		
		Option( OptionType inType, TDataType inData ) { mType = inType; mData = inData; }

		///<summary>Create an empty optional of type <c>TDataType</c></summary>
		public static Option<TDataType> Create() { return new Option<TDataType>( OptionType.None, default(TDataType) ); }
		///<summary>Create an optional of type <c>TDataType</c>, <c>Optional.Value</c> is inData</summary>
		public static Option<TDataType> Create( TDataType inData ) { return new Option<TDataType>( inData ); }
		
		public Option( TDataType inData ) : this( OptionType.Some, inData ) {}
		
		///<summary>Does this object have a value - useful before using <c>Option.Value</c></summary>
		public bool Exists() { return mType == OptionType.Some; }
		///<summary>The value in the optional</summary>
		public TDataType Value { get { if ( mType == OptionType.None ) throw new InvalidOperationException(); return mData; } }
		
		public override bool Equals( object obj )
		{
			if ( obj is Option<TDataType> )
			{
				Option<TDataType> other = (Option<TDataType>)obj;
				// The static object.Equals handles a null mData.
				return mType == other.mType && Equals( mData, other.mData );
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			// A Some that holds a null reference would throw here.
			if ( mType == OptionType.None ) return 0;
			return mData.GetHashCode();
		}
	}
	
	///<summary>
	///All of the data for one "type group" in the memory view
	///</summary>
	public class MemoryAllocationData
	{
		ulong mBytesAllocated;
		///<summary>How many bytes were allocated total in this type group</summary>
		public ulong BytesAllocated { get { return mBytesAllocated; } }
		
		ulong mAllocCount;
		///<summary>How many allocations happened in this type group</summary>
		public ulong AllocCount { get { return mAllocCount; } }

		ulong mBytesDeallocated;
		///<summary>How many bytes were deallocated</summary>
		public ulong BytesDeallocated { get { return mBytesDeallocated; } }

		ulong mDeallocCount;
		///<summary>How many de-allocations happened</summary>
		public ulong DeallocCount { get { return mDeallocCount; } }
		
		///<summary>How many outstanding allocations - 
		/// <c>BytesAllocated</c> - <c>BytesDeallocated</c>. Exits <c>only</c> if the
		/// data source was a memory snapshot.</summary>
		public readonly Option<long> TotalOutstandingAllocations = Option<long>.Create(); //snapshot only
		
		/// <summary>
		/// This constructor is used for live data, where TotalOutstandingAllocations stays None.
		/// </summary>
		public MemoryAllocationData() {}
		
		public MemoryAllocationData(long inTotal)
		{
			this.TotalOutstandingAllocations = new Option<long>(inTotal);
		}
		
		/// <summary>
		/// The counters are unsigned and only ever increase; deallocations are tracked separately,
		/// never subtracted.
		/// </summary>
		public void UpdateAllocation( uint inVal )
		{
			mBytesAllocated += inVal;
			mAllocCount += 1;
		}

		public void UpdateDeallocation( uint inVal )
		{
			mBytesDeallocated += inVal;
			mDeallocCount += 1;
		}
		
		///<summary> Total of ALLOC and DEALLOC bytes</summary>
		public ulong TotalChurn()
		{
			// Churn is the sum, not the difference: allocating 100 and freeing 40 gives 140.
			return mBytesAllocated + mBytesDeallocated;
		}
	}
}
