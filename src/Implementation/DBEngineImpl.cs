/*
 * Replays a stream of property value changes against a sequence of database frames, and links a
 * database context to the project's application interface. DBPropertyQueryFrameResultEnumerable
 * hands out one DBPropertyQueryFrameResult per enumeration. That enumerator walks frames and
 * values together, merging by event, and folds every value that comes before each frame into a
 * table keyed by instance and property. DBApplicationInterface forwards notifications to the
 * project and its application interface, and stops playback only for the project's own database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;

namespace PVD2Model.Implementation
{
	/// <summary>
	/// Acts as both the enumerator and each of its items: Current returns this same object, so
	/// values read for one frame change on the next MoveNext.
	/// </summary>
	class DBPropertyQueryFrameResult : IDBPropertyQueryFrameResult, IEnumerator<IDBPropertyQueryFrameResult>
	{
		IEnumerator<DBFrameEntry> mFrames;
		IEnumerator<PropertyQueryResult> mValues;
		DBFrameEntry mFrame;
		/// <summary>
		/// Holds, for each requested instance and property, the latest plain value or the data
		/// stream values gathered since the previous frame.
		/// </summary>
		Dictionary<InstancePropertyObject, List<object> > mProperties = new Dictionary<InstancePropertyObject, List<object> >();
		/// <summary>
		/// True while mValues sits on a value not yet applied; the constructor and Reset prime it
		/// with one MoveNext.
		/// </summary>
		bool mValuesCurrent;
		public DBPropertyQueryFrameResult( IEnumerator<DBFrameEntry> inFrames, IEnumerator<PropertyQueryResult> inValues, IEnumerable<InstancePropertyObject> inProps )
		{
			mFrames = inFrames;
			mValues = inValues;
			SetupProperties( inProps );
			mValuesCurrent = mValues.MoveNext();
		}
		
		public void SetupProperties(IEnumerable<InstancePropertyObject> inProps)
		{
			foreach (InstancePropertyObject propObj in inProps)
			{
				mProperties[propObj] = new List<object>();
			}
		}

		public void SetFrame(DBFrameEntry entry)
		{
			mFrame = entry;
		}

		/// <summary>
		/// Empties only lists whose first entry is an SDataStream, so stream values cover one frame
		/// step while plain values persist until replaced.
		/// </summary>
		public void ResetProperties()
		{
			foreach (KeyValuePair<InstancePropertyObject, List<object>> pair in mProperties)
			{
				object firstObject = pair.Value.FirstOrDefault();
				if (firstObject is SDataStream)
				{
					pair.Value.Clear();
				}
			}
		}
		
		/// <summary>
		/// Throws KeyNotFoundException for a pair not given to the constructor, as the dictionary
		/// indexer does.
		/// </summary>
		public void UpdateInstance( InstancePropertyObject inInst, object inVal )
		{
			List<object> pvec = mProperties[ inInst ];
			if ( pvec.Count == 0 )
			{
				pvec.Add( inVal );
				return;
			}
			//Must be append-only data stream.
			if ( inVal is SDataStream )
				pvec.Add( inVal );
			else
				pvec[0] = inVal;
		}

		public DBFrameEntry FrameData { get { return mFrame; } }

		/// <summary>
		/// The newly built key only matches a stored entry if InstancePropertyObject compares by
		/// value; an unknown pair throws.
		/// </summary>
		public IEnumerable<object> GetFrameValues(SObjectHandle inInstance, SPropertyHandle inProperty)
		{
			return mProperties[new InstancePropertyObject(inInstance, inProperty)];
		}
		public IDBPropertyQueryFrameResult Current { get { return this; } }
		public void Dispose ( ) { mFrames.Dispose(); mValues.Dispose(); }
		object System.Collections.IEnumerator.Current { get { return this; } }
		public bool MoveNext ()
		{
			//Reset the array sizes to make this machine less
			//allocation intensive.
			ResetProperties();
			bool retval = mFrames.MoveNext();
			if ( retval )
			{
				mFrame = mFrames.Current;

				// Applies only values whose event is strictly below the frame's. With frames at
				// events 10 and 20 and values at 5, 8 and 15, the first frame holds the value from
				// 8 (the one from 5 is replaced) and the second holds the value from 15; a value
				// at exactly 10 would wait for the second frame.
				while ( mValuesCurrent
					&& mValues.Current.mEvent < mFrame.mEvent )
				{
					UpdateInstance( new InstancePropertyObject(mValues.Current.mInstance,mValues.Current.mProperty), mValues.Current.mValue );
					mValuesCurrent = mValues.MoveNext();
				}

			}
			return retval;
		}
		/// <summary>
		/// Clears every list, streams and plain values alike, and primes the values enumerator
		/// again so a new pass starts from nothing.
		/// </summary>
		public void Reset()
		{
			foreach ( KeyValuePair<InstancePropertyObject,List<object>> pair in mProperties )
			{
				pair.Value.Clear();
			}
			mFrames.Reset();
			mValues.Reset();
			mValuesCurrent = mValues.MoveNext();
		}
	}

	class DBPropertyQueryFrameResultEnumerable : IEnumerable<IDBPropertyQueryFrameResult>, IDisposable
	{
		IEnumerable<DBFrameEntry> mFrames;
		IEnumerable<PropertyQueryResult> mValues;
		IEnumerable<InstancePropertyObject> mProps;
		public DBPropertyQueryFrameResultEnumerable( IEnumerable<DBFrameEntry> frames, IEnumerable<PropertyQueryResult> values, IEnumerable<InstancePropertyObject> inProps )
		{
			mFrames = frames;
			mValues = values;
			mProps = inProps;
		}
		/// <summary>
		/// Each call gets fresh enumerators over the same sequences, so separate enumerations keep
		/// separate state but share the property list.
		/// </summary>
		public IEnumerator<IDBPropertyQueryFrameResult> GetEnumerator( ) { return new DBPropertyQueryFrameResult( mFrames.GetEnumerator(), mValues.GetEnumerator(), mProps ); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator( ) { return GetEnumerator(); }
		
		/// <summary>
		/// Nulling both fields makes a second call do nothing.
		/// </summary>
		public void Dispose()
		{
			if ( mFrames != null )
			{
				((IDisposable)mFrames).Dispose();
				((IDisposable)mValues).Dispose();
			}
			mFrames = null;
			mValues = null;
			
		}
		
	}


	
	class DBApplicationInterface : IDBApplicationInterface, IProjectAppInterface
	{
		IProjectAppInterface mProjectAppInterface;
		PVD2Project mProject;
		DBContext mContext;
		public DBApplicationInterface(IProjectAppInterface inAppInterface, PVD2Project inProject, DBContext inContext)
		{
			mProjectAppInterface = inAppInterface;
			mProject = inProject;
			mContext = inContext;
		}

		public void QueriesChanged()
		{
			mProjectAppInterface.HandleQueriesChanged();
		}
		
		public void AddQueryObject( QueryObject inObject )
		{
			// Concat is lazy, so each call layers a new sequence over the previous one.
			mContext.OngoingQueries = mContext.OngoingQueries.Concat( new IQueryObject[] { new ApplicationObjectQueryWrapper( inObject ) } );
		}
		public void DBSeeked()
		{
			mProject.DBSeeked();
		}



		public void HandleQueriesChanged()
		{
			mProjectAppInterface.HandleQueriesChanged();
		}
		
		public void HandleQueryFinished( EmptyCallback inQueryFinishedCallback )
		{
			mProjectAppInterface.HandleQueryFinished( inQueryFinishedCallback );
		}
		
		public void StopPlayback()
		{
			// Stops only playback of the project's own database, and only when it is playing
			// forward or backward.
			if ( Object.Equals( mContext.DB.DB, mProject.Context.DB.DB ) ) 
			{
				if ( mProject.PlayState == EPlayState.Playing
					|| mProject.PlayState == EPlayState.PlayingBackwards )
					mProject.PlayState = EPlayState.Stopped;
			}
		}

	}
}
