/*
 * Serializable references that name a location in the object database: a whole object, an
 * array-object entry, a struct view, a range of an array object or array property, or an entry of
 * an array property. Each type pairs an IsAlive check against the database with Realize, which
 * builds the matching IDBObject only when the database is a DBEngineBase and, for every type but
 * the whole-object reference, only while IsAlive holds. ToDBString builds a display label whose
 * type name passes through GetObjectTypeName and ProcessObjectName around the "###" namespace
 * marker. Parent links chain references into a path, which NavigateTo extends with nested ranges.
 */
using System;
using ObjectFrameDBNet;
using PVD2Model;
using PVD2Model.SimpleDom;
namespace PVD2Model.SimpleDom
{
  /// <summary>
  ///  Something that references an object in the database
  /// </summary>
  public class CDBObjectBaseReference : IObjectReference
  {
    /// <summary>
    /// Only the raw m_Handle value takes part in Equals and in the non-zero test in ToDBString; the
    /// parent and name are passed to Realize and serialized but ignored by Equals.
    /// </summary>
    SObjectHandle m_Handle;
    IObjectReference m_Parent;
    string m_Name;
    public SObjectHandle Handle{get{return m_Handle;}}
    public CDBObjectBaseReference( SObjectHandle inHandle, IObjectReference inParent, string inName )
    {
      m_Handle = inHandle;
      m_Parent =inParent;
      m_Name = inName;
    }
    public CDBObjectBaseReference( SObjectHandle inHandle ) : this( inHandle, null, "" ) { }
    /// <summary>
    /// The default handle value is 0, which ToDBString reports as "InvalidHandle".
    /// </summary>
    public CDBObjectBaseReference() : this( new SObjectHandle( 0 ), null, "" ) { }

    public IObjectReference Parent { get { return m_Parent; } }

    /// <summary>
    /// Unlike the other reference types here, no IsAlive check comes first. The object is created
    /// whenever inDB is a DBEngineBase, and null is returned otherwise.
    /// </summary>
    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db != null )
      {
        return DBObjectBase.Create( m_Handle.m_Handle, inDB, m_Parent, m_Name );
      }
      return null;
    }
    /// <summary>
    /// Example: namespace "Ns" with name "Foo" gives "Ns###Foo", while a null or empty namespace
    /// gives "Foo". ProcessObjectName splits on the same "###" marker, so the two must stay in
    /// step.
    /// </summary>
    public static string GetObjectTypeName( SFullClassName inName )
    {
      if ( inName.m_Namespace!= null && inName.m_Namespace.Length > 0 )
        return string.Format( "{0}###{1}", inName.m_Namespace, inName.m_Name );
      return inName.m_Name;
    }
    /// <summary>
    /// Turns "Ns###Name" into "Ns.Name", or into "Name" when namespaces are hidden. Input without
    /// the separator comes back whole, an empty name too.
    /// </summary>
    public static string ProcessObjectName( string inName, bool inDisplayNamespaces )
    {
      string[] split_name = inName.Split( new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries );
      // RemoveEmptyEntries drops blank parts, so "###Foo" yields a single part and comes back as
      // "Foo". A string with three or more parts returns only its first.
      if ( split_name.Length == 2 )
      {
        if ( inDisplayNamespaces )
          return string.Format( "{0}.{1}", split_name[0], split_name[1] );
        return split_name[1];
      }
      return split_name.Length > 0 ? split_name[0] : inName;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      if ( m_Handle.m_Handle != 0 )
      {
        // The handle is turned into a pointer and then into its full class name, which
        // GetObjectTypeName joins with "###".
        string obj_name = GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) );
        // The "{Failed Reference}" placeholder contains no "###", so ProcessObjectName returns it
        // unchanged.
        if ( obj_name == null || obj_name.Length == 0 ) obj_name = "{Failed Reference}";
        // The handle is passed as an extra format argument, but "{0}" prints only the type name.
        // For example, "Ns###Foo" becomes "Ns.Foo", or "Foo" when namespaces are hidden.
        return ProcessObjectName( string.Format( "{0}", obj_name, m_Handle.m_Handle ), inDisplayNamespaces );
      }
      return "InvalidHandle";
    }
    public bool IsAlive(IObjectFrameDB inDB )
    {                
      return inDB.IsObjectAlive( m_Handle );
    }
    public override bool Equals( object obj )
    {
      CDBObjectBaseReference other = obj as CDBObjectBaseReference;
      // Only the raw handle counts, so two references to one object built with different parents
      // or names are equal.
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle);
    }
    public override int GetHashCode()
    {
      return m_Handle.GetHashCode();
    }
    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      // Each field is passed by ref, so the serializer can assign it as well as read it; Parent is
      // handed over as an IObjectReference in its own right.
      inSerializer.Serialize( "Name", ref m_Name );
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
    }
  }
}
namespace PVD2Model.SimpleDom
{
  /// <summary>
  ///  Something that references an object array entry in the database
  /// </summary>
  public class CArrayEntryReference : IObjectReference, IArrayEntryReference
  {
    SObjectHandle m_Handle;
    int m_EntryIndex;
    IObjectReference m_Parent;
    public SObjectHandle Handle { get { return m_Handle; } }
    public int EntryIndex { get { return m_EntryIndex; } }
    public IObjectReference Parent { get { return m_Parent; } }

