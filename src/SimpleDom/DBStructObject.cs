/*
 * Presents the properties of a database object that share a dotted prefix as a separate struct
 * object. Names given to it are expanded by putting the prefix and a dot in front. Its raw
 * property list keeps only names under that prefix, with the prefix removed. Both are looked up on
 * the owning class, not on the composite type name this view reports. Its parents are the view one
 * prefix level up, when there is one, and the plain object for the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	public class DBStructObject : DBDataObject, IDBObject
	{
		/// <summary>
		/// Dotted path inside the owning object, such as "a.b".
		/// </summary>
		string m_PropertyPrefix;

		public DBStructObject(SObjectHandle inHandle, DBEngineBase inEngine, string inPropertyPrefix, IObjectReference inReferenceParent)
			: base(inHandle.m_Handle, inEngine, inReferenceParent)
		{
			m_PropertyPrefix = inPropertyPrefix;
		}
		public string PropertyPrefix { get { return m_PropertyPrefix; } }
		/// <summary>The class whose properties the prefix selects from.</summary>
		protected virtual SFullClassName OwnerTypeName { get { return base.TypeName; } }
		public override bool IsTopLevel { get { return false; } }
		/// <summary>
		/// For example, class name "Foo" with prefix "a.b" reports the name "Foo.a.b" in the same
		/// namespace.
		/// </summary>
		public override SFullClassName TypeName { get { SFullClassName theOriginal = base.TypeName; return new SFullClassName(theOriginal.m_Namespace, theOriginal.m_Name + "." + m_PropertyPrefix); } }
		protected override string ExpandPropertyName(string inPostfix)
		{
			return m_PropertyPrefix + "." + inPostfix;
		}
		public override IEnumerable<string> RawProperties
		{
			get
			{
				string thePrefix = m_PropertyPrefix + ".";
				// With prefix "a", the names "a.x" and "a.b.y" give "x" and "b.y", while "ab" and
				// "a." are dropped.
				return GetRawProperties(OwnerTypeName).Where(prop => prop.StartsWith(thePrefix) && prop.Length > thePrefix.Length).Select(prop => prop.Substring(thePrefix.Length));
			}
		}
		public override IEnumerable<IDBObject> Children
		{
			get
			{
				return this.PropertyChildren;
			}
		}
		public override IEnumerable<IDBObject> Parents
		{
			get
			{
				DBEngineBase engine = DB as DBEngineBase;
				if (engine != null)
				{
					IObjectReference theRef = ToReference();
					// Nested prefixes also yield the enclosing view: "a.b" yields "a".
					if (m_PropertyPrefix.IndexOf('.') > 0)
					{
						// Cuts at the last dot, so "a.b.c" yields "a.b"; a prefix whose only dot
						// is its first character is not treated as nested.
						string theNewPrefix = m_PropertyPrefix.Substring(0, m_PropertyPrefix.LastIndexOf('.'));
						yield return new DBStructObject(this.Handle, engine, theNewPrefix, theRef);
					}
					// Always followed by the plain top-level object for the same handle.
					yield return DBObjectBase.Create(this.Handle.m_Handle, engine);
				}
			}
		}
		protected override IPropertyAccessor InternalGetPropertyAccessor(string inPropName)
		{
			// Looks up on OwnerTypeName, which derived classes can override, not on the composite
			// TypeName.
			return DoInternalGetPropertyAccessor(OwnerTypeName, inPropName);
		}
		public override IObjectReference ToReference()
		{
			return new CStructReference(this.Handle, m_PropertyPrefix, m_Parent);
		}
	}
}
