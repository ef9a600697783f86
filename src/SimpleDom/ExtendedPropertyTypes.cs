/*
 * Turns raw property values read from an object database into display objects, and maps a raw
 * property type plus an optional semantic tag onto an extended property type. The static table
 * g_ExtendedTypeInfoData links each extended type to its access datatype, raw type, semantic and
 * converter delegate. GetExtendedPropertyType searches the table by raw type and semantic, and
 * GetTypeInfo searches it by extended type. PropertyAccessor.GetUIPropertyValue reads a value
 * through an object's accessor, finds the table row for that accessor's extended type and runs the
 * row's converter, falling back to an empty display string. Each converter casts the raw value
 * directly, so the value must have the CLR type that its row's raw type implies, or the cast
 * throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectFrameDBNet;

namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// Static converters that share the delegate signature stored in m_UIPropertyMap, plus the
    /// lookup table and the search helpers that read it.
    /// </summary>
    public class ExtendedPropertyTypes
    {
        /// <summary>
        /// Used by the Byte, Short, Int, String and Bool rows; it relies only on ToString, so any
        /// boxed value works, but a null raw value throws NullReferenceException.
        /// </summary>
        public static object ToSimpleDBString(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBString(inValueRaw.ToString());
        }

        /// <summary>
        /// The (long) cast unboxes, so it needs a boxed long exactly; a boxed int throws
        /// InvalidCastException. Used by both the Long and StreamId rows.
        /// </summary>
        public static object ToAppLong(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBString(Util.StringFormatting.FormatLong((long)inValueRaw));
        }

        /// <summary>
        /// The unboxing cast needs a boxed float; a boxed double would throw.
        /// </summary>
        public static object ToDBFloat(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBString(Util.StringFormatting.FormatFloat((float)inValueRaw));
        }

        /// <summary>
        /// The unboxing cast needs a boxed double.
        /// </summary>
        public static object ToDBDouble(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBString(Util.StringFormatting.FormatDouble((double)inValueRaw));
        }

        /// <summary>
        /// Shared by the Single3, Position, Direction and Velocity rows, so every three-float
        /// property displays the same way whatever its semantic.
        /// </summary>
        public static object ToDBFloat3(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBFloat3((float[])inValue);
        }

        /// <summary>
        /// Shared by the Single4, Quat and Plane rows.
        /// </summary>
        public static object ToDBPlane(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBPlane((float[])inValue);
        }

        /// <summary>
        /// Shared by the Single6 and Bounds3 rows.
        /// </summary>
        public static object ToDBBounds3(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBBounds3((float[])inValue);
        }

        /// <summary>
        /// Shared by the Single7 and Transform rows.
        /// </summary>
        public static object ToDBTransform(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBTransform((float[])inValue);
        }

        /// <summary>
        /// Needs a boxed int; the flag names are fetched per object from the accessor, so the same
        /// property can label its bits differently on different objects.
        /// </summary>
        public static object ToDBBitflag(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBBitfield((int)inValue, inAccessor.GetBitflagNames(inObject));
        }

        /// <summary>
        /// Returns the name of the first entry whose m_Value equals inValue, otherwise the decimal
        /// text; for example, 3 with no matching entry gives "3".
        /// </summary>
        public static string GetEnumerationName(int inValue, IEnumerable<SPropertyBitflagName> inNames)
        {
            // The query is deferred, so Any and First each enumerate inNames again.
            var retval = from item in inNames where item.m_Value == inValue select item.m_Name;
            if (retval.Any())
                return retval.Select(item => item).First();
            else
                return inValue.ToString();
        }
        /// <summary>
        /// Enumerations reuse the accessor's bitflag name list as their value-to-name table,
        /// matching whole values rather than single bits.
        /// </summary>
        public static object ToDBEnumeration(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBString(GetEnumerationName((int)inValue, inAccessor.GetBitflagNames(inObject)));
        }



        /// <summary>
        /// Shared by the Single12 and Frame rows.
        /// </summary>
        public static object ToDBFrame(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBFrame((float[])inValue);
        }

        /// <summary>
        /// Serves the ObjectId and ArrayProperty rows. It returns null when the object's DB is not
        /// a DBEngineBase, and GetUIPropertyValue passes that null on instead of the empty string.
        /// </summary>
        public static object ToDBObjectId(object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            var objDb = inObject.DB as DBEngineBase;
            if (objDb == null)
                return null;
            return new PVD2Model.Implementation.DBObjectId((IObjectReference)inValue, objDb);
        }

        /// <summary>
        /// Builds a converter that ignores all three arguments and always displays inValue; the
        /// string is captured by the lambda.
        /// </summary>
        public static PropertyValueToUIProperty FixedStringToPropertyValueMap(String inValue)
        {
            return (inRawValue, inAccessor, inObject) => { return new PVD2Model.Implementation.DBString(inValue); };
        }

        /// <summary>
        /// Serves the U32Array4 and FilterData rows; the raw value must be an Int32[], not a
        /// uint[].
        /// </summary>
        public static Object ToDBFilterData(Object inValue, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            return new PVD2Model.Implementation.DBU32Array4((Int32[])inValue);
        }


        /// <summary>
        /// The unboxing cast needs a boxed int, and the value is formatted as an unsigned 32-bit
        /// hex string.
        /// </summary>
        public static object ToHexIntDBString(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            int value = (int)inValueRaw;
            return new PVD2Model.Implementation.DBString(Util.StringFormatting.FormatHexU32(value));
        }


        /// <summary>
        /// Looks up the property handle in the underlying database by the object's type name and
        /// the accessor's name. It then wraps the object pointer, that handle and the raw stream,
        /// so the stream stays tied to the property it came from.
        /// </summary>
        public static Object ToProfileStream(Object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            var handle = inObject.DB.DB.FindProperty(inObject.TypeName, inAccessor.Name);
            return new DBProfileStream(inObject.ObjPtr, handle, (SDataStream)inValueRaw);
        }

        /// <summary>
        /// Counts three ints per position and four bytes per int; for example, 9 ints gives "3
        /// Positions" with 36 bytes formatted. Integer division drops any remainder, so 10 ints
        /// still gives 3.
        /// </summary>
        public static object ToPositionArray(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            Int32[] positions = (Int32[])inValueRaw;
            return new PVD2Model.Implementation.DBString(String.Format("{0} Positions, {1}", positions.Length / 3, Util.StringFormatting.FormatHumanReadableBytes(positions.Length * 4)));
        }

        /// <summary>
        /// Only Int32[] and float[] are counted, at four bytes per element; any other value,
        /// including null, gives length 0 and 0 bytes.
        /// </summary>
        public static object ArrayByteCount(object inValueRaw, IPropertyAccessor inAccessor, IDBObject inObject)
        {
            long count = 0;
            if (inValueRaw is Int32[])
                count = ((int[])inValueRaw).Length;
            else if (inValueRaw is float[])
                count = ((float[])inValueRaw).Length;

            return new PVD2Model.Implementation.DBString(String.Format("Array Length: {0}, using {1}", count, Util.StringFormatting.FormatHumanReadableBytes(count * 4)));
        }

        /// <summary>
        /// Both null and the empty string count as no semantic.
        /// </summary>
        public static bool IsStringValid(string inString)
        {
            return inString != null && inString.Length > 0;
        }
        
        /// <summary>
        /// Resolves a raw type plus optional semantic to an extended type. The first pass walks the
        /// table in order and returns the first entry of the same raw type that matches: an equal
        /// semantic, a bitfield entry when the property has bitflag names, or an entry without
        /// semantic when the property has neither. Table order decides ties, so the plain entries
        /// placed before the semantic entries win for properties without a semantic or flags.
        /// </summary>
        public static EExtendedPropertyType GetExtendedPropertyType(EPropertyType inType, string inSemantic, bool inHasBitfieldEntry)
        {
            // Example: I32 with semantic "Enumeration Value" and flag names passes the plain Int
            // row, skips ObjectId, is kept from the Bitfield row by the exclusion below, and stops
            // at EnumerationValue on the equal semantic.
            bool semanticValid = IsStringValid(inSemantic);
            foreach (ExtendedPropertyTypeInfo entry in g_ExtendedTypeInfoData)
            {
                if (entry.m_RawType == inType)
                {
                    // For I32 with flag names but no semantic, the Int row fails both later tests,
                    // because Int lacks the flag and inHasBitfieldEntry is set, so the first match
                    // is Bitfield.
                    if (semanticValid && Object.Equals(entry.m_Semantic, inSemantic))
                        return entry.m_Type;
                    else if (inHasBitfieldEntry && entry.m_HasBitfieldEntry && !Object.Equals(inSemantic, "Enumeration Value"))
                        return entry.m_Type;
                    else if (!semanticValid && !inHasBitfieldEntry && IsStringValid(entry.m_Semantic) == false)
                        return entry.m_Type;
                }
            }
            // Fallback when the semantic matches no row. For example, F32_3 with semantic "Color"
            // fails all three first-pass tests, then resolves here to the plain Single3 row.
            foreach (ExtendedPropertyTypeInfo entry in g_ExtendedTypeInfoData)
            {
                if (entry.m_RawType == inType && !IsStringValid(entry.m_Semantic))
                    return entry.m_Type;
            }
            // Reached only when no row has the requested raw type.
            return EExtendedPropertyType.Unknown;
        }

        /// <summary>
        /// Linear search; each extended type appears in only one row, so the first match is the
        /// only match.
        /// </summary>
        public static ExtendedPropertyTypeInfo GetTypeInfo(EExtendedPropertyType inType)
        {
            foreach (ExtendedPropertyTypeInfo entry in g_ExtendedTypeInfoData)
            {
                if (entry.m_Type == inType)
                    return entry;
            }
            // An unknown type gets a freshly constructed entry rather than null, so callers such
            // as GetPropertyType and GetUIPropertyValue read its fields without a null check.
            return new ExtendedPropertyTypeInfo();
        }

        /// <summary>
        /// For a type missing from the table, this returns whatever m_RawType a default-constructed
        /// entry holds.
        /// </summary>
        public static EPropertyType GetPropertyType(EExtendedPropertyType inExtendedPropertyType)
        {
            return GetTypeInfo(inExtendedPropertyType).m_RawType;
        }

        /// <summary>
        /// True only for the listed single-value types; HexInt, EnumerationValue, ObjectId and
        /// StreamId share scalar raw types but return false here.
        /// </summary>
        public static bool IsScalarProperty(EExtendedPropertyType inType)
        {
            switch (inType)
            {
                case EExtendedPropertyType.Byte:
                case EExtendedPropertyType.Short:
                case EExtendedPropertyType.Int:
                case EExtendedPropertyType.Long:
                case EExtendedPropertyType.Single:
                case EExtendedPropertyType.Double:
                case EExtendedPropertyType.Bool:
                case EExtendedPropertyType.Bitfield:
                    return true;
                default:
                    return false;
            }
        } 

        /// <summary>
        /// Order matters: the rows without a semantic come first, so GetExtendedPropertyType picks
        /// them for plain properties before any semantic row of the same raw type. The Single9 and
        /// Matrix33 rows set no converter, so their values display as the empty string.
        /// </summary>
        public static ExtendedPropertyTypeInfo[] g_ExtendedTypeInfoData = {
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Byte, m_AccessType = EDBAccessDatatype.Byte, m_RawType = EPropertyType.U8, m_UIPropertyMap = ToSimpleDBString },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Short, m_AccessType = EDBAccessDatatype.Short, m_RawType = EPropertyType.I16, m_UIPropertyMap = ToSimpleDBString },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Int, m_AccessType = EDBAccessDatatype.Int, m_RawType = EPropertyType.I32, m_UIPropertyMap = ToSimpleDBString },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Long, m_AccessType = EDBAccessDatatype.Long, m_RawType = EPropertyType.I64, m_UIPropertyMap = ToAppLong},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single, m_AccessType = EDBAccessDatatype.Single, m_RawType = EPropertyType.F32, m_UIPropertyMap = ToDBFloat},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Double, m_AccessType = EDBAccessDatatype.Double, m_RawType = EPropertyType.F64, m_UIPropertyMap = ToDBDouble },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single3, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_3, m_UIPropertyMap = ToDBFloat3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single4, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_4, m_UIPropertyMap = ToDBPlane },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single6, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_6, m_UIPropertyMap = ToDBBounds3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single7, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_7, m_UIPropertyMap = ToDBTransform },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single9, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_9 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Single12, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_12, m_UIPropertyMap = ToDBFrame},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.U32Array4, m_AccessType = EDBAccessDatatype.IntArray, m_RawType = EPropertyType.U32_4, m_UIPropertyMap = ToDBFilterData},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.SingleArray, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32Array, m_UIPropertyMap = ArrayByteCount},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.IntArray, m_AccessType = EDBAccessDatatype.IntArray, m_RawType = EPropertyType.I32Array, m_UIPropertyMap = ArrayByteCount},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.String, m_AccessType = EDBAccessDatatype.String, m_RawType = EPropertyType.String, m_UIPropertyMap = ToSimpleDBString},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Bool, m_AccessType = EDBAccessDatatype.Bool, m_RawType = EPropertyType.U8, m_Semantic = "Bool", m_UIPropertyMap = ToSimpleDBString },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Position, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_3, m_Semantic = "Position", m_UIPropertyMap = ToDBFloat3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Direction, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_3, m_Semantic = "Direction", m_UIPropertyMap = ToDBFloat3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Velocity, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_3, m_Semantic = "Velocity", m_UIPropertyMap = ToDBFloat3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Frame, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_12, m_Semantic = "Frame", m_UIPropertyMap = ToDBFrame },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Quat, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_4, m_Semantic = "Quat", m_UIPropertyMap = ToDBPlane },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Matrix33, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_9, m_Semantic = "Matrix33" },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Bounds3, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_6, m_Semantic = "Bounds3", m_UIPropertyMap = ToDBBounds3 },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.ObjectId, m_AccessType = EDBAccessDatatype.ObjectRef, m_RawType = EPropertyType.I32, m_Semantic = "Object Id", m_UIPropertyMap = ToDBObjectId },
		new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Plane, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_4, m_Semantic = "Plane", m_UIPropertyMap = ToDBPlane },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Bitfield, m_AccessType = EDBAccessDatatype.Int, m_RawType = EPropertyType.I32, m_HasBitfieldEntry = true, m_UIPropertyMap = ToDBBitflag},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.StreamId, m_AccessType = EDBAccessDatatype.Long, m_RawType = EPropertyType.I64, m_Semantic = "Stream Id", m_UIPropertyMap = ToAppLong },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.EnumerationValue, m_AccessType = EDBAccessDatatype.Int, m_RawType = EPropertyType.I32, m_Semantic = "Enumeration Value", m_UIPropertyMap = ToDBEnumeration},
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.Transform, m_AccessType = EDBAccessDatatype.SingleArray, m_RawType = EPropertyType.F32_7, m_Semantic = "Transform", m_UIPropertyMap = ToDBTransform },
		new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.FilterData, m_AccessType = EDBAccessDatatype.IntArray, m_RawType = EPropertyType.U32_4, m_Semantic = "FilterData", m_UIPropertyMap = ToDBFilterData },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.ArrayProperty, m_AccessType = EDBAccessDatatype.ArrayProperty, m_RawType = EPropertyType.ArrayProperty, m_UIPropertyMap = ToDBObjectId },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.HexInt, m_AccessType = EDBAccessDatatype.Int, m_RawType = EPropertyType.I32, m_Semantic = "hex u32", m_UIPropertyMap = ToHexIntDBString },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.ProfileData, m_AccessType = EDBAccessDatatype.Stream, m_RawType = EPropertyType.DataStream, m_Semantic = "physx.profiling", m_UIPropertyMap = ToProfileStream },
        new ExtendedPropertyTypeInfo { m_Type = EExtendedPropertyType.PositionArray, m_AccessType = EDBAccessDatatype.IntArray, m_RawType = EPropertyType.I32Array, m_Semantic = "Triangle data", m_UIPropertyMap = ToPositionArray},
	};
    }

    /// <summary>
    /// Entry point that turns a named property of a database object into its display value.
    /// </summary>
    public class PropertyAccessor
    {
        /// <summary>
        /// A missing accessor, or a type whose row has no converter, yields an empty DBString; a
        /// converter that returns null, such as ToDBObjectId, yields null.
        /// </summary>
        public static Object GetUIPropertyValue(String inPropName, IDBObject inObject)
        {
            IPropertyAccessor accessor = inObject.GetPropertyAccessor(inPropName);
            if (accessor != null)
            {

                Object propValue = null;
                // The extended type comes from the accessor as stored and is not re-derived from
                // the raw type and semantic.
                EExtendedPropertyType propType = accessor.PropertyType;
                
                // The value is read by name and given unchanged to the converter, which casts it
                // to the CLR type its row expects.
                propValue = inObject.GetPropertyValue(inPropName);

                ExtendedPropertyTypeInfo typeInfo = ExtendedPropertyTypes.GetTypeInfo(propType);
                if (typeInfo.m_UIPropertyMap != null)
                    return typeInfo.m_UIPropertyMap(propValue, accessor, inObject);
            }
            // Shared fallback for both a missing accessor and a missing converter.
            return new PVD2Model.Implementation.DBString("");
        }
    }
}