    public CArrayEntryReference( SObjectHandle inHandle, int inEntryIndex, IObjectReference inParent)
    {
      m_Handle = inHandle;
      m_EntryIndex = inEntryIndex;
      m_Parent = inParent;
    }
    public CArrayEntryReference() : this( new SObjectHandle(),0,null ) { }

    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      // The entry is built only while its index is still inside the live array, so a reference
      // into a shrunk array realizes to null.
      if ( IsAlive( inDB ) )
      {
        return new DBArrayObjectEntry( m_Handle.m_Handle, base_db, m_EntryIndex, m_Parent );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      // A database that is not a DBEngineBase yields an empty label rather than "InvalidHandle".
      if ( base_db == null )
        return "";
      if ( m_Handle.m_Handle != 0 )
      {
        // The result has the form "Type[index]", and the whole string goes through
        // ProcessObjectName, so the index survives the namespace split: "Ns###Foo[3]" becomes
        // "Ns.Foo[3]" or "Foo[3]". Argument {1}, the handle, is not printed.
        return CDBObjectBaseReference.ProcessObjectName(
          string.Format( "{0}[{2}]",
            CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) ),
          m_Handle.m_Handle, m_EntryIndex ), inDisplayNamespaces );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      // The entry is alive when the object exists and its array length exceeds the index: with
      // length 3, index 2 is alive and index 3 is not. The && skips the length query when the
      // object is dead.
      return inDB.IsObjectAlive( m_Handle ) && (int)( inDB.DB.GetArrayObjectLength( inDB.DB.HandleToPtr( m_Handle ) ) ) > m_EntryIndex;
    }
    public override bool Equals( object obj )
    {
      CArrayEntryReference other = obj as CArrayEntryReference;
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle && m_EntryIndex == other.m_EntryIndex );
    }
    public override int GetHashCode()
    {
      return m_Handle.GetHashCode() ^ m_EntryIndex;
    }
    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "EntryIndex", ref m_EntryIndex );
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
    }
   }
}
namespace PVD2Model.SimpleDom
{

  /// <summary>
  ///  A struct reference
  /// </summary>
  public class CStructReference : IObjectReference, IStructEntryReference
  {
    SObjectHandle m_Handle;
    string m_PropertyPrefix;
    IObjectReference m_Parent;
    public SObjectHandle Handle { get { return m_Handle; } }
    public string PropertyPrefix { get { return m_PropertyPrefix; } }
    public IObjectReference Parent { get { return m_Parent; } }

