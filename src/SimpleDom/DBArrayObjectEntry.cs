/*
 * Represents one element of an array object in the database as an object of its own, identified by
 * the array's handle plus an index. Property reads pass the index to the accessor. The element
 * counts as alive only while its index is below the array's current length. References and struct
 * views made from it carry the same handle, index and parent.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	public class DBArrayObjectEntry : DBDataObject
	{
		int m_Index;
		public DBArrayObjectEntry(int inHandle, DBEngineBase inEngine, int inIndex, IObjectReference inParent)
			: base(inHandle, inEngine, inParent)
		{
			m_Index = inIndex;
		}
		public int Index { get { return m_Index; } }
		/// <summary>
		/// For example, index 3 stops being alive once the array shrinks to 3 elements.
		/// </summary>
		public override bool IsAlive { get { return base.IsAlive && m_Index < DBImpl.GetArrayObjectLength(ObjPtr); } }
		public override object GetPropertyValue(string inPropName)
		{
			IPropertyAccessor thePropAcc = GetPropertyAccessor(ExpandPropertyName(inPropName));
			if (thePropAcc != null)
			{
				return thePropAcc.GetValue(this, m_Index);
			}
			return null;
		}
		public override IEnumerable<IDBObject> Parents
		{
			get
			{
				// The only parent is the stored parent reference, realized against this database.
				yield return m_Parent.Realize(DB);
			}
		}
		public override IObjectReference ToReference()
		{
			return new CArrayEntryReference(this.Handle, m_Index, m_Parent);
		}
		protected override IDBObject CreateStructObject(string inPrefix)
		{
			DBEngineBase theEngine = base.DB as DBEngineBase;
			// Without a DBEngineBase engine no struct view can be built, so null is returned.
			if (theEngine == null)
			{
				return null;
			}
			return new DBArrayStructEntry(base.Handle, theEngine, m_Index, inPrefix, m_Parent);
		}
	}
}
