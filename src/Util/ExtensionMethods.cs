using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObjectFrameDBNet;

namespace PVD2Model.Util
{
	public delegate void StreamDataHandler( IObjectFrameDBNet inDB, SDataStream inStream );

	public static class ExtensionMethods
	{
		/// <summary>
		/// False for null, empty and whitespace-only strings.
		/// </summary>
		public static bool IsMeaningful( this string inStr )
		{
			return !string.IsNullOrWhiteSpace( inStr );
		}

		/// <summary>
		/// A null sequence becomes an empty one.
		/// </summary>
		public static IEnumerable<TDataType> ToSafeEnumerable<TDataType>( this IEnumerable<TDataType> inSequence )
		{
			if ( inSequence == null )
				return Enumerable.Empty<TDataType>();
			return inSequence;
		}

		/// <summary>
		/// A null sequence counts 0.
		/// </summary>
		public static int SafeCount<TDataType>( this IEnumerable<TDataType> inSequence )
		{
			return inSequence.ToSafeEnumerable().Count();
		}

		/// <summary>
		/// The value under the key, or the default value when the key is absent.
		/// </summary>
		public static TValue GetValue<TKey, TValue>( this IDictionary<TKey, TValue> inDictionary, TKey inKey )
		{
			TValue theValue;
			if ( inDictionary.TryGetValue( inKey, out theValue ) )
				return theValue;
			return default( TValue );
		}

		/// <summary>
		/// The symmetric difference: items in exactly one of the two sequences. Either may be null.
		/// </summary>
		public static IEnumerable<TDataType> XOR<TDataType>( this IEnumerable<TDataType> inLhs, IEnumerable<TDataType> inRhs )
		{
			IEnumerable<TDataType> theLhs = inLhs.ToSafeEnumerable();
			IEnumerable<TDataType> theRhs = inRhs.ToSafeEnumerable();
			return theLhs.Except( theRhs ).Concat( theRhs.Except( theLhs ) );
		}

		/// <summary>
		/// The items of the sequence that are not in the other one, in their order.
		/// </summary>
		public static IEnumerable<TDataType> Remove<TDataType>( this IEnumerable<TDataType> inSequence, IEnumerable<TDataType> inToRemove )
		{
			HashSet<TDataType> theRemoved = new HashSet<TDataType>( inToRemove.ToSafeEnumerable() );
			return inSequence.ToSafeEnumerable().Where( item => !theRemoved.Contains( item ) );
		}

		/// <summary>
		/// Turns columns into rows: the first item of each column, then the second of each, and so
		/// on, until the shortest column ends. Columns {1,2} and {3,4} give 1,3,2,4.
		/// </summary>
		public static IEnumerable<TDataType> Interleave<TDataType>( this IEnumerable<IEnumerable<TDataType>> inColumns )
		{
			List<IEnumerator<TDataType>> theColumns = inColumns.Select( item => item.GetEnumerator() ).ToList();
			try
			{
				if ( theColumns.Count == 0 )
					yield break;
				while ( theColumns.All( item => item.MoveNext() ) )
				{
					foreach ( IEnumerator<TDataType> theColumn in theColumns )
						yield return theColumn.Current;
				}
			}
			finally
			{
				foreach ( IEnumerator<TDataType> theColumn in theColumns )
					theColumn.Dispose();
			}
		}

		static readonly string FileSystemDateTimeFormat = "yyyy-MM-dd_HH-mm-ss-fffffff";

		/// <summary>
		/// Safe to use in a file name, sorts by time, and reads back with ToFileSystemDateTime to
		/// the same tick.
		/// </summary>
		public static string FormatForFileSystem( this DateTime inTime )
		{
			return inTime.ToString( FileSystemDateTimeFormat, CultureInfo.InvariantCulture );
		}

		public static DateTime ToFileSystemDateTime( this string inStr )
		{
			return DateTime.ParseExact( inStr, FileSystemDateTimeFormat, CultureInfo.InvariantCulture );
		}

		/// <summary>
		/// inFraction 0 gives inStart, 1 gives inEnd.
		/// </summary>
		public static DateTime LinearInterpolate( DateTime inStart, DateTime inEnd, double inFraction )
		{
			long theTicks = inStart.Ticks + (long)( ( inEnd.Ticks - inStart.Ticks ) * inFraction );
			return new DateTime( theTicks, inStart.Kind );
		}

		/// <summary>
		/// Sets the field and fires the event only when the value changes.
		/// </summary>
		public static void SetAndFire<TDataType>( this EmptyCallbackEvent inEvent, ref TDataType ioField, TDataType inValue, IEventLauncher inLauncher )
		{
			if ( !object.Equals( ioField, inValue ) )
			{
				ioField = inValue;
				inEvent.Fire( inLauncher );
			}
		}

		/// <summary>
		/// Logs at the Info level with the current time.
		/// </summary>
		public static void Log( this IAppLog inLog, string inMessage )
		{
			inLog.Log( inMessage, AppLogMessageLevel.Info, DateTime.Now );
		}

		public static void Log( this IAppLog inLog, string inMessage, string inLevel )
		{
			inLog.Log( inMessage, inLevel, DateTime.Now );
		}

		/// <summary>
		/// Logs the exception's full text, stack trace included.
		/// </summary>
		public static void Log( this IAppLog inLog, Exception inException, string inLevel )
		{
			inLog.Log( inException.ToString(), inLevel, DateTime.Now );
		}
	}
}