    public CStructReference( SObjectHandle inHandle, string inPrefix, IObjectReference inParent )
    {
      m_Handle = inHandle;
      m_PropertyPrefix = inPrefix;
      m_Parent = inParent;
    }
    public CStructReference() : this( new SObjectHandle(),"",null ) {}
    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      // Liveness depends only on the owning object; the prefix is not checked against the
      // database.
      if ( IsAlive( inDB ) )
      {
        return new DBStructObject( m_Handle, base_db, m_PropertyPrefix, m_Parent );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return "";
      if ( m_Handle.m_Handle != 0 )
      {
        // The result has the form "Type.prefix": "Ns###Foo" with prefix "pos" becomes "Ns.Foo.pos"
        // or "Foo.pos". The handle argument is not printed.
        return CDBObjectBaseReference.ProcessObjectName(
          string.Format( "{0}.{1}",
            CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) ),
          m_PropertyPrefix, m_Handle.m_Handle ), inDisplayNamespaces );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      return inDB.IsObjectAlive( m_Handle );
    }
    public override bool Equals( object obj )
    {
      CStructReference other = obj as CStructReference;
      // Prefixes are compared with string ==, which compares by value.
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle
        && m_PropertyPrefix == other.m_PropertyPrefix );
    }
    public override int GetHashCode()
    {
      // Combines the handle hash with the prefix's string hash, so the prefix must be non-null
      // here.
      return m_Handle.GetHashCode() ^ m_PropertyPrefix.GetHashCode();
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "PropertyPrefix", ref m_PropertyPrefix );
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
    }
  }
}
namespace PVD2Model.SimpleDom
{

  /// <summary>
  ///  A struct reference
  /// </summary>
  public class CStructArrayEntryReference : IObjectReference, IArrayEntryReference, IStructEntryReference
  {
    SObjectHandle m_Handle;
    string m_PropertyPrefix;
    int m_EntryIndex;
    IObjectReference m_Parent;
    public SObjectHandle Handle { get { return m_Handle; } }
    public string PropertyPrefix { get { return m_PropertyPrefix; } }
    public int EntryIndex { get { return m_EntryIndex; } }
    public IObjectReference Parent { get { return m_Parent; } }

    public CStructArrayEntryReference( SObjectHandle inHandle, string inPrefix, int inEntryIndex, IObjectReference inParent )
    {
      m_Handle = inHandle;
      m_PropertyPrefix = inPrefix;
      m_EntryIndex = inEntryIndex;
      m_Parent = inParent;
    }
    public CStructArrayEntryReference() : this( new SObjectHandle(), "", 0, null ) { }

    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      // The entry is realized only while the index lies within the current array length.
      if ( IsAlive( inDB ) )
      {
        return new DBArrayStructEntry( m_Handle, base_db, m_EntryIndex, m_PropertyPrefix, m_Parent );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      if ( m_Handle.m_Handle != 0 )
      {
        // The result has the form "Type[index].prefix", such as "Foo[2].pos" with namespaces
        // hidden; {1}, the handle, is skipped.
        return CDBObjectBaseReference.ProcessObjectName(
          string.Format( "{0}[{2}].{3}",
            CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) ),
          m_Handle.m_Handle, m_EntryIndex, m_PropertyPrefix ), inDisplayNamespaces );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      // Same test as in CArrayEntryReference with the comparison reversed: index 2 of a length-2
      // array is dead.
      return inDB.IsObjectAlive( m_Handle ) && (int)( m_EntryIndex ) < (int)( inDB.DB.GetArrayObjectLength( inDB.DB.HandleToPtr( m_Handle ) ) );
    }
    public override bool Equals( object obj )
    {
      CStructArrayEntryReference other = obj as CStructArrayEntryReference;
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle
        && m_PropertyPrefix == other.m_PropertyPrefix && m_EntryIndex == other.m_EntryIndex );
    }
    public override int GetHashCode()
    {
      // XORs the handle, prefix and index hashes; the prefix must be non-null.
      return m_Handle.GetHashCode() ^ m_PropertyPrefix.GetHashCode() ^ m_EntryIndex.GetHashCode();
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "PropertyPrefix", ref m_PropertyPrefix );
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
      inSerializer.Serialize( "EntryIndex", ref m_EntryIndex );
    }
  }
}
namespace PVD2Model.SimpleDom
{

