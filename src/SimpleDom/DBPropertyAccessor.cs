/*
 * Reads one stored property of a native database object and returns it as a boxed value, a lazy
 * reference or a stream. The constructor works out the extended property type once from the
 * property description. The database is queried for bitflag names only when the stored type is
 * I32. Each of the three GetValue overloads maps that type to an access datatype and calls the
 * matching typed getter on the object's database. The overloads differ only in whether an element
 * index, or a property handle plus an index, is passed along. References and array properties are
 * returned as reference objects that hold the parent object's reference.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
  //Work with a passed in property type to prevent there from being
  //yet another property lookup at property access time.
  public class DBPropertyAccessor : IPropertyAccessor
  {
    private SPropertyHandle m_Handle;
    private SPropertyDesc   m_Desc;
    private EExtendedPropertyType m_PropertyType;
    private int                   m_TypeIndex; //native object type index 

    /// <summary>
    /// Stores the handle, description and type index before computing the property type, because
    /// DoGetPropertyType reads m_Desc and m_TypeIndex.
    /// </summary>
    public DBPropertyAccessor( SPropertyHandle inHandle, SPropertyDesc inDesc, int inTypeIndex, IObjectFrameDBNet inDB )
    {
      m_Handle = inHandle;
      m_Desc = inDesc;
      m_TypeIndex = inTypeIndex;
      m_PropertyType = DoGetPropertyType( inDB );
    }

    private EExtendedPropertyType DoGetPropertyType( IObjectFrameDBNet inDB )
    {
      bool isBitFlags = false;
      if ( m_Desc.m_Type == EPropertyType.I32 )
      {
        // Only an I32 property that has at least one bitflag name registered for this type and
        // name counts as bit flags; an empty name list leaves it a plain integer.
        isBitFlags = inDB.GetU32BitflagNames(m_TypeIndex, m_Desc.m_Name).Any();
      }
      String semantic = m_Desc.m_Semantic;
      // Some property names override the stored semantic. For example, "Groups Mask bits 3"
      // matches the prefix and becomes "hex u32". " Triangle DATA " is lowercased and trimmed to
      // "triangle data", so it is treated as "Triangle data". The prefix check is case-sensitive
      // and runs first.
      if ( m_Desc.m_Name.StartsWith( "Groups Mask bits" ) )
        semantic = "hex u32";
      else if( m_Desc.m_Name.ToLower().Trim() == "triangle data" )
        semantic = "Triangle data";
      // The stored type, the possibly overridden semantic and the bitflag result together select
      // the extended type that every GetValue call switches on.
      return ExtendedPropertyTypes.GetExtendedPropertyType(m_Desc.m_Type, semantic, isBitFlags);
    }


    public EExtendedPropertyType PropertyType
    {
      get
      {
        return m_PropertyType;
      }
    }

    public String Name { get { return m_Desc.m_Name; } }


    /// <summary>
    /// Looks up the type info on each call and dispatches on its access datatype, passing the raw
    /// object pointer and this accessor's handle to the typed database getter.
    /// </summary>
    public object GetValue( IDBObject inObject )
    {
      IntPtr thePtr = inObject.ObjPtr;
      IObjectFrameDBNet db = inObject.DB.DB;
      ExtendedPropertyTypeInfo typeInfo = ExtendedPropertyTypes.GetTypeInfo(this.PropertyType);
      switch (typeInfo.m_AccessType)
      {
        case EDBAccessDatatype.Byte:
          return db.GetPropertyValueByte( thePtr, m_Handle);
        
        case EDBAccessDatatype.Bool:
          // Any nonzero byte counts as true. For example, a stored 2 returns true and only 0
          // returns false.
          return db.GetPropertyValueByte(thePtr, m_Handle) == 0 ? false : true;
        
        case EDBAccessDatatype.Short:
          return db.GetPropertyValueShort(thePtr, m_Handle);
        
        case EDBAccessDatatype.Int:
          return db.GetPropertyValueInt(thePtr, m_Handle);
        
        case EDBAccessDatatype.Long:
          return db.GetPropertyValueLong(thePtr, m_Handle);
        
        case EDBAccessDatatype.Single:
          return db.GetPropertyValueSingle(thePtr, m_Handle);
        
        case EDBAccessDatatype.Double:
          return db.GetPropertyValueDouble(thePtr, m_Handle);
        
        case EDBAccessDatatype.SingleArray:
          return db.GetPropertyValueSingleArray(thePtr, m_Handle);
        
        case EDBAccessDatatype.IntArray:
          return db.GetPropertyValueIntArray(thePtr,m_Handle);
        
        case EDBAccessDatatype.String:
          return db.GetPropertyValueString(thePtr, m_Handle);
        
        case EDBAccessDatatype.ObjectRef:
          //Here, we want to delay both the retrieval of the object handle and the
          //construction of the object itself until we have no choice.
            return new CDBObjectBaseReference(new SObjectHandle(db.GetPropertyValueInt(thePtr, m_Handle)), inObject.ToReference(), m_Desc.m_Name);
        
        case EDBAccessDatatype.ArrayProperty:
          // The range starts at 0 and its upper bound is Int32.MaxValue rather than an element
          // count read here. The array's length is not queried at this point.
          return new CArrayPropertyRangeObjectReference(inObject.ToReference(), 0, Int32.MaxValue, inObject.Handle, m_Handle);

        case EDBAccessDatatype.Stream:
          return db.GetPropertyValueDataStream(thePtr, m_Handle);

        // Access datatypes not listed above produce null instead of an exception, so callers must
        // handle a null value.
        default:
          return null;
      }
    }

    /// <summary>
    /// Same dispatch as the plain overload, except that inIndex is passed to each getter so that
    /// one element is read.
    /// </summary>
    public object GetValue( IDBObject inObject, int inIndex )
    {
      IntPtr thePtr = inObject.ObjPtr;
      IObjectFrameDBNet db = inObject.DB.DB;
      ExtendedPropertyTypeInfo typeInfo = ExtendedPropertyTypes.GetTypeInfo(this.PropertyType);
      switch (typeInfo.m_AccessType)
      {
        case EDBAccessDatatype.Byte:
          return db.GetPropertyValueByte( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.Bool:
          return db.GetPropertyValueByte(thePtr, inIndex, m_Handle) == 0 ? false : true;
        
        case EDBAccessDatatype.Short:
          return db.GetPropertyValueShort( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.Int:
          return db.GetPropertyValueInt( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.Long:
          return db.GetPropertyValueLong( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.Single:
          return db.GetPropertyValueSingle( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.Double:
          return db.GetPropertyValueDouble( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.SingleArray:
          return db.GetPropertyValueSingleArray( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.IntArray:
          return db.GetPropertyValueIntArray( thePtr, inIndex, m_Handle );

        case EDBAccessDatatype.String:
          return db.GetPropertyValueString( thePtr, inIndex, m_Handle );
        
        case EDBAccessDatatype.ObjectRef:
            // The element at inIndex is read as an int and wrapped as an object handle. The
            // referenced object is not resolved here.
            return new CDBObjectBaseReference(new SObjectHandle(db.GetPropertyValueInt(thePtr, inIndex, m_Handle)), inObject.ToReference(), m_Desc.m_Name);
        
        //To model array properties correctly, the client needs to know about the parent object
        //reference in addition to the array property index.
        case EDBAccessDatatype.ArrayProperty:
          return new CArrayPropertyEntryReference( inObject.Handle, m_Handle, inIndex, inObject.ToReference() );

        case EDBAccessDatatype.Stream:
          // Streams have no per-element read in this overload, so an indexed stream request yields
          // null.
          return null;

        default:
          return null;
      }    
    }

    /// <summary>
    /// Passes both inProperty and inIndex to each getter, ahead of this accessor's own handle.
    /// </summary>
    public object GetValue( IDBObject inObject, SPropertyHandle inProperty, int inIndex )
    {
      IntPtr thePtr = inObject.ObjPtr;
      IObjectFrameDBNet db = inObject.DB.DB;
      ExtendedPropertyTypeInfo typeInfo = ExtendedPropertyTypes.GetTypeInfo(this.PropertyType);
      switch (typeInfo.m_AccessType)
      {
        case EDBAccessDatatype.Byte:
          return db.GetPropertyValueByte( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.Bool:
          return db.GetPropertyValueByte(thePtr, inProperty, inIndex, m_Handle) == 0 ? false : true;
        
        case EDBAccessDatatype.Short:
          return db.GetPropertyValueShort( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.Int:
          return db.GetPropertyValueInt( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.Long:
          return db.GetPropertyValueLong( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.Single:
          return db.GetPropertyValueSingle( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.Double:
          return db.GetPropertyValueDouble( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.SingleArray:
          return db.GetPropertyValueSingleArray( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.IntArray:
          return db.GetPropertyValueIntArray( thePtr, inProperty, inIndex, m_Handle );

        case EDBAccessDatatype.String:
          return db.GetPropertyValueString( thePtr, inProperty, inIndex, m_Handle );
        
        case EDBAccessDatatype.ObjectRef:
            return new CDBObjectBaseReference(new SObjectHandle(db.GetPropertyValueInt(thePtr, inProperty, inIndex, m_Handle)), inObject.ToReference(), m_Desc.m_Name);
        
        //To model array properties correctly, the client needs to know about the parent object
        //reference in addition to the array property index.
        case EDBAccessDatatype.ArrayProperty:
          // This branch ignores inProperty and builds the same entry reference as the two-argument
          // overload.
          return new CArrayPropertyEntryReference( inObject.Handle, m_Handle, inIndex, inObject.ToReference() );

        case EDBAccessDatatype.Stream:
          return null;

        default:
          return null;
      }    
    }

    //Bitflag names are looked up by type and property name on every call; the result
    //is not cached between calls.
    public IEnumerable<SPropertyBitflagName> GetBitflagNames(IDBObject inObject)
    {
      // The database is reached through the passed object, not through the one given to the
      // constructor.
      return inObject.DB.DB.GetU32BitflagNames(m_TypeIndex, m_Desc.m_Name);
    }
    
  }
}
