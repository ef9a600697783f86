/*
 * Represents one element of an array-valued property of a database object, identified by the
 * object handle, the property handle and an index. Liveness, property reads, references and struct
 * views are all keyed on that property as well as on the index. The type name comes from the
 * element type recorded for the property, not from the owning object.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	public class DBArrayPropertyObjectEntry : DBDataObject
	{
		int m_Index;
		/// <summary>
		/// Raw property id; Property wraps it in a new SPropertyHandle on each access.
		/// </summary>
		int m_Property;
		public DBArrayPropertyObjectEntry(int inHandle, int inProperty, DBEngineBase inEngine, int inIndex, IObjectReference inParent)
			: base(inHandle, inEngine, inParent)
		{
			m_Index = inIndex;
			m_Property = inProperty;
		}
		public int Index { get { return m_Index; } }
		public SPropertyHandle Property { get { return new SPropertyHandle(m_Property); } }
		/// <summary>
		/// Alive only while the index is below that property's current array length.
		/// </summary>
		public override bool IsAlive { get { return base.IsAlive && m_Index < DBImpl.GetArrayPropertyLength(ObjPtr, Property); } }
		public override SFullClassName TypeName { get { return DBImpl.GetObjectTypeName(DBImpl.GetArrayPropertyTypeIndex(Property)); } }
		public override object GetPropertyValue(string inPropName)
		{
			IPropertyAccessor thePropAcc = GetPropertyAccessor(ExpandPropertyName(inPropName));
			if (thePropAcc != null)
			{
				// The name is expanded as usual, then read at this property and index.
				return thePropAcc.GetValue(this, Property, m_Index);
			}
			return null;
		}
		public override IEnumerable<IDBObject> Parents
		{
			get
			{
				yield return m_Parent.Realize(DB);
			}
		}
		public override IObjectReference ToReference()
		{
			return new CArrayPropertyEntryReference(this.Handle, Property, m_Index, m_Parent);
		}
		protected override IDBObject CreateStructObject(string inPrefix)
		{
			DBEngineBase theEngine = base.DB as DBEngineBase;
			// Returns null when the engine is not a DBEngineBase.
			if (theEngine == null)
			{
				return null;
			}
			return new DBArrayPropertyStructEntry(base.Handle, Property, theEngine, m_Index, inPrefix, m_Parent);
		}
	}
}
