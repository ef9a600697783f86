/*
 * Holds profiling value types, a holder pairing a native object pointer with a property handle and
 * data stream, and two struct views that address one element of an array object or array property
 * by index. Each view carries its index through every operation. Liveness checks compare the index
 * with the current native length, property reads pass it to the accessor, nested views copy it,
 * and references rebuilt by ToReference include it.
 */
using System;
using ObjectFrameDBNet;
using System.Collections.Generic;

namespace PVD2Model.SimpleDom
{
	///<summary>
	/// Unique Id of an event type
	///</summary>
	public struct ProfileEventId
	{
		public readonly byte mSubsystem;
		public readonly byte mEventId;
		
		public ProfileEventId( byte subsys, byte eid ) { mSubsystem = subsys; mEventId = eid; }
	}
	
	public struct DBProfileEvent
	{
		public readonly ProfileEventId		mId;
		public readonly byte				mCpuId;
		public readonly ThreadPriority		mThreadPriority;
		public readonly uint				mThreadId;
		public readonly ulong				mContextId;
		public readonly ulong				mTimestamp;
		
		/// <summary>
		/// Private, so code outside the struct cannot call this constructor.
		/// </summary>
		private DBProfileEvent( ProfileEventId inId, byte inCpuId, ThreadPriority inPriority, uint inThreadId, ulong inContextId, ulong inTimestamp ) 
		{ 
			mId = inId; 
			mCpuId = inCpuId;
			mThreadPriority = inPriority;
			mThreadId = inThreadId;
			mContextId = inContextId;
			mTimestamp = inTimestamp;
		}
	}
	
	///<summary>
	/// Map an object and a property to a stream of bytes so we can draw some profile data.
	///</summary>
	public class DBProfileStream
	{
		public readonly IntPtr				mObject;
		///<summary>who's running when this stream of events start?</summary>
		public readonly ObjectFrameDBNet.SPropertyHandle	mProperty;
		///<summary>live data stream as property read cursor moves.</summary>
		public readonly ObjectFrameDBNet.SDataStream		mCurrentValue;
		
		public DBProfileStream( IntPtr inObj, ObjectFrameDBNet.SPropertyHandle inProp, ObjectFrameDBNet.SDataStream inVal ) 
		{ 
			mObject = inObj; mProperty = inProp; mCurrentValue = inVal; 
		}
		
		public override string ToString()
		{
			// Reads the current chunk size from the stream at call time, so the text changes as
			// the stream's cursor moves.
			return "{Profile Data, current block size: " + mCurrentValue.mCurrentChunkByteSize + "}";
		}
	}
	
	///<summary>
	/// One entry in an array of objects
	///</summary>
	public class DBArrayStructEntry : DBStructObject
	{
		int m_Index;
		public DBArrayStructEntry( ObjectFrameDBNet.SObjectHandle inHandle, DBEngineBase inEngine, int inIndex, string inPropertyPrefix, IObjectReference inParent )
			: base( inHandle, inEngine, inPropertyPrefix, inParent) 
		{
			m_Index = inIndex;
		}

		public int Index { get { return m_Index; } }
		/// <summary>
		/// The length is read from the native array on each check, so an entry stops being alive
		/// once the array shrinks to or below its index.
		/// </summary>
		public override bool IsAlive { get { return base.IsAlive && m_Index < DBImpl.GetArrayObjectLength( ObjPtr ); } }
		public override object GetPropertyValue(string inPropName)
		{
			IPropertyAccessor am = GetPropertyAccessor( inPropName );
			// Returns null when no accessor matches the name; otherwise the accessor reads the
			// element at this entry's index.
			return am != null ? am.GetValue( this, m_Index ) : null;
		}
		
		public override IObjectReference ToReference() { return new CStructArrayEntryReference( Handle, PropertyPrefix, m_Index, m_Parent ); }
		public override IEnumerable<IDBObject> Parents {get { yield return m_Parent.Realize(DB);}}
		/// <summary>
		/// A nested struct view keeps the same handle, index and parent and changes only the
		/// property prefix.
		/// </summary>
		protected override IDBObject CreateStructObject( string inPrefix ) 
		{
			DBEngineBase val = DB as DBEngineBase;
			return val != null ? new DBArrayStructEntry( Handle, val, m_Index, inPrefix, m_Parent ) : null; 
		}
	}

	///<summary>
	/// One enty in an array of properties
	///</summary>
	public class DBArrayPropertyStructEntry : DBStructObject
	{
		int m_Index;
		ObjectFrameDBNet.SPropertyHandle m_Property;
		public DBArrayPropertyStructEntry( ObjectFrameDBNet.SObjectHandle inHandle,  ObjectFrameDBNet.SPropertyHandle inProperty, DBEngineBase inEngine, int inIndex, string inPropertyPrefix, IObjectReference inParent )
			: base( inHandle, inEngine, inPropertyPrefix, inParent) 
		{
			m_Index = inIndex;
			m_Property= inProperty;
		}
		public int Index { get { return m_Index; } }
		public ObjectFrameDBNet.SPropertyHandle Property { get { return m_Property; } }
		/// <summary>
		/// Checks against the length of this entry's array property on the object, not the object's
		/// own array length.
		/// </summary>
		public override bool IsAlive { get { return base.IsAlive && m_Index < DBImpl.GetArrayPropertyLength( ObjPtr, m_Property ); } }
		/// <summary>
		/// The type comes from the array property's element type index, not from the object handle.
		/// </summary>
		public override ObjectFrameDBNet.SFullClassName TypeName { get { return DBImpl.GetObjectTypeName( DBImpl.GetArrayPropertyTypeIndex( m_Property ) ); } }
		/// <summary>
		/// Reports the element type as the owner type, so property lookups resolve against the
		/// element's class.
		/// </summary>
		protected override ObjectFrameDBNet.SFullClassName OwnerTypeName { get { return TypeName; } }
	
		public override object GetPropertyValue(string inPropName)
		{
			IPropertyAccessor am = GetPropertyAccessor( inPropName );
			// Unlike the object-array entry, the accessor here also receives the property handle,
			// so the read targets that array property's element.
			return am != null ? am.GetValue( this, m_Property, m_Index ) : null;
		}
		
		public override IObjectReference ToReference() { return new CStructArrayPropertyEntryReference( Handle, m_Property, PropertyPrefix, m_Index, m_Parent ); }
		public override IEnumerable<IDBObject> Parents {get { yield return m_Parent.Realize(DB);}}
		protected override IDBObject CreateStructObject( string inPrefix ) 
		{ 
			DBEngineBase val = DB as DBEngineBase;
			// Copies the property handle and index into the nested view, so it reads the same
			// element under a different prefix.
			return val != null ? new DBArrayPropertyStructEntry( Handle, Property, val, m_Index, inPrefix, m_Parent ) : null; 
		}
	}
}
