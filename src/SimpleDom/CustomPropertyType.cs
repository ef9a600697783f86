/*
 * Exposes a computed property whose value comes from a delegate run on the given object, rather
 * than from stored data. Its type and name are fixed at construction, and every GetValue overload
 * returns the delegate's result for the object.
 */
using System;
using System.Collections.Generic;

using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
  //Custom properties report no bitflag names.
  public class CustomPropertyType : IPropertyAccessor
  {
    private EExtendedPropertyType m_Type;
    private SingleArgDelegateWithReturn<object, IDBObject> m_Delegate;
    private String m_Name;
    public CustomPropertyType( EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate, String inName )
    {
      m_Type = inType;
      m_Delegate = inDelegate;
      m_Name = inName;
    }

    public EExtendedPropertyType PropertyType
    {
      get
      {
        return m_Type;
      }
    }

    public String Name { get { return m_Name; } }

    public object GetValue( IDBObject inObject )
    {
      return m_Delegate( inObject );
    }
    
    /// <summary>
    /// The index and property handle are ignored, so an indexed read gives the same value as the
    /// plain read and runs the delegate once more.
    /// </summary>
    public object GetValue( IDBObject inObject, int inIndex )
    {
      return GetValue( inObject );
    }

    public object GetValue( IDBObject inObject, SPropertyHandle inProperty, int inIndex )
    {
      return GetValue( inObject );
    }

    public IEnumerable<SPropertyBitflagName> GetBitflagNames(IDBObject inObject)
    {
      return new SPropertyBitflagName[0];
    }
  }
  
}