  /// <summary>
  /// A range of entries in an array object
  /// </summary>
  public class CArrayRangeObjectReference : IObjectReference
  {
    protected IObjectReference m_Parent;
    /// <summary>
    /// Entry positions in the array object; ToDBString treats an EndIndex of 0 as an empty range.
    /// </summary>
    protected int m_StartIndex;
    protected int m_EndIndex;
    protected SObjectHandle m_Handle;
    public IObjectReference Parent { get { return m_Parent; } }
    public CArrayRangeObjectReference( IObjectReference inParent, int inStartIndex, int inEndIndex, SObjectHandle inHandle )
    {
      m_Parent = inParent;
      m_StartIndex = inStartIndex;
      m_EndIndex = inEndIndex;
      m_Handle = inHandle;
    }
    public CArrayRangeObjectReference() : this( null, 0, 0, new SObjectHandle() ) { }
    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      if ( IsAlive( inDB ) )
      {
        return new ArrayRangeObject( m_Handle.m_Handle, base_db, m_Parent, m_StartIndex, m_EndIndex );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      if ( m_Handle.m_Handle != 0 )
      {
        // An EndIndex of 0 is printed as "Type,{empty}"; the doubled braces in that format produce
        // literal braces.
        if ( (int)( m_EndIndex ) != 0 )
        {
          // The result has the form "Type,start - end": "Ns###Foo,100 - 200" becomes "Ns.Foo,100 -
          // 200" or "Foo,100 - 200".
          return CDBObjectBaseReference.ProcessObjectName(
            string.Format( "{0},{2} - {3}",
              CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) ),
            m_Handle.m_Handle, m_StartIndex, m_EndIndex ), inDisplayNamespaces );
        }
        return CDBObjectBaseReference.ProcessObjectName(
          string.Format( "{0},{{empty}}",
            CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.HandleToPtr( m_Handle ) ) ),
          m_Handle.m_Handle ), inDisplayNamespaces );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      // A range is alive only while its start lies inside the array: a start of 5 in a length-5
      // array is dead. The end is not checked.
      return inDB.IsObjectAlive( m_Handle ) && (int)( m_StartIndex ) < (int)( inDB.DB.GetArrayObjectLength( inDB.DB.HandleToPtr( m_Handle ) ) );
    }
    public SObjectHandle Handle { get { return m_Handle; } }
    public override bool Equals( object obj )
    {
      CArrayRangeObjectReference other = obj as CArrayRangeObjectReference;
      // Object.Equals handles a null parent on either side and otherwise calls the parent's
      // Equals, so the same range reached through different parents is unequal.
      return ( other != null && Object.Equals( other.m_Parent, m_Parent ) && m_StartIndex == other.m_StartIndex
        && m_EndIndex == other.m_EndIndex && m_Handle.m_Handle == other.m_Handle.m_Handle );
    }
    public override int GetHashCode()
    {
      // Folds the parent hash, both bounds and the raw handle together with XOR, covering the
      // fields Equals compares; a null parent contributes 0.
      int parentCode = 0;
      if ( m_Parent != null ) parentCode = m_Parent.GetHashCode();
      parentCode ^= m_StartIndex.GetHashCode();
      parentCode ^= m_EndIndex.GetHashCode();
      parentCode ^= m_Handle.m_Handle.GetHashCode();
      return parentCode;
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
      inSerializer.Serialize( "StartIndex", ref m_StartIndex );
      inSerializer.Serialize( "EndIndex", ref m_EndIndex );
    }
  }
}
namespace PVD2Model.SimpleDom
{

