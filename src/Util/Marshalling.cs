/*
 * Converts loosely typed values, such as boxed numbers, strings and collections, into the concrete
 * types that extended property types expect. The integer and floating converters first check for
 * the six numeric primitives long, int, short, byte, float and double and cast them. Anything else
 * is turned into a string, trimmed, and checked for a 0x prefix, then parsed as hex or with
 * NumberStyles.Any; a value that fails to parse, or null, becomes zero. The array converters apply
 * the scalar ones to each element, and MarshalTo chooses a converter from an
 * EExtendedPropertyType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ObjectFrameDBNet;

using System.Globalization;

using PVD2Model.SimpleDom;

namespace PVD2Model.Util
{
    public static class Marshalling
    {
        /// <summary>
        /// NumberStyles.Any allows surrounding whitespace, signs, parentheses, a decimal point,
        /// thousands separators, an exponent and a currency symbol, but not hex digits. Parsing
        /// uses the current culture because the calls pass a null provider. Integer targets accept
        /// "1.0" as 1 but reject "1.5", which then becomes 0.
        /// </summary>
        public static NumberStyles SuperLenientNumberStyle() { return NumberStyles.Any; }

        //you can check whether hex or not
        public static bool CheckForHexadecimalPrefix(string inNumber, out string outTrimmedNumber)
        {
            // The prefix check runs on the trimmed input, so " 0x11" is hex too.
            outTrimmedNumber = inNumber.Trim();
            // On a match the prefix is cut off, so "0x1F" leaves "1F" for a hex parse, which gives
            // 31. Without one, the trimmed text is still returned for the decimal parse.
            if (outTrimmedNumber.StartsWith("0X") || outTrimmedNumber.StartsWith("0x"))
            {
                outTrimmedNumber = outTrimmedNumber.Substring(2);
                return true;
            }
            return false;
        }

        public static object MarshalToLong(object inObject)
        {
            if (inObject is long)
            {
                return inObject;
            }
            if (inObject is int)
            {
                return (long)((int)inObject);
            }
            if (inObject is short)
            {
                return (long)((short)inObject);
            }
            if (inObject is byte)
            {
                return (long)((byte)inObject);
            }
            if (inObject is float)
            {
                // Casting from float or double truncates toward zero: 2.9 becomes 2 and -2.9
                // becomes -2.
                return (long)((float)inObject);
            }
            if (inObject is double)
            {
                return (long)((double)inObject);
            }
            long retval = 0;
            if (inObject != null)
            {
                string valStr;
                if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                {
                    // NumberStyles.HexNumber allows no sign, so "-0x10" fails the prefix check,
                    // then fails the lenient parse and yields 0. TryParse leaves retval at 0 on
                    // any failure.
                    long.TryParse(valStr, NumberStyles.HexNumber, null, out retval);
                }
                else
                {
                    long.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                }
            }
            return retval;
        }

        public static object MarshalToInt(object inObject)
        {
            if (inObject is long)
            {
                return (int)((long)inObject);
            }
            if (inObject is int)
            {
                return inObject;
            }
            if (inObject is short)
            {
                return (int)((short)inObject);
            }
            if (inObject is byte)
            {
                return (int)((byte)inObject);
            }
            if (inObject is float)
            {
                return (int)((float)inObject);
            }
            if (inObject is double)
            {
                return (int)((double)inObject);
            }
            int retval = 0;
            if (inObject != null)
            {
                string valStr;
                if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                {
                    // A hex parse fills the bits as two's complement, so "0xFFFFFFFF" gives -1
                    // here, and a value too large for int fails and gives 0.
                    int.TryParse(valStr, NumberStyles.HexNumber, null, out retval);
                }
                else
                {
                    int.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                }
            }
            return retval;
        }

        public static object MarshalToShort(object inObject)
        {
            if (inObject is long)
            {
                return (short)((long)inObject);
            }
            if (inObject is int)
            {
                return (short)((int)inObject);
            }
            if (inObject is short)
            {
                return inObject;
            }
            if (inObject is byte)
            {
                return (short)((byte)inObject);
            }
            if (inObject is float)
            {
                return (short)((float)inObject);
            }
            if (inObject is double)
            {
                return (short)((double)inObject);
            }
            short retval = 0;
            if (inObject != null)
            {
                string valStr;
                if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                {
                    short.TryParse(valStr, NumberStyles.HexNumber, null, out retval);
                }
                else
                {
                    short.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                }
            }
            return retval;
        }

        public static object MarshalToByte(object inObject)
        {
            if (inObject is long)
            {
                // In the default unchecked context these narrowing casts keep only the low bits,
                // so an int 300 becomes 44.
                return (byte)((long)inObject);
            }
            if (inObject is int)
            {
                return (byte)((int)inObject);
            }
            if (inObject is short)
            {
                return (byte)((short)inObject);
            }
            if (inObject is byte)
            {
                return inObject;
            }
            if (inObject is float)
            {
                return (byte)((float)inObject);
            }
            if (inObject is double)
            {
                return (byte)((double)inObject);
            }
            byte retval = 0;
            if (inObject != null)
            {
                string valStr;
                if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                {
                    byte.TryParse(valStr, NumberStyles.HexNumber, null, out retval);
                }
                else
                {
                    byte.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                }
            }
            return retval;
        }

        //Note: This function will _not_ use the hexadecimal extension if the objects
        //do not use the allowhex number styles
        public static bool MarshalToFloat(object inObject, out float retval)
        {
            // Returns true only for the six numeric primitives; strings, bool, decimal and null
            // return false with retval 0.
            retval = 0;
            if (inObject is long)
            {
                retval = (long)inObject;
                return true;
            }
            if (inObject is int)
            {
                retval = (int)inObject;
                return true;
            }
            if (inObject is short)
            {
                retval = (short)inObject;
                return true;
            }
            if (inObject is byte)
            {
                retval = (byte)inObject;
                return true;
            }
            if (inObject is float)
            {
                retval = (float)inObject;
                return true;
            }
            if (inObject is double)
            {
                retval = (float)((double)inObject);
                return true;
            }
            return false;
        }
        public static object MarshalToFloat(object inObject)
        {
            if (inObject is long)
            {
                return (float)((long)inObject);
            }
            if (inObject is int)
            {
                return (float)((int)inObject);
            }
            if (inObject is short)
            {
                return (float)((short)inObject);
            }
            if (inObject is byte)
            {
                return (float)((byte)inObject);
            }
            if (inObject is float)
            {
                return inObject;
            }
            if (inObject is double)
            {
                return (float)((double)inObject);
            }
            float retval = 0;
            // This only repeats the primitive checks above, so in practice it leads to the string
            // path. For example, decimal 2.5m is parsed from "2.5", while true gives "True", which
            // fails and returns 0.
            if (false == MarshalToFloat(inObject, out retval))
            {
                if (inObject != null && inObject != null)
                {
                    string valStr;
                    if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                    {
                        long hexValue;
                        // Hex text is parsed as a long and then widened, so "0x10" becomes 16.0f;
                        // text too long for a long stays 0.
                        if (long.TryParse(valStr, NumberStyles.HexNumber, null, out hexValue))
                            retval = hexValue;
                    }
                    else
                    {
                        float.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                    }
                }
            }
            return retval;
        }

        public static bool MarshalToDouble(object inObject, out double retval)
        {
            retval = 0;
            if (inObject is long)
            {
                retval = (long)inObject;
                return true;
            }
            if (inObject is int)
            {
                retval = (int)inObject;
                return true;
            }
            if (inObject is short)
            {
                retval = (short)inObject;
                return true;
            }
            if (inObject is byte)
            {
                retval = (byte)inObject;
                return true;
            }
            if (inObject is float)
            {
                retval = (float)inObject;
                return true;
            }
            if (inObject is double)
            {
                retval = (double)inObject;
                return true;
            }
            return false;
        }
        public static object MarshalToDouble(object inObject)
        {
            double retval = 0;
            if (false == MarshalToDouble(inObject, out retval))
            {
                if (inObject != null && inObject != null)
                {
                    string valStr;
                    if (CheckForHexadecimalPrefix(inObject.ToString(), out valStr))
                    {
                        long hexValue;
                        if (long.TryParse(valStr, NumberStyles.HexNumber, null, out hexValue))
                            retval = hexValue;
                    }
                    else
                    {
                        // AllowExponent lets "1e3" parse as 1000.
                        double.TryParse(valStr, SuperLenientNumberStyle(), null, out retval);
                    }
                }
            }
            return retval;
        }

        public static object MarshalToBool(object inObject)
        {
            if (inObject is bool)
            {
                return inObject;
            }
            // Anything that is not a bool goes through MarshalToInt, and nonzero means true. "2"
            // is true, 0.5 truncates to 0 and is false, and the string "true" fails integer
            // parsing and is false.
            int intValue = ((int)MarshalToInt(inObject) == 0) ? 0 : 1;
            return intValue != 0;
        }

        public static int[] MarshalToIntArray(object inObject)
        {
            // An int[] is returned as the same instance, not a copy.
            int[] a = inObject as int[];
            if (a != null)
            {
                return a;
            }
            IEnumerable objs = inObject as IEnumerable;
            if (objs != null)
            {
                // OfType drops null items, so the result can be shorter than the input. A string
                // is enumerable too, so "12" becomes [1, 2], one per character.
                return objs.OfType<object>().Select(item => { return (int)MarshalToInt(item); }).ToArray();
            }
            // A single non-enumerable value, even an int, gives an empty array here, unlike the
            // float and double versions, which wrap it.
            return new int[] { };
        }

        public static float[] MarshalToFloatArray(object inObject)
        {
            float[] a = inObject as float[];
            if (a != null)
            {
                return a;
            }
            IEnumerable objs = inObject as IEnumerable;
            if (objs != null)
            {
                return objs.OfType<object>().Select(item => { return (float)MarshalToFloat(item); }).ToArray();
            }
            float val = 0;
            // A single numeric primitive is wrapped in a one-element array; anything else gives an
            // empty array.
            if (MarshalToFloat(inObject, out val))
                return new float[] { val };
            return new float[] { };
        }

        /// <summary>
        /// Pads with zeros up to inLength but never shortens: [1,2] with length 3 gives [1,2,0],
        /// and [1,2,3,4] is returned unchanged with length 4.
        /// </summary>
        public static float[] MarshalToFloatArray(object inObject, int inLength)
        {
            float[] floats = inObject as float[];
            if (floats != null && floats.Length >= inLength)
            {
                return floats;
            }

            float[] floatsCandidate = MarshalToFloatArray(inObject);
            if (floatsCandidate.Length >= inLength)
            {
                return floatsCandidate;
            }

            float[] retval = new float[inLength];
            for (int i = 0; i < Math.Min(retval.Length, floatsCandidate.Length); i++)
            {
                retval[i] = floatsCandidate[i];
            }
            return retval;
        }

        public static double[] MarshalToDoubleArray(object inObject)
        {
            double[] a = inObject as double[];
            if (a != null)
            {
                return a;
            }
            IEnumerable objs = inObject as IEnumerable;
            if (objs != null)
            {
                return objs.OfType<object>().Select(item => { return (double)MarshalToDouble(item); }).ToArray();
            }

            double val = 0;
            if (MarshalToDouble(inObject, out val))
                return new double[] { val };
            return new double[] { };
        }

        public static double[] MarshalToDoubleArray(object inObject, int inLength)
        {
            double[] doubles = inObject as double[];
            if (doubles != null && doubles.Length >= inLength)
            {
                return doubles;
            }

            double[] doublesCandidate = MarshalToDoubleArray(inObject);
            if (doublesCandidate.Length >= inLength)
            {
                return doublesCandidate;
            }

            double[] retval = new double[inLength];
            for (int i = 0; i < Math.Min(retval.Length, doublesCandidate.Length); i++)
            {
                retval[i] = doublesCandidate[i];
            }
            return retval;
        }

        public static string[] MarshalToStringArray(object inObject)
        {
            string[] a = inObject as string[];
            if (a != null)
            {
                return a;
            }
            // A single string is checked before the IEnumerable case so that it is not split into
            // characters.
            if (inObject is string)
            {
                return new string[] { inObject as string };
            }
            IEnumerable objs = inObject as IEnumerable;
            if (objs != null)
            {
                return objs.OfType<object>().Select(item => { return item.ToString(); }).ToArray();
            }
            return new string[] { };
        }

        //We have to be fairly strict here.
        public static IObjectReference MarshalToObjectReference(object inObj)
        {
            // Checks run in order: an existing reference, a database object turned into its
            // reference, a handle, then an int treated as a handle value. Anything else, including
            // null, gives null.
            if (inObj is IObjectReference)
                return inObj as IObjectReference;

            if (inObj is IDBObject)
                return (inObj as IDBObject).ToReference();

            if (inObj is SObjectHandle)
                return new CDBObjectBaseReference((SObjectHandle)inObj, null, "");
            if (inObj is int)
                return new CDBObjectBaseReference(new SObjectHandle((int)inObj), null, "");
            return null;
        }


        //Useful function to take a heterogeneous collection of objects and convert it
        //to a collection of references.  This is only useful if you intend to return
        //the result to the database.
        public static IEnumerable<IObjectReference> MarshalToObjectReferenceEnumerable(this IObjectFrameDB inDB, IEnumerable inObjects)
        {
            // Lazy: items are converted as the result is enumerated, and any that give null
            // references are removed.
            IEnumerable<IObjectReference> refs =
                from item in inObjects.OfType<object>()
                select MarshalToObjectReference(item);
            return refs.Where(item => item != null);
        }
        public static List<IObjectReference> MarshalToObjectReferenceList(this DBEngineBase inDB, IEnumerable inObjects)
        {
            // Calls the enumerable version with the engine as its IObjectFrameDB and materializes
            // the result into a list.
            return MarshalToObjectReferenceEnumerable(inDB, inObjects).ToList();
        }

        public static object MarshalTo(object inObj, EExtendedPropertyType inType, IObjectFrameDB inDB)
        {
            object theObj = inObj;
            switch (inType)
            {
                case EExtendedPropertyType.Bool:
                    return MarshalToBool(theObj);
                case EExtendedPropertyType.Byte:
                    return MarshalToByte(theObj);
                case EExtendedPropertyType.Short:
                    return MarshalToShort(theObj);
                case EExtendedPropertyType.Bitfield:
                // Bitfield shares the Int conversion.
                case EExtendedPropertyType.Int:
                    return MarshalToInt(theObj);
                case EExtendedPropertyType.Long:
                    return MarshalToLong(theObj);
                case EExtendedPropertyType.Single:
                    return MarshalToFloat(theObj);
                case EExtendedPropertyType.Double:
                    return MarshalToDouble(theObj);
                // Fixed-size vector types become float arrays of at least 3, 4, 6, 9 or 12
                // elements, padded with zeros when shorter.
                case EExtendedPropertyType.Single3:
                case EExtendedPropertyType.Position:
                case EExtendedPropertyType.Direction:
                case EExtendedPropertyType.Velocity:
                    return MarshalToFloatArray(theObj, 3);
                case EExtendedPropertyType.Single4:
                case EExtendedPropertyType.Quat:
                case EExtendedPropertyType.Plane:
                    return MarshalToFloatArray(theObj, 4);
                case EExtendedPropertyType.Single6:
                case EExtendedPropertyType.Bounds3:
                    return MarshalToFloatArray(theObj, 6);
                case EExtendedPropertyType.Single9:
                case EExtendedPropertyType.Matrix33:
                    return MarshalToFloatArray(theObj, 9);
                case EExtendedPropertyType.Single12:
                case EExtendedPropertyType.Frame:
                    return MarshalToFloatArray(theObj, 12);
                case EExtendedPropertyType.SingleArray:
                    return MarshalToFloatArray(theObj);
                case EExtendedPropertyType.IntArray:
                    return MarshalToIntArray(theObj);
                case EExtendedPropertyType.String:
                    // Calls ToString directly, so null input throws NullReferenceException here.
                    return theObj.ToString();
                case EExtendedPropertyType.ObjectId:
                    {

                        return MarshalToObjectReference(theObj);
                    }
                // Unlisted types return the input unchanged.
                default:
                    return theObj;
            }
        }
    }
}
