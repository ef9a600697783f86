/*
 * Wraps objects of an ObjectFrameDBNet database, identified by integer handles, with lazy lookups
 * of pointer and type name. DBObjectBase.Create picks the wrapper class for a handle. Property
 * names come from RawProperties, and accessors are found through the engine by type name and
 * property name. Dotted property names are grouped into struct child objects, and object-valued
 * properties are resolved into further child objects. For Nx joint types, property names ending in
 * " 1" or " 2" are shown as "Attachment Point 0./1." entries and translated back before the engine
 * lookup.
 */
using System.Linq;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
	/// <summary>
	/// Equality and the hash code depend only on the handle value.
	/// </summary>
	public class DBHandleBasedObject
	{
		protected int m_Handle;
		protected DBEngineBase m_Engine;
		protected SFullClassName m_TypeName;
		private System.IntPtr m_ObjPtr;
		public SObjectHandle Handle { get { return new SObjectHandle(m_Handle); } }
		/// <summary>
		/// IntPtr.Zero marks a pointer that has not been resolved yet. It is looked up from the
		/// handle on first use and cached.
		/// </summary>
		public System.IntPtr ObjPtr { get {
			if (m_ObjPtr == System.IntPtr.Zero) {
				m_ObjPtr = DBImpl.HandleToPtr(Handle);
			}
			return m_ObjPtr; } }

		public IObjectFrameDBNet DBImpl { get { return m_Engine.DB; } }

		public DBHandleBasedObject(int inHandle, DBEngineBase inEngine)
		{
			m_Handle = inHandle;
			m_Engine = inEngine;
	    }

		public DBHandleBasedObject(SSimpleObjectInfo inInfo, DBEngineBase inEngine) {
			m_Handle = inInfo.m_Handle.m_Handle;
			m_Engine = inEngine;
			// This constructor fills the type name and pointer up front from the object info, so
			// the lazy lookups are skipped.
			m_TypeName = DBImpl.GetObjectTypeName(inInfo.TypeIndex);
			m_ObjPtr = inInfo.Ptr;
	    }

		public IObjectFrameDB DB { get { return m_Engine; } }
		public virtual SFullClassName TypeName { get {
			// A null name marks a type name that has not been read yet; it is resolved from the
			// object pointer on first use.
			if (m_TypeName.m_Name == null) {m_TypeName = DBImpl.GetObjectTypeName(ObjPtr);}
			return m_TypeName; } }

		public virtual bool IsAlive { get { return DB.IsObjectAlive(Handle); } }

		public override bool Equals(object obj) {
			DBObject obj2 = obj as DBObject;
			return obj2 != null && this.m_Handle == obj2.m_Handle;
		}

		public override int GetHashCode() {
			return m_Handle;
		}
	};

	public class DBObjectBase : DBHandleBasedObject, IDBObject
	{
		protected IObjectReference m_Parent;

	    /// <summary>
	    /// Turns database pointers into wrappers through their handles and drops entries for which
	    /// Create returns null, such as handle 0. The query is lazy and runs each time it is
	    /// enumerated.
	    /// </summary>
	    protected System.Collections.Generic.IEnumerable<IDBObject> Convert(System.Collections.Generic.IEnumerable<System.IntPtr> inItems) {
	        var r = from item in inItems
	                select DBObjectBase.Create(DBImpl.PtrToHandle(item).m_Handle, (IObjectFrameDB)m_Engine);
	        return from item in r
	        where item != null
	        select item;
	    }

	    protected System.Collections.Generic.IEnumerable<IDBObject> Convert(System.Collections.Generic.IEnumerable<System.IntPtr> inItems, IObjectReference inParent) {
	        var r = from item in inItems
	                select DBObjectBase.Create(DBImpl.PtrToHandle(item).m_Handle, (IObjectFrameDB)m_Engine, inParent, "");
	        return from item in r
	        where item != null
	        select item;
	    }
		public int GetHandleValue() { return m_Handle;}

	    /// <summary>
	    /// Handle 0, or an engine that is not a DBEngineBase, gives null. An array object becomes a
	    /// DBArrayObject only when a parent reference is given; otherwise it is wrapped as a plain
	    /// DBObject.
	    /// </summary>
	    public static DBObjectBase Create(int inHandle, IObjectFrameDB inEngine, IObjectReference inParent, string inObjectName) {
			if (inHandle == 0) {
				return null;
			}
			DBEngineBase engine = inEngine as DBEngineBase;
			if (engine == null) return null;
			if (inEngine.DB.IsArrayObject(inEngine.DB.HandleToPtr(new SObjectHandle(inHandle))) && inParent != null) {
				return new DBArrayObject(inHandle, engine, inParent, inObjectName);
			}
			return new DBObject(inHandle, engine, inParent);
		}
		public static DBObjectBase Create(int inHandle, IObjectFrameDB inEngine) {
			return Create(inHandle, inEngine, null, "");
		}

	    /// <summary>
	    /// Prefers a non-empty Name and falls back to ToString; a null object gives "".
	    /// </summary>
	    public static string IdentifyingString(IDBObject inObject) {
	        if (inObject != null) {
	            string tempItem = inObject.Name;
	            if (tempItem == null || tempItem.Length == 0) tempItem = inObject.ToString();
	            return tempItem;
	        }
	        return "";
	    }
	    /// <summary>
	    /// Uses the live object when the reference can still be realized, otherwise the reference's
	    /// own text form.
	    /// </summary>
	    public static string IdentifyingString(IObjectReference inObjectReference, bool inDisplayNamespaces, IObjectFrameDB inDB)
	    {
	        IDBObject liveObject = inObjectReference.Realize(inDB);
	        if (liveObject != null)
	            return IdentifyingString(liveObject);
	        return inObjectReference.ToDBString(inDisplayNamespaces, inDB);
	    }

		protected DBObjectBase(int inHandle, DBEngineBase inEngine, IObjectReference inParent): base(inHandle, inEngine){
			m_Parent = inParent;
		}
		protected DBObjectBase(SSimpleObjectInfo inInfo, DBEngineBase inEngine, IObjectReference inParent)
			: base(inInfo, inEngine)
		{
			m_Parent = inParent;
		}

		public virtual bool IsTopLevel { get {
			SSimpleObjectInfo info = DBImpl.HandleToSimpleObject(Handle);
			return (info.IsArray == false && info.IsTopLevelInstance == true);
		} }

		/// <summary>
		/// Lazily yields child objects. Each dotted property contributes one struct object per
		/// prefix before the first dot: "pose.x" and "pose.y" together yield a single struct
		/// "pose", and the dictionary acts as a set of prefixes already seen. Undotted object-id or
		/// array properties yield their realized objects, and references that cannot be realized
		/// are skipped.
		/// </summary>
		public virtual System.Collections.Generic.IEnumerable<IDBObject> PropertyChildren { get {
			System.Collections.Generic.Dictionary<string, bool> theStructItems = new System.Collections.Generic.Dictionary<string, bool>();
			foreach(string prop in RawProperties) {
				if(prop.Contains('.')) {
					string structName = prop.Substring(0, prop.IndexOf('.'));
					if (theStructItems.ContainsKey(structName) == false) {
						theStructItems.Add(structName, true);
						yield return CreateStructObject(ExpandPropertyName(structName));
					}
				}
				else
				{
					var theType = GetPropertyType(prop);
					if (IsObjectPropertyType(theType)) {
						object theVal = GetPropertyValue(prop);
						IObjectReference theObjectReference = theVal as IObjectReference;
						if(theObjectReference != null)
						{
							IDBObject theObject = theObjectReference.Realize(DB);
							if (theObject != null)
								yield return theObject;
						}
					}
				}
			}
		} }

		public virtual System.Collections.Generic.IEnumerable<IDBObject> Children { get {
			return PropertyChildren;
		} }
		/// <summary>
		/// Enumerates the whole child sequence on every call, so each call repeats the property
		/// lookups.
		/// </summary>
		public virtual int NumChildren { get {
			return Children.Count();
		} }
		public virtual System.Collections.Generic.IEnumerable<IDBObject> UIChildren { get {
			return Children;
		} }
		public virtual System.Collections.Generic.IEnumerable<IDBObject> Parents { get {
			return new IDBObject[0];
		} }
		private static bool IsObjectPropertyType(EExtendedPropertyType inType)
		{
			return (inType == EExtendedPropertyType.ObjectId || inType == EExtendedPropertyType.ArrayProperty);
		}

		private static bool IsArrayObjectType(EExtendedPropertyType inType)
		{
			return (inType == EExtendedPropertyType.ArrayProperty);
		}

		/// <summary>
		/// Leaves out dotted (struct member) names and array-typed properties, because these appear
		/// as children instead.
		/// </summary>
		public virtual System.Collections.Generic.IEnumerable<string> Properties { get {
			return from prop in RawProperties
				where (!prop.Contains('.') && !IsArrayObjectType(GetPropertyType(prop)))
				select prop;
		} }
		/// <summary>
		/// Returns null, or Unknown in GetPropertyType, when no accessor exists for the name.
		/// </summary>
		public virtual object GetPropertyValue(string inPropName) {
			IPropertyAccessor theAccessor = GetPropertyAccessor(inPropName);
			if (theAccessor != null) return theAccessor.GetValue(this);
			return null;
		}
		public virtual EExtendedPropertyType GetPropertyType(string inPropName) {
			IPropertyAccessor theAccessor = GetPropertyAccessor(inPropName);
			if (theAccessor != null) return theAccessor.PropertyType;
			return EExtendedPropertyType.Unknown;
		}
		// Nx joints have odd names, for structured names the objects appear as <struct>.<attr>
		// while for joints that would be a name but a more useful name would be attachmentpoint0.<attr>
		// or attachmentpoINt1.<attr>
		protected string MaybeMangleNxJointPropertyNames(SFullClassName inTypeName, string inPropName)
		{
			string typeName = inTypeName.m_Name;
			if(typeName.StartsWith("Nx") && typeName.Contains("Joint"))
			{
				if (!(inPropName.Contains("Swing") || inPropName.Contains("swing")))
				{
					if (inPropName.EndsWith(" 1"))
						return string.Format("Attachment Point 0.{0}", inPropName.Substring(0, inPropName.Length - 2));
					else if (inPropName.EndsWith(" 2"))
						return string.Format("Attachment Point 1.{0}", inPropName.Substring(0, inPropName.Length - 2));
				}
			}
			return inPropName;
		}
		/// <summary>
		/// Reverses the mangling so the engine sees the stored name: "Attachment Point 0.Anchor"
		/// becomes "Anchor 1" and "Attachment Point 1.Anchor" becomes "Anchor 2". Both prefixes
		/// have the same length, so one Substring offset serves both.
		/// </summary>
		protected string MaybeDeMangleNxJointPropertyNames(SFullClassName inTypeName, string inPropName)
		{
			string typeName = inTypeName.m_Name;
			if (typeName.StartsWith("Nx") && typeName.Contains("Joint"))
			{
				if (inPropName.StartsWith("Attachment Point 0."))
					return string.Format("{0} {1}", inPropName.Substring("Attachment Point 0.".Length), "1");
				else if (inPropName.StartsWith("Attachment Point 1."))
					return string.Format("{0} {1}", inPropName.Substring("Attachment Point 0.".Length), "2");
			}
			return inPropName;
		}
		/// <summary>
		/// Name resolution runs in this order: ExpandPropertyName (unchanged in this class), then
		/// de-mangling for joints, then the engine lookup by this object's type name.
		/// </summary>
		public virtual IPropertyAccessor GetPropertyAccessor(string inPropName) {
			return InternalGetPropertyAccessor(ExpandPropertyName(inPropName));
		}
		public virtual IObjectReference ToReference() { return new CDBObjectBaseReference(Handle, m_Parent, ""); }

		protected virtual string ExpandPropertyName(string inPostfix) {return inPostfix;}

		protected IPropertyAccessor DoInternalGetPropertyAccessor(SFullClassName inTypeName, string inPropName)
		{
			return m_Engine.GetProperty(inTypeName, MaybeDeMangleNxJointPropertyNames(inTypeName,inPropName));
		}

		protected virtual IPropertyAccessor InternalGetPropertyAccessor(string inPropName) {
			return DoInternalGetPropertyAccessor(TypeName, inPropName);
		}

		protected virtual IDBObject CreateStructObject(string inPrefix)
		{
			DBEngineBase theBase = DB as DBEngineBase;
			if (theBase == null) return null;
			return new DBStructObject(Handle, theBase, inPrefix, ToReference());
		}

		/// <summary>
		/// The base class only offers the database's general custom properties; DBDataObject adds
		/// type-specific ones.
		/// </summary>
		public virtual System.Collections.Generic.IEnumerable<string> RawProperties { get {
			return from prop in DB.GeneralCustomProperties select prop.Key;
		} }

		/// <summary>
		/// Checks "Name" first and then "name", and only accepts a property of type String;
		/// otherwise the result is "".
		/// </summary>
		public virtual string Name { get {
			if (GetPropertyType("Name") == EExtendedPropertyType.String) return PVD2Model.Util.StringFormatting.ToSafeString(GetPropertyValue("Name"));
			if (GetPropertyType("name") == EExtendedPropertyType.String) return PVD2Model.Util.StringFormatting.ToSafeString(GetPropertyValue("name"));
			return "";
		} }

		public override string ToString() {
			return ToReference().ToDBString(true, DB);
		}
	};

	public class DBDataObject : DBObjectBase
	{
		public DBDataObject(int inHandle, DBEngineBase inEngine, IObjectReference inReferenceParent)
			: base(inHandle, inEngine, inReferenceParent)
		{
		}
		public DBDataObject(SSimpleObjectInfo inInfo, DBEngineBase inEngine, IObjectReference inReferenceParent)
			: base(inInfo, inEngine, inReferenceParent)
		{
		}

		/// <summary>
		/// Concatenates the general custom properties, the custom properties of inTypeName and the
		/// type's own property names, in that order. Joint names are mangled based on this object's
		/// TypeName. A mangled name such as "Attachment Point 0.Anchor" contains a dot, so
		/// PropertyChildren shows it inside an "Attachment Point 0" struct.
		/// </summary>
		public System.Collections.Generic.IEnumerable<string> GetRawProperties(SFullClassName inTypeName) {
			var myProp = from prop in DBImpl.GetProperties(inTypeName) select DBImpl.GetPropertyDesc(prop).m_Name;
			var mangledProp = myProp;
			var typeName = TypeName;
			if(typeName.m_Name.StartsWith("Nx") && typeName.m_Name.Contains("Joint"))
				mangledProp = from prop in myProp select MaybeMangleNxJointPropertyNames(typeName,prop);
			var genericProp = from prop in DB.GetSpecificCustomProperties(inTypeName) select prop.Key; //Add in data objects only.
			return base.RawProperties.Concat(genericProp.Concat(mangledProp));
		}

		public override System.Collections.Generic.IEnumerable<string> RawProperties{ get{
			return GetRawProperties(TypeName);
		} }
	};
}
