/*
 * Converts raw float and int arrays from the frame database into display strings. Each class
 * formats once in its constructor and exposes both per-component strings and one combined string.
 * Most classes bound their loops with Math.Min, leaving unfilled slots at their defaults; DBFloat3
 * indexes 0 to 2 directly. DBFrame and DBTransform use the tolerance helpers on DBFrame to show
 * values near the identity as "Identity". DBObjectId builds a label from a reference handle,
 * looking up names only when the reference is alive, and DBBitfield turns set bits into flag
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PVD2Model.Util;
using PVD2Model.SimpleDom;

using ObjectFrameDBNet;

namespace PVD2Model.Implementation
{
    public class DBFrame
    {
        string[] m_Frame;
        string m_FormattedValue;
        bool m_Identity;

        /// <summary>
        /// True only when the distance is strictly below the tolerance, e.g. 1.0005f against 1f
        /// passes the default .001f, while 1.002f does not.
        /// </summary>
        static public bool CloseTo( float inValue, float inTarget, float inMantissa )
        {
            return Math.Abs( inValue - inTarget ) < inMantissa;
        }
        static public bool CloseTo( float inValue, float inTarget )
        {
            return CloseTo(inValue,inTarget,.001f);
        }
        static public bool CloseToOne(float inValue)
        {
            return CloseTo(inValue,1.0f);
        }
        static public bool CloseToZero( float inValue )
        {
            return CloseTo(inValue,0.0f);
        }

        void FormatData(float[] inFrame)
        {
            // The array always has 12 slots; when inFrame is shorter, the missing slots stay null
            // and are skipped by the identity check.
            m_Frame = new String[12];
            m_Identity = true;
            for ( int i = 0; i < Math.Min( 12, inFrame.Length ); ++i )
            {
                m_Frame[i] = StringFormatting.FormatFloat( inFrame[i] );
                // For the identity flag to stay set, slots 0, 4 and 8 must be near 1 and every
                // other present slot, including 9 to 11, near 0.
                switch( i )
                {
                    case 0:
                    case 4:
                    case 8:
                        m_Identity = m_Identity && CloseToOne(inFrame[i]);
                        break;
                    default:
                        m_Identity = m_Identity && CloseToZero(inFrame[i]);
                        break;
                }
            }
            // The combined text shows only slots 9, 10 and 11; null slots print as empty text.
            m_FormattedValue = String.Format("{0} {1} {2}",m_Frame[9],m_Frame[10],m_Frame[11]);
        }

        public DBFrame( float[] inFrame )
        {
            FormatData(inFrame);
        }
        public String[] Value { get { return m_Frame; } }
        public String StrValue
        {
            get 
            { 
                if (m_Identity)
                {
                    return "Identity";
                }
                else
                {
                    return m_FormattedValue;
                }
            }
        }
    }

    public class DBFloat3
    {
        string m_FormattedValue;
        string[] m_Value;

        public DBFloat3( float[] inData )
        {
            // Needs at least three values; a shorter array throws IndexOutOfRangeException here.
            m_FormattedValue = StringFormatting.FormatVector( inData[0], inData[1], inData[2] );
            m_Value = new String[] { StringFormatting.FormatFloat( inData[0] )
                , StringFormatting.FormatFloat(inData[1])
                , StringFormatting.FormatFloat(inData[2]) };
        }
        public String[] Value { get { return m_Value; } }
        public String StrValue 
        {
            get { return m_FormattedValue; }
        }
    }

    public class DBPlane
    {
        string[] m_Value;
        string m_FormattedValue;

        public DBPlane(float[] inData)
        {
            FormatData( inData );
        }

        void FormatData( float[] inFloats )
        {
            // Missing components stay "", so two input values give combined text such as "a b  "
            // with trailing spaces.
            m_Value = new String[] { "", "", "", "" };
            for (int idx = 0; idx < Math.Min(4, inFloats.Length); ++idx )
            {
                m_Value[idx] = StringFormatting.FormatFloat(inFloats[idx]);
            }
            m_FormattedValue = String.Format("{0} {1} {2} {3}", m_Value[0], m_Value[1], m_Value[2], m_Value[3]);
        }

        public String[] Value { get { return m_Value; } }
        public String StrValue { get { return m_FormattedValue; } }
    }

    public class DBObjectId
    {
        IObjectReference m_Handle;
        String m_Value;

        public DBObjectId(IObjectReference inHandle, DBEngineBase inDB)
        {
            m_Handle = inHandle;
            // The integer id is read before the alive check, so it appears in every form of the
            // label.
            int intId = inHandle.Handle.m_Handle;
            // Only a live reference is realized: "Mesh-body:42" with a name, "Mesh:42" with an
            // empty Name, and "42" when not alive.
            if (inHandle.IsAlive(inDB))
            {
                var obj = inHandle.Realize(inDB);
                string instanceName = obj.Name;
                String typeName = obj.TypeName.m_Name;
                if (instanceName.Length > 0)
                {
                    m_Value = String.Format("{0}-{1}:{2}", typeName, instanceName, intId);
                }
                else
                {
                    m_Value = String.Format("{0}:{1}", typeName, intId);
                }
            }
            else
            {
                m_Value = String.Format("{0}", intId);
            }
        }
        public String Value { get { return m_Value; } }
        public IObjectReference Handle { get { return m_Handle; } }
    }

    public class DBString
    {
        string m_Value;
        public DBString(String inValue)
        {
            m_Value = inValue;
        }
        public String Value
        {
            get { return m_Value; } 
        }
    }

    public class DBBitfield
    {
        int m_Value;
        string[] m_BitfieldNames;
        public DBBitfield( int inValue, IEnumerable<SPropertyBitflagName> inNames )
        {
            m_Value = inValue;
            // The cast to unsigned lets bit 31 of a negative value be tested like any other bit.
            UInt32 x = (UInt32)(inValue);
            List<string> bitFlags = new List<string>();
            for (int bit = 0; bit < 32; ++bit)
            {
                UInt32 flag = (UInt32)(((UInt32)1) << bit);
                if ((x & flag) != 0)
                {
                    string bitName = null;
                    // The first name whose mask overlaps the bit wins, so a multi-bit mask names
                    // each of its bits; inNames is enumerated again for every set bit.
                    foreach (var name in inNames)
                    {
                        if (((flag)&name.m_Value) != 0)
                        {
                            bitName = name.m_Name;
                            break;
                        }
                    }
                    // Unnamed bits use their index, e.g. value 5 with only {A=1} yields ["A","2"]
                    // and StrValue "A | 2".
                    if (bitName == null) { bitName = bit.ToString(); }
                    bitFlags.Add(bitName);
                }
            }
            m_BitfieldNames = bitFlags.ToArray();
        }
        public int IntValue { get { return m_Value; } }
        public String[] Value { get { return m_BitfieldNames; } }
        public string StrValue 
        { 
            get
            {
                // With no set bits, the result is "".
                string retval = "";
                bool first = true;
                foreach (var boolName in m_BitfieldNames)
                {
                    if (first)
                    {
                        first = false;
                        retval = boolName;
                    }
                    else
                    {
                        retval += String.Format(" | {0}", boolName);
                    }
                }
                return retval;
            }
        }
    }

    public class DBBounds3
    {
        /// <summary>
        /// Slots not covered by the input keep "0".
        /// </summary>
        string[] m_StrValues = new String[]{"0","0","0","0","0","0"};
        String m_FormattedValue = "";
        public DBBounds3( float[] inValues)
        {
            for (int i = 0, e = Math.Min(inValues.Length, 6); i < e; ++i )
            {
                m_StrValues[i] = StringFormatting.FormatFloat(inValues[i]);
            }
            // Slots 3 to 5 print first, then 0 to 2: {1,2,3,4,5,6} gives "<4 5 6>..<1 2 3>".
            m_FormattedValue = String.Format("<{3} {4} {5}>..<{0} {1} {2}>", 
                m_StrValues[0],
                m_StrValues[1],
                m_StrValues[2],
                m_StrValues[3],
                m_StrValues[4],
                m_StrValues[5] );
        }
        public String[] Values { get { return m_StrValues; } }
        public String FormattedValue { get { return m_FormattedValue; } }
    }

    public class DBTransform
    {
        string[] m_StrValues = new String[] { "0", "0", "0", "0", "0", "0", "0" };
        String m_FormattedValue = "";
        public DBTransform(float[] inValues)
        {
            bool identity = true;
            for (int i = 0, e = Math.Min(inValues.Length, 7); i < e; ++i)
            {
                // "Identity" needs slot 3 near 1 and every other present slot near 0.
                if (i == 3)
                {
                    identity = identity && DBFrame.CloseToOne(inValues[i]);
                }
                else
                {
                    identity = identity && DBFrame.CloseToZero(inValues[i]);
                }
                m_StrValues[i] = StringFormatting.FormatFloat(inValues[i]);
            }
            if (identity)
            {
                m_FormattedValue = "Identity";
            }
            else
            {
                // Only slots 4, 5 and 6 appear in the combined text.
                m_FormattedValue = String.Format("{4} {5} {6}",
                    m_StrValues[0],
                    m_StrValues[1],
                    m_StrValues[2],
                    m_StrValues[3],
                    m_StrValues[4],
                    m_StrValues[5],
                    m_StrValues[6]);
            }
        }
        public String[] Values { get { return m_StrValues; } }
        public String FormattedValue { get { return m_FormattedValue; } }
    }

    public class DBU32Array4
    {
        /// <summary>
        /// Slots not covered by inValues keep "0x0", and input beyond four values is ignored.
        /// </summary>
        string[] m_StrValues = new String[] { "0x0", "0x0", "0x0", "0x0" };
        String m_FormattedValue = "";
        public DBU32Array4(int[] inValues)
        {
            for (int i = 0, e = Math.Min(inValues.Length, m_StrValues.Length); i < e; ++i)
            {
                m_StrValues[i] = StringFormatting.FormatHexU32(inValues[i]);
            }
            m_FormattedValue = String.Format("{0} {1} {2} {3}",
                m_StrValues[0],
                m_StrValues[1],
                m_StrValues[2],
                m_StrValues[3]);
        }
        public String[] Values { get { return m_StrValues; } }
        public String FormattedValue { get { return m_FormattedValue; } }
    }

}
