using System;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// The type of a property as the model shows it: the raw database type refined by its semantic.
    /// </summary>
    public enum EExtendedPropertyType
    {
        Unknown,
        None,
        Byte,
        Short,
        Int,
        Long,
        Single,
        Double,
        Single3,
        Single4,
        Single6,
        Single7,
        Single9,
        Single12,
        U32Array4,
        SingleArray,
        IntArray,
        String,
        Bool,
        Position,
        Direction,
        Velocity,
        Frame,
        Quat,
        Matrix33,
        Bounds3,
        ObjectId,
        Plane,
        Bitfield,
        StreamId,
        EnumerationValue,
        Transform,
        FilterData,
        ArrayProperty,
        HexInt,
        ProfileData,
        PositionArray,
    }

    /// <summary>
    /// How a property value is read from the database. Unknown, the default of a type info not in
    /// the table, is read by no accessor and gives null.
    /// </summary>
    public enum EDBAccessDatatype
    {
        Unknown,
        Byte,
        Bool,
        Short,
        Int,
        Long,
        Single,
        Double,
        SingleArray,
        IntArray,
        String,
        ObjectRef,
        ArrayProperty,
        Stream,
    }

    /// <summary>
    /// Turns a raw property value into the value the UI displays.
    /// </summary>
    public delegate object PropertyValueToUIProperty( object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject );

    /// <summary>
    /// One row of the extended property type table.
    /// </summary>
    public class ExtendedPropertyTypeInfo
    {
        public EExtendedPropertyType m_Type;
        public EDBAccessDatatype m_AccessType;
        public EPropertyType m_RawType;
        public string m_Semantic;
        public bool m_HasBitfieldEntry;
        public PropertyValueToUIProperty m_UIPropertyMap;
    }
}
