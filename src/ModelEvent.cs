/*
 * Binds an event name to an event map for callbacks with no, one or two typed arguments. Register
 * and UnRegister pass the callback and the name to the map held by ModelEventBase. Fire sends only
 * the name and arguments to the IEventLauncher given at the call, so firing can go through a
 * different object than the one the handlers were registered with.
 */
using PVD2Model.Util;
namespace PVD2Model
{
	public class EmptyCallbackEvent : ModelEventBase
	{
		public EmptyCallbackEvent( string inName, IEventMap inMap ) : base( inName, inMap ) {}
		public void Register( EmptyCallback inCallback )
		{
			EventMap.RegisterEmptyCallbackEventHandler( Name, inCallback );
		}
		public void UnRegister( EmptyCallback inCallback )
		{
			EventMap.UnRegisterEmptyCallbackEventHandler( Name, inCallback );
		}
		/// <summary>
		/// Fire keeps no handler list of its own; dispatch rests wholly with the launcher.
		/// </summary>
		public void Fire( IEventLauncher inMap ) { inMap.FireEvent( Name ); }
	}

	public class SingleArgEvent<TArg0Type> : ModelEventBase
	{
		public SingleArgEvent( string inName, IEventMap inMap ) : base( inName, inMap ) {}
		public void Register( SingleArgDelegate<TArg0Type> inCallback )
		{
			EventMap.RegisterSingleArgEventHandler<TArg0Type>( Name, inCallback );
		}
		public void UnRegister( SingleArgDelegate<TArg0Type> inCallback )
		{
			EventMap.UnRegisterSingleArgEventHandler<TArg0Type>( Name, inCallback );
		}
		public void Fire( IEventLauncher inMap, TArg0Type inArg0 ) { inMap.FireEventArgs( Name, inArg0 ); }
	}

	public class DoubleArgEvent<TArg0Type,TArg1Type> : ModelEventBase
	{
		public DoubleArgEvent( string inName, IEventMap inMap ) : base( inName, inMap ) {}
		public void Register( DoubleArgDelegate<TArg0Type,TArg1Type> inCallback )
		{
			EventMap.RegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( Name, inCallback );
		}
		public void UnRegister( DoubleArgDelegate<TArg0Type,TArg1Type> inCallback )
		{
			EventMap.UnRegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( Name, inCallback );
		}
		public void Fire( IEventLauncher inMap, TArg0Type inArg0, TArg1Type inArg1 ) { inMap.FireEventArgs( Name, inArg0, inArg1 ); }
	}
}
