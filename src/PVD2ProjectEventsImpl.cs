/*
 * Static factory that hands out each concrete event class behind its interface. The concrete
 * classes carry no access modifier and so are internal, which means outside code obtains them only
 * through these methods. Each public Create method forwards to a private Do method that calls the
 * matching constructor with the given map. Every call builds a new instance and nothing is cached.
 */
using PVD2Model;
using PVD2Model.Implementation;

namespace PVD2Model
{
	public static class PVD2ProjectEventsImpl
	{
		/// <summary>
		/// Each Do method returns a fresh object typed as its interface; passing one map to several
		/// of them gives separate instances that all use that map.
		/// </summary>
		static IObjectFrameDBEvents DoCreateObjectFrameDBEvents( IEventMap inMap ) { return new ObjectFrameDBEvents( inMap ); }
		static IDBContextEvents DoCreateDBContextEvents( IEventMap inMap ) { return new DBContextEvents( inMap ); }
		static ILoaderManagerEvents DoCreateLoaderManagerEvents( IEventMap inMap ) { return new LoaderManagerEvents( inMap ); }
		static IPVD2ProjectEvents DoCreatePVD2ProjectEvents( IEventMap inMap ) { return new PVD2ProjectEvents( inMap ); }
		static IPVD2ProjectManagerEvents DoCreatePVD2ProjectManagerEvents( IEventMap inMap ) { return new PVD2ProjectManagerEvents( inMap ); }
		static IPVD2AppEvents DoCreatePVD2AppEvents( IEventMap inMap ) { return new PVD2AppEvents( inMap ); }
		static ILogBufferEvents DoCreateLogBufferEvents( IEventMap inMap ) { return new LogBufferEvents( inMap ); }
		
		public static IObjectFrameDBEvents CreateObjectFrameDBEvents( IEventMap inMap ) { return DoCreateObjectFrameDBEvents( inMap ); }
		public static IDBContextEvents CreateDBContextEvents( IEventMap inMap ) { return DoCreateDBContextEvents( inMap ); }
		public static ILoaderManagerEvents CreateLoaderManagerEvents( IEventMap inMap ) { return DoCreateLoaderManagerEvents( inMap ); }
		public static IPVD2ProjectEvents CreatePVD2ProjectEvents( IEventMap inMap ) { return DoCreatePVD2ProjectEvents( inMap ); }
		public static IPVD2ProjectManagerEvents CreatePVD2ProjectManagerEvents( IEventMap inMap ) { return DoCreatePVD2ProjectManagerEvents( inMap ); }
		/// <summary>
		/// The returned object also implements every interface lower in the chain, because
		/// PVD2AppEvents derives from all the other concrete classes except LogBufferEvents.
		/// </summary>
		public static IPVD2AppEvents CreatePVD2AppEvents( IEventMap inMap ) { return DoCreatePVD2AppEvents( inMap ); }
		public static ILogBufferEvents CreateLogBufferEvents( IEventMap inMap ) { return DoCreateLogBufferEvents( inMap ); }
	}
}
