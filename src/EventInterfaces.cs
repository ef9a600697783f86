/*
 * Declares the event contracts of the model. IEventMap registers handlers by event name in four
 * shapes: a handler object, or a delegate taking no, one or two arguments. IEventLauncher fires an
 * event by name with positional arguments, and IBatchingEventSystem can hold events back while a
 * batch is open. The event-set interfaces form one inheritance chain, each level adding the events
 * of a wider scope: database position, context, loading, project, project manager, then app.
 */
using ObjectFrameDBNet;

namespace PVD2Model
{
	/// <summary>
	/// Receives every event fired under the name it is registered for, with its arguments.
	/// </summary>
	public interface IPVD2EventHandler
	{
		void HandleEvent( EventSpecification inEvent );
	}

	/// <summary>
	/// Handlers are keyed by event name; unregistering removes a handler registered earlier under
	/// the same name.
	/// </summary>
	public interface IEventMap
	{
		void RegisterEventHandler( string inName, IPVD2EventHandler inHandler );
		/// <summary>
		/// The handler must be one that equals the handler registered under the same name; EventMap
		/// compares with object.Equals and removes only the first match.
		/// </summary>
		void UnRegisterEventHandler( string inName, IPVD2EventHandler inHandler );
		void RegisterEmptyCallbackEventHandler( string inName, EmptyCallback inCallback );
		void UnRegisterEmptyCallbackEventHandler( string inName, EmptyCallback inCallback );
		/// <summary>
		/// The type argument must match the runtime type of the first fired argument, because
		/// EventMap casts it; a mismatch throws inside the handler call, where it is logged.
		/// </summary>
		void RegisterSingleArgEventHandler<TArg0Type>( string inName, SingleArgDelegate<TArg0Type> inCallback );
		void UnRegisterSingleArgEventHandler<TArg0Type>( string inName, SingleArgDelegate<TArg0Type> inCallback );
		void RegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( string inName, DoubleArgDelegate<TArg0Type,TArg1Type> inCallback );
		void UnRegisterDoubleArgEventHandler<TArg0Type,TArg1Type>( string inName, DoubleArgDelegate<TArg0Type,TArg1Type> inCallback );
	}

	public interface IEventLauncher
	{
		void FireEvent( string inName );
		/// <summary>
		/// Arguments are positional: single-argument handlers read the first, double-argument
		/// handlers read the first two.
		/// </summary>
		void FireEventArgs( string inName, params object[] inArgs );
	}

	/// <summary>
	/// Between BeginBatch and the matching EndBatch, events fired through EventLauncher are held
	/// back; ImmediateEventLauncher never waits.
	/// </summary>
	public interface IBatchingEventSystem
	{
		/// <summary>
		/// Batches nest, so every BeginBatch needs its own EndBatch; queued events fire only when
		/// the outermost batch ends.
		/// </summary>
		void BeginBatch();
		void EndBatch();
		IEventLauncher EventLauncher { get; }
		/// <summary>
		/// Use this one for an event that must reach its handlers even while a batch is open.
		/// </summary>
		IEventLauncher ImmediateEventLauncher { get; }
	}

	public interface IObjectFrameDBEvents
	{
		EmptyCallbackEvent CurrentEventChanged { get; }
	}

	public interface IDBContextEvents : IObjectFrameDBEvents
	{
		EmptyCallbackEvent SelectedObjectsChanged { get; }
		EmptyCallbackEvent InspectedPropertyChanged { get; }
		EmptyCallbackEvent InspectedObjectChanged { get; }
		EmptyCallbackEvent StoreCameraTransform { get; }
		EmptyCallbackEvent ActiveUserCameraChanged { get; }
		EmptyCallbackEvent OngoingQueriesChanged { get; }
	}

	public interface ILoaderManagerEvents : IDBContextEvents
	{
		EmptyCallbackEvent LoadingFinished { get; }
		EmptyCallbackEvent LoadingPauseChanged { get; }
		SingleArgEvent<double> LoadingProgress { get; }
	}

	public interface IPVD2ProjectEvents : ILoaderManagerEvents
	{
		EmptyCallbackEvent DirtyChanged { get; }
		EmptyCallbackEvent WatchedObjectsChanged { get; }
		EmptyCallbackEvent HiddenObjectsChanged { get; }
		EmptyCallbackEvent WatchedPropertiesChanged { get; }

		SingleArgEvent<IObjectFrameDBNet> BeforeContextChanged { get; }
		EmptyCallbackEvent ContextChanged { get; }

		EmptyCallbackEvent ClipsChanged { get; }
		EmptyCallbackEvent ClipNameChanged { get; }
		EmptyCallbackEvent PlaystateChanged { get; }

		EmptyCallbackEvent AnnotationsChanged { get; }
		EmptyCallbackEvent SelectedAnnotationChanged { get; }

		EmptyCallbackEvent SelectedClipChanged { get; }

		EmptyCallbackEvent LastSaveFilenameChanged { get; }

		EmptyCallbackEvent TitleChanged { get; }
		EmptyCallbackEvent MenuTitleChanged { get; }

		EmptyCallbackEvent CollapsedProfileThreadsChanged { get; }
		EmptyCallbackEvent HiddenProfileEventsChanged { get; }
	}

	public interface IPVD2ProjectManagerEvents : IPVD2ProjectEvents
	{
		EmptyCallbackEvent ProjectsChanged { get; }
		EmptyCallbackEvent ActiveProjectChanged { get; }
		EmptyCallbackEvent CustomPropertiesChanged { get; }
	}

	public interface IPVD2AppEvents : IPVD2ProjectManagerEvents
	{
		EmptyCallbackEvent DynamicCommandsChanged { get; }
		/// <summary>
		/// LogMessagesAdded is also declared on ILogBufferEvents, so app-level and log-buffer
		/// listeners subscribe through different objects.
		/// </summary>
		EmptyCallbackEvent LogMessagesAdded { get; }
	}

	public interface ILogBufferEvents
	{
		EmptyCallbackEvent LogMessagesAdded { get; }
	}
}
