using System;
using System.Collections.Generic;
using System.Linq;
using PVD2Model.Util;

namespace PVD2Model
{
	/// <summary>
	/// Event map, launcher and batching system in one. Handlers are keyed by event name and run in
	/// registration order; a handler that throws is logged through the log given at construction
	/// and the remaining handlers still run. While a batch is open, events fired through the map
	/// are queued and fired in order when the outermost batch ends.
	/// </summary>
	public class EventMap : IEventMap, IEventLauncher, IBatchingEventSystem
	{
		/// <summary>
		/// Pairs the registered handler, used to find it again on UnRegister, with the call that
		/// passes it the fired event.
		/// </summary>
		class HandlerEntry
		{
			public readonly object mHandler;
			public readonly Action<EventSpecification> mInvoker;
			public HandlerEntry( object inHandler, Action<EventSpecification> inInvoker )
			{
				mHandler = inHandler;
				mInvoker = inInvoker;
			}
		}

		/// <summary>
		/// Fires at once, whether or not a batch is open.
		/// </summary>
		class ImmediateLauncher : IEventLauncher
		{
			EventMap mMap;
			public ImmediateLauncher( EventMap inMap ) { mMap = inMap; }
			public void FireEvent( string inName ) { mMap.DoFire( new EventSpecification( inName, new object[0] ) ); }
			public void FireEventArgs( string inName, params object[] inArgs ) { mMap.DoFire( new EventSpecification( inName, inArgs ) ); }
		}

		IAppLog mLog;
		Dictionary<string, List<HandlerEntry>> mHandlers = new Dictionary<string, List<HandlerEntry>>();
		int mBatchDepth;
		List<EventSpecification> mBatchedEvents = new List<EventSpecification>();
		IEventLauncher mImmediateLauncher;

		public EventMap( IAppLog inLog )
		{
			mLog = inLog;
			mImmediateLauncher = new ImmediateLauncher( this );
		}

		void AddHandler( string inName, object inHandler, Action<EventSpecification> inInvoker )
		{
			List<HandlerEntry> theList;
			if ( !mHandlers.TryGetValue( inName, out theList ) )
			{
				theList = new List<HandlerEntry>();
				mHandlers[inName] = theList;
			}
			theList.Add( new HandlerEntry( inHandler, inInvoker ) );
		}

		void RemoveHandler( string inName, object inHandler )
		{
			List<HandlerEntry> theList;
			if ( mHandlers.TryGetValue( inName, out theList ) )
			{
				int theIndex = theList.FindIndex( item => object.Equals( item.mHandler, inHandler ) );
				if ( theIndex >= 0 )
					theList.RemoveAt( theIndex );
			}
		}

		/// <summary>
		/// Handlers are copied first, so one may register or unregister handlers while it runs.
		/// </summary>
		void DoFire( EventSpecification inEvent )
		{
			List<HandlerEntry> theList;
			if ( !mHandlers.TryGetValue( inEvent.Name, out theList ) )
				return;
			foreach ( HandlerEntry theEntry in theList.ToArray() )
			{
				try
				{
					theEntry.mInvoker( inEvent );
				}
				catch ( Exception e )
				{
					mLog.Log( "Event handler failed for " + inEvent.Name, AppLogMessageLevel.Error );
					mLog.Log( e, AppLogMessageLevel.Error );
				}
			}
		}

		void Fire( EventSpecification inEvent )
		{
			if ( mBatchDepth > 0 )
				mBatchedEvents.Add( inEvent );
			else
				DoFire( inEvent );
		}

		#region IEventMap Members

		public void RegisterEventHandler( string inName, IPVD2EventHandler inHandler )
		{
			AddHandler( inName, inHandler, inEvent => inHandler.HandleEvent( inEvent ) );
		}

		public void UnRegisterEventHandler( string inName, IPVD2EventHandler inHandler )
		{
			RemoveHandler( inName, inHandler );
		}

		public void RegisterEmptyCallbackEventHandler( string inName, EmptyCallback inCallback )
		{
			AddHandler( inName, inCallback, inEvent => inCallback() );
		}

		public void UnRegisterEmptyCallbackEventHandler( string inName, EmptyCallback inCallback )
		{
			RemoveHandler( inName, inCallback );
		}

		public void RegisterSingleArgEventHandler<TArg0Type>( string inName, SingleArgDelegate<TArg0Type> inCallback )
		{
			AddHandler( inName, inCallback, inEvent => inCallback( (TArg0Type)inEvent.Args.ElementAt( 0 ) ) );
		}

		public void UnRegisterSingleArgEventHandler<TArg0Type>( string inName, SingleArgDelegate<TArg0Type> inCallback )
		{
			RemoveHandler( inName, inCallback );
		}

		public void RegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( string inName, DoubleArgDelegate<TArg0Type,TArg1Type> inCallback )
		{
			AddHandler( inName, inCallback, inEvent => inCallback( (TArg0Type)inEvent.Args.ElementAt( 0 ), (TArg1Type)inEvent.Args.ElementAt( 1 ) ) );
		}

		public void UnRegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( string inName, DoubleArgDelegate<TArg0Type,TArg1Type> inCallback )
		{
			RemoveHandler( inName, inCallback );
		}

		#endregion

		#region IEventLauncher Members

		public void FireEvent( string inName )
		{
			Fire( new EventSpecification( inName, new object[0] ) );
		}

		public void FireEventArgs( string inName, params object[] inArgs )
		{
			Fire( new EventSpecification( inName, inArgs ) );
		}

		#endregion

		#region IBatchingEventSystem Members

		public void BeginBatch()
		{
			++mBatchDepth;
		}

		/// <summary>
		/// The queue is taken before firing, so events fired by the handlers go out at once, or
		/// into a new batch that a handler opens.
		/// </summary>
		public void EndBatch()
		{
			--mBatchDepth;
			if ( mBatchDepth == 0 )
			{
				List<EventSpecification> theEvents = mBatchedEvents;
				mBatchedEvents = new List<EventSpecification>();
				foreach ( EventSpecification theEvent in theEvents )
					DoFire( theEvent );
			}
		}

		public IEventLauncher EventLauncher { get { return this; } }
		public IEventLauncher ImmediateEventLauncher { get { return mImmediateLauncher; } }

		#endregion
	}
}