  /// <summary>
  /// A range of entries in an array object
  /// </summary>
  public class CArrayPropertyRangeObjectReference : IObjectReference
  {
    protected IObjectReference m_Parent;
    protected int m_StartIndex;
    protected int m_EndIndex;
    protected SObjectHandle m_Handle;
    /// <summary>
    /// The array is a property of the object at m_Handle, so its length and element type are read
    /// through this property handle.
    /// </summary>
    protected SPropertyHandle m_Property;
    public IObjectReference Parent { get { return m_Parent; } }
    public CArrayPropertyRangeObjectReference( IObjectReference inParent, int inStartIndex, int inEndIndex, SObjectHandle inHandle, SPropertyHandle inProperty )
    {
      m_Parent = inParent;
      m_StartIndex = inStartIndex;
      m_EndIndex = inEndIndex;
      m_Handle = inHandle;
      m_Property = inProperty;
    }
    public CArrayPropertyRangeObjectReference() : this( null, 0, 0, new SObjectHandle(), new SPropertyHandle() ) { }
    public SPropertyHandle Property { get { return m_Property; } }
    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      if ( IsAlive( inDB ) )
      {
        return new ArrayPropertyRangeObject( m_Handle.m_Handle, m_Property.m_Handle, base_db, m_Parent, m_StartIndex, m_EndIndex );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      // Here the property handle, not the object handle, decides whether the result is
      // "InvalidHandle".
      if ( m_Property.m_Handle != 0 )
      {
        // The element type comes from the property's array type index. Only this type name goes
        // through ProcessObjectName; the property name is printed as stored.
        string typeName = CDBObjectBaseReference.ProcessObjectName( CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.GetArrayPropertyTypeIndex( m_Property ) ) ), inDisplayNamespaces );
        string propName = inDB.DB.GetPropertyDesc( m_Property ).m_Name;
        int count = m_EndIndex;
        // An EndIndex of int.MaxValue is replaced by the live property length. For example, start
        // 0 over 250 entries prints "Items - Foo,0 - 250".
        if ( count == int.MaxValue )
        {
          count = (int)( inDB.DB.GetArrayPropertyLength( inDB.DB.HandleToPtr( m_Handle ), m_Property ) );
        }
        // A zero end, whether given or read from an empty property, prints "{empty}"; the start
        // and count arguments go unused in that format.
        if ( (int)( count ) != 0 )
        {
          return string.Format( "{0} - {1},{2} - {3}", propName, typeName, m_StartIndex, count );
        }
        return string.Format( "{0} - {1},{{empty}}", propName, typeName, m_StartIndex, count );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      // Uses <= where CArrayRangeObjectReference uses <, so a range starting exactly at the
      // property length stays alive; an empty property with start 0 is alive and can be realized.
      return inDB.IsObjectAlive( m_Handle )
        && (int)( m_StartIndex ) <=
          (int)( inDB.DB.GetArrayPropertyLength( inDB.DB.HandleToPtr( m_Handle ), m_Property ) );
    }
    public SObjectHandle Handle { get { return m_Handle; } }
    public override bool Equals( object obj )
    {
      CArrayPropertyRangeObjectReference other = obj as CArrayPropertyRangeObjectReference;
      // Unlike the entry references, equality also needs equal parents and both bounds; the
      // property handle is compared as well.
      return ( other != null && Object.Equals( other.m_Parent, m_Parent ) && m_StartIndex == other.m_StartIndex
        && m_EndIndex == other.m_EndIndex && m_Handle.m_Handle == other.m_Handle.m_Handle
        && m_Property.m_Handle == other.m_Property.m_Handle );
    }
    public override int GetHashCode()
    {
      int parentCode = 0;
      if ( m_Parent != null ) parentCode = m_Parent.GetHashCode();
      parentCode ^= m_StartIndex.GetHashCode();
      parentCode ^= m_EndIndex.GetHashCode();
      parentCode ^= m_Handle.m_Handle.GetHashCode();
      parentCode ^= m_Property.m_Handle.GetHashCode();
      return parentCode;
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
      inSerializer.Serialize( "StartIndex", ref m_StartIndex );
      inSerializer.Serialize( "EndIndex", ref m_EndIndex );
      inSerializer.Serialize( "Property", ref m_Property.m_Handle );
    }
    /// <summary>
    /// Builds the reference to entry inIdx together with the chain of nested ranges leading to it.
    /// Each new range takes the previous reference as its parent, beginning with this one.
    /// </summary>
    public IObjectReference NavigateTo( IObjectFrameDB inDB, int inIdx )
    {
      int currentStart = m_StartIndex;
      // The length is read once; every level then works within the span from currentStart to
      // totalCount.
      int totalCount = (int)inDB.DB.GetArrayPropertyLength( inDB.DB.HandleToPtr( m_Handle ), m_Property );
      IObjectReference parentRef = this;
      int currentCount = totalCount - currentStart;
      int breakdown;
      while ( true )
      {
        // While BreakdownArray returns false for the current count, its out value serves as the
        // chunk size for one more level of nesting; a true result ends the descent.
        if ( !DBArrayObject.BreakdownArray( currentCount, out breakdown ) )
        {
          // Move up until the requested range will be visible
          while ( currentStart + breakdown <= inIdx )
          {
            // Example: with chunk size 100, start 0 and inIdx 250, the start moves 0, 100, 200 and
            // stops at the chunk holding 250.
            currentStart += breakdown;
          }
          // The chunk is cut at the array's end: start 200 in a length-230 property gives count 30
          // and a range from 200 to 230. That count feeds the next BreakdownArray test.
          currentCount = Math.Min( totalCount - currentStart, breakdown );
          parentRef = new CArrayPropertyRangeObjectReference( parentRef, currentStart, currentStart + currentCount, Handle, Property );
        }
        else break;
      }
      // The entry's parent is the innermost range, or this reference itself when the first test
      // already returns true.
      return new CArrayPropertyEntryReference( Handle, Property, inIdx, parentRef );
    }
  };
}
namespace PVD2Model.SimpleDom
{

