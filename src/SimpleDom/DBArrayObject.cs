/*
 * Presents a native array object as a DOM node whose children are per-index entry objects. The
 * length is read from the native database on every access. For display, arrays longer than ten
 * elements are split into range objects sized by a power of ten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;
using PVD2Model.Implementation;

namespace PVD2Model.SimpleDom
{
	public class DBArrayObject : DBObjectBase, IEnumerable<IDBObject>
	{
		string m_Name;
		public DBArrayObject( int inHandle, DBEngineBase inEngine, IObjectReference inParent, string inName)
			:base(inHandle,inEngine, inParent)
		{
			m_Parent = inParent;
			m_Name = inName;
		}
		/// <summary>
		/// Asks the native layer each time, so the value follows changes to the array rather than
		/// being cached.
		/// </summary>
		public int Length { get { return DBImpl.GetArrayObjectLength( DBImpl.HandleToPtr( new ObjectFrameDBNet.SObjectHandle(m_Handle) ) ); } }
		/// <summary>
		/// Returns null when DB is not a DBEngineBase; no bounds check is made against Length here.
		/// </summary>
		public DBArrayObjectEntry this[int inIndex] { get { DBEngineBase val = DB as DBEngineBase; return val != null ? new DBArrayObjectEntry( Handle.m_Handle, val, inIndex, ToReference()) : null; } }

		public override string Name { get { return m_Name; } }
		public override IEnumerable<IDBObject> Parents {get { yield return m_Parent.Realize(DB);}}
		public override IObjectReference ToReference() { return new CDBObjectBaseReference(Handle, m_Parent, m_Name); }
		public override IEnumerable<IDBObject> Children { get { foreach (IDBObject obj in this) yield return obj; } }
		public override int NumChildren { get { return Length; } }
		
		/// <summary>
		/// Returns true when the array is short enough to list flat. Otherwise it sets range to the
		/// largest power of ten not exceeding the length. For example, 250 becomes 25 and then 2
		/// while the divider grows to 100, giving range 100; 11 gives range 10.
		/// </summary>
		public static bool BreakdownArray(int inLength, out int range)
		{
			range = inLength;
			if (range <= 10)
				return true;
			int divider = 1;
			while (range > 10) 
			{
				range = range / 10;
				divider *= 10;
			}
			range = divider;
			return false;
		}

		public override IEnumerable<IDBObject> UIChildren
		{
			get
			{
				int len = Length;
				int range;
				if (BreakdownArray(len, out range))
				{
					foreach (IDBObject obj in this)
						yield return obj;
				}
				else
				{
					DBEngineBase val = DB as DBEngineBase;
					if (val != null)
					{
						IObjectReference thisRef = ToReference();
						// With a length of 250 and range 100, this yields the bounds [0,100),
						// [100,200) and [200,250); the end is capped at len.
						for (int idx = 0; idx < len; idx += range)
							yield return new ArrayRangeObject( m_Handle, val, thisRef, idx, Math.Min( idx + range, len ) );
					}
				}
			}
		}
		
		public IEnumerator<IDBObject> GetEnumerator()
		{
			DBEngineBase val = DB as DBEngineBase;
			if (val != null) {
				int len = Length;
				// The reference is built once and shared by every entry in this pass.
				IObjectReference thisRef = ToReference();
				for (int idx = 0; idx < len; ++idx)
					yield return new DBArrayObjectEntry( Handle.m_Handle, val, idx, thisRef );
			}
		}
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
