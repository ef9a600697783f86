using System;

namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// Names the reference classes in XML: the writer stores the name in the Type attribute and the
    /// reader turns it back into an empty reference of the same class to read the fields into. The
    /// names are the persisted format; renaming one breaks saved files.
    /// </summary>
    public static class ObjectRefererenceSerialization
    {
        public static string ReferenceTypeToXmlName( IObjectReference inReference )
        {
            return inReference.GetType().Name;
        }

        public static IObjectReference XmlNameToReferenceType( string inXmlName )
        {
            switch ( inXmlName )
            {
                case "CDBObjectBaseReference": return new CDBObjectBaseReference();
                case "CArrayEntryReference": return new CArrayEntryReference();
                case "CStructReference": return new CStructReference();
                case "CStructArrayEntryReference": return new CStructArrayEntryReference();
                case "CArrayRangeObjectReference": return new CArrayRangeObjectReference();
                case "CArrayPropertyRangeObjectReference": return new CArrayPropertyRangeObjectReference();
                case "CArrayPropertyEntryReference": return new CArrayPropertyEntryReference();
                case "CStructArrayPropertyEntryReference": return new CStructArrayPropertyEntryReference();
                default: throw new ArgumentException( "Unknown object reference type: " + inXmlName );
            }
        }
    }
}