  /// <summary>
  /// Points at one entry of an array property on an object. Realize builds it only while the index
  /// is below the property's current length.
  /// </summary>
  public class CArrayPropertyEntryReference : IObjectReference, IArrayEntryReference
  {
    SObjectHandle m_Handle;
    SPropertyHandle m_Property;
    int m_EntryIndex;
    IObjectReference m_Parent;
    public SObjectHandle Handle { get { return m_Handle; } }
    public int EntryIndex { get { return m_EntryIndex; } }
    public IObjectReference Parent { get { return m_Parent; } }

    public CArrayPropertyEntryReference( SObjectHandle inHandle, SPropertyHandle inProperty, int inEntryIndex, IObjectReference inParent )
    {
      m_Handle = inHandle;
      m_EntryIndex = inEntryIndex;
      m_Parent = inParent;
      m_Property = inProperty;
    }
    public CArrayPropertyEntryReference() : this( new SObjectHandle(), new SPropertyHandle(), 0, null ) { }

    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      if ( IsAlive( inDB ) )
      {
        return new DBArrayPropertyObjectEntry( m_Handle.m_Handle, m_Property.m_Handle, base_db, m_EntryIndex, m_Parent );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      // Here the object handle, not the property handle, decides whether the result is
      // "InvalidHandle".
      if ( m_Handle.m_Handle != 0 )
      {
        string typeName = CDBObjectBaseReference.ProcessObjectName( CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.GetArrayPropertyTypeIndex( m_Property ) ) ), inDisplayNamespaces );
        string propName = inDB.DB.GetPropertyDesc( m_Property ).m_Name;
        // Example: property "Items", type "Ns###Foo", index 4 with namespaces hidden gives "Items
        // - Foo[4]".
        return string.Format( "{0} - {1}[{2}]", propName, typeName, m_EntryIndex );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      // With a property length of 5, indexes 0 to 4 are alive and 5 is not; the length is queried
      // only when the object exists.
      return inDB.IsObjectAlive( m_Handle )
        && (int)( inDB.DB.GetArrayPropertyLength( inDB.DB.HandleToPtr( m_Handle ), m_Property ) ) > m_EntryIndex;
    }
    public override bool Equals( object obj )
    {
      CArrayPropertyEntryReference other = obj as CArrayPropertyEntryReference;
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle
        && m_EntryIndex == other.m_EntryIndex && m_Property.m_Handle == other.m_Property.m_Handle );
    }
    public override int GetHashCode()
    {
      // The property does not enter the hash; only Equals compares it.
      return m_Handle.GetHashCode() ^ m_EntryIndex;
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
      inSerializer.Serialize( "EntryIndex", ref m_EntryIndex );
      inSerializer.Serialize( "Property", ref m_Property.m_Handle );
    }
  }

  /// <summary>
  /// References a struct view inside one entry of an array property. Alive while the object
  /// exists and the index is below the property length.
  /// </summary>
  public class CStructArrayPropertyEntryReference : IObjectReference, IArrayEntryReference, IStructEntryReference
  {
    SObjectHandle m_Handle;
    SPropertyHandle m_Property;
    string m_PropertyPrefix;
    int m_EntryIndex;
    IObjectReference m_Parent;
    public SObjectHandle Handle { get { return m_Handle; } }
    public string PropertyPrefix { get { return m_PropertyPrefix; } }
    public int EntryIndex { get { return m_EntryIndex; } }

    public CStructArrayPropertyEntryReference( SObjectHandle inHandle, SPropertyHandle inProperty, string inPrefix, int inEntryIndex, IObjectReference inParent )
    {
      m_Handle = inHandle;
      m_Property = inProperty;
      m_PropertyPrefix = inPrefix;
      m_EntryIndex = inEntryIndex;
      m_Parent = inParent;
    }
    public CStructArrayPropertyEntryReference() : this( new SObjectHandle(), new SPropertyHandle(), "", 0, null ) { }

    public IDBObject Realize( IObjectFrameDB inDB )
    {
      DBEngineBase base_db = inDB as DBEngineBase;
      if ( base_db == null )
        return null;

      if ( IsAlive( inDB ) )
      {
        // Liveness covers the object and the entry index only; the prefix is not checked.
        return new DBArrayPropertyStructEntry( m_Handle, m_Property, base_db, m_EntryIndex, m_PropertyPrefix, m_Parent );
      }
      return null;
    }
    public string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB )
    {
      if ( m_Handle.m_Handle != 0 )
      {
        string typeName = CDBObjectBaseReference.ProcessObjectName( CDBObjectBaseReference.GetObjectTypeName( inDB.DB.GetObjectTypeName( inDB.DB.GetArrayPropertyTypeIndex( m_Property ) ) ), inDisplayNamespaces );
        string propName = inDB.DB.GetPropertyDesc( m_Property ).m_Name;
        // The result has the form "Property - Type[index].prefix", such as "Items - Foo[4].pos".
        return string.Format( "{0} - {1}[{2}].{3}", propName, typeName, m_EntryIndex, m_PropertyPrefix );
      }
      return "InvalidHandle";
    }
    public bool IsAlive( IObjectFrameDB inDB )
    {
      return inDB.IsObjectAlive( m_Handle )
        && (int)( inDB.DB.GetArrayPropertyLength( inDB.DB.HandleToPtr( m_Handle ), m_Property ) ) > m_EntryIndex;
    }
    public override bool Equals( object obj )
    {
      CStructArrayPropertyEntryReference other = obj as CStructArrayPropertyEntryReference;
      return ( other != null && m_Handle.m_Handle == other.m_Handle.m_Handle
        && m_Property.m_Handle == other.m_Property.m_Handle
        && m_PropertyPrefix == other.m_PropertyPrefix && m_EntryIndex == other.m_EntryIndex );
    }
    public override int GetHashCode()
    {
      // As in CArrayPropertyEntryReference, the property stays out of the hash; the prefix must be
      // non-null.
      return m_Handle.GetHashCode() ^ m_PropertyPrefix.GetHashCode() ^ m_EntryIndex.GetHashCode();
    }

    public void Serialize( IPVD2ModelSerializer inSerializer )
    {
      inSerializer.Serialize( "PropertyPrefix", ref m_PropertyPrefix );
      inSerializer.Serialize( "Handle", ref m_Handle.m_Handle );
      inSerializer.Serialize( "Parent", ref m_Parent );
      inSerializer.Serialize( "EntryIndex", ref m_EntryIndex );
      inSerializer.Serialize( "Property", ref m_Property.m_Handle );
    }
  }
}
