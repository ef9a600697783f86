// Stands in for the native object-frame database library (not the original; written from the
// library's callers). The capture data and its text format.
//
// Capture format: UTF-8 text, one record a line, fields separated by a single TAB; blank lines
// and lines starting with '#' are skipped. Line 1 is the magic word alone: OFDB (capture file)
// or OFLS (live stream read by AsyncLoader; same records).
//
// Declarations (not events; each before its first use):
//   timestamp <numerator> <denominator>             conversion to tens of nanoseconds (default 1 1)
//   class     <namespace> <name>                    numbered from 1 in order; "-" is the empty namespace
//   property  <namespace> <class> <name> <rawtype> <semantic> [<elemNamespace> <elemClass>]
//             rawtype: an EPropertyType member name; semantic "-" for none; the element class
//             only for ArrayProperty (its properties are the fields of each entry)
//   flag      <namespace> <class> <property> <name> <value>    a bitflag / enumeration name
//
// Events (each record is one event; CurrentEvent = number of events applied):
//   create  <handle> <namespace> <class>            new object (handles positive, never reused)
//   array   <handle> <namespace> <class>            new array object, entries have the class's properties
//   destroy <handle>
//   set     <handle> <property> <value>
//   entry   <handle> <index> <property> <value>     field of an array object's entry (grows to index+1)
//   field   <handle> <arrayproperty> <index> <field> <value>   field of an ArrayProperty entry
//   child   <parent> <child>
//   stream  <handle> <property> <hexbytes>          appends one chunk to a DataStream property
//   frame   <endTimestamp> <innerTime> <totalTime>  ends a frame
//
// Starting state (not an event; at most once, before the first frame record):
//   start                                           the events before it are the state the capture
//                                                   starts from (a clip cut from another database's
//                                                   state or a live recording's next clip)
//
// Values: invariant-culture numbers; fixed and variable arrays as numbers separated by single
// spaces (empty field = empty array); String with \t, \n and \\ escaped.
// Frame 0 is shown just after the starting state (event 0 without a start record); frame k >= 1
// just after the k-th frame record; FrameCount = frame records + 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ObjectFrameDBNet
{
    internal class ClassDecl
    {
        public string Namespace;
        public string Name;
        public List<int> Properties = new List<int>();
    }

    internal class PropertyDecl
    {
        public int ClassIndex;
        public string Name;
        public EPropertyType Type;
        public string Semantic;
        public int ElementClass; // 0 unless Type is ArrayProperty
        public List<SPropertyBitflagName> Flags = new List<SPropertyBitflagName>();
    }

    internal enum EventKind { Create, Array, Destroy, Set, Entry, Field, Child, Stream, Frame }

    /// <summary>One event, resolved to class indices and property handles. Never changed once made.</summary>
    internal class CaptureEvent
    {
        public EventKind Kind;
        public int Handle;      // the object; the parent for Child
        public int Other;       // class index (Create, Array), child handle (Child), entry index (Entry, Field)
        public int Property;    // Set, Entry, Stream: the property; Field: the array property
        public int Field;       // Field: the element class's property
        public object Value;    // parsed value; byte[] for Stream
        public ulong EndTimestamp, InnerTime, TotalTime; // Frame
    }

    /// <summary>
    /// Declarations and the event list of one database, with the indexes the queries need.
    /// </summary>
    internal class CaptureData
    {
        public ulong Numerator = 1;
        public ulong Denominator = 1;
        public List<ClassDecl> Classes = new List<ClassDecl>();         // class index i is Classes[i - 1]
        public List<PropertyDecl> Properties = new List<PropertyDecl>(); // property handle h is Properties[h - 1]
        public List<CaptureEvent> Events = new List<CaptureEvent>();
        public List<int> FrameRecords = new List<int>();                 // event index of each frame record
        public int StartEvents;                                          // events of the starting state: frame 0 is shown after them
        public Dictionary<int, CaptureEvent> Creations = new Dictionary<int, CaptureEvent>();
        public Dictionary<long, List<int>> StreamChunks = new Dictionary<long, List<int>>(); // (handle, property) -> event indices

        public static long StreamKey(int inHandle, int inProperty) { return ((long)inHandle << 32) | (uint)inProperty; }

        #region Declarations

        public int FindClass(string inNamespace, string inName)
        {
            for (int idx = 0; idx < Classes.Count; ++idx)
                if (Classes[idx].Namespace == inNamespace && Classes[idx].Name == inName)
                    return idx + 1;
            return -1;
        }

        public int FindProperty(int inClassIndex, string inName)
        {
            if (inClassIndex < 1 || inClassIndex > Classes.Count)
                return 0;
            foreach (int prop in Classes[inClassIndex - 1].Properties)
                if (Properties[prop - 1].Name == inName)
                    return prop;
            return 0;
        }

        public PropertyDecl GetProperty(int inHandle)
        {
            return inHandle >= 1 && inHandle <= Properties.Count ? Properties[inHandle - 1] : null;
        }

        /// <summary>A new capture with copies of these declarations and no events.</summary>
        public CaptureData CopyDeclarations()
        {
            CaptureData retval = new CaptureData();
            retval.Numerator = Numerator;
            retval.Denominator = Denominator;
            foreach (ClassDecl cls in Classes)
                retval.Classes.Add(new ClassDecl { Namespace = cls.Namespace, Name = cls.Name, Properties = new List<int>(cls.Properties) });
            foreach (PropertyDecl prop in Properties)
                retval.Properties.Add(new PropertyDecl { ClassIndex = prop.ClassIndex, Name = prop.Name, Type = prop.Type, Semantic = prop.Semantic, ElementClass = prop.ElementClass, Flags = new List<SPropertyBitflagName>(prop.Flags) });
            return retval;
        }

        public CaptureData Clone()
        {
            CaptureData retval = CopyDeclarations();
            foreach (CaptureEvent ev in Events)
                retval.Append(ev);
            retval.StartEvents = StartEvents;
            return retval;
        }

        #endregion

        public void Append(CaptureEvent inEvent)
        {
            int index = Events.Count;
            Events.Add(inEvent);
            switch (inEvent.Kind)
            {
                case EventKind.Create:
                case EventKind.Array:
                    Creations[inEvent.Handle] = inEvent;
                    break;
                case EventKind.Frame:
                    FrameRecords.Add(index);
                    break;
                case EventKind.Stream:
                    long key = StreamKey(inEvent.Handle, inEvent.Property);
                    List<int> chunks;
                    if (StreamChunks.TryGetValue(key, out chunks) == false)
                    {
                        chunks = new List<int>();
                        StreamChunks.Add(key, chunks);
                    }
                    chunks.Add(index);
                    break;
            }
        }

        #region Reading

        public static CaptureData Read(TextReader inReader, string inMagic)
        {
            CaptureData retval = new CaptureData();
            retval.ReadMagic(inReader.ReadLine(), inMagic);
            string line;
            int lineNumber = 1;
            while ((line = inReader.ReadLine()) != null)
            {
                ++lineNumber;
                CaptureEvent ev = retval.ReadRecord(line, lineNumber);
                if (ev != null)
                    retval.Append(ev);
            }
            return retval;
        }

        public void ReadMagic(string inLine, string inMagic)
        {
            if (inLine != inMagic)
                throw new FormatException(string.Format("line 1: expected the magic word {0}", inMagic));
        }

        /// <summary>
        /// Applies a declaration to this capture and returns null, or returns the event the line
        /// describes without appending it.
        /// </summary>
        public CaptureEvent ReadRecord(string inLine, int inLineNumber)
        {
            if (inLine.Length == 0 || inLine[0] == '#')
                return null;
            string[] f = inLine.Split('\t');
            try
            {
                switch (f[0])
                {
                    case "timestamp":
                        Numerator = ulong.Parse(f[1], CultureInfo.InvariantCulture);
                        Denominator = ulong.Parse(f[2], CultureInfo.InvariantCulture);
                        return null;
                    case "class":
                        Classes.Add(new ClassDecl { Namespace = ReadNamespace(f[1]), Name = f[2] });
                        return null;
                    case "property":
                        {
                            int cls = RequireClass(f[1], f[2]);
                            PropertyDecl prop = new PropertyDecl { ClassIndex = cls, Name = f[3], Type = (EPropertyType)Enum.Parse(typeof(EPropertyType), f[4]), Semantic = f[5] == "-" ? "" : f[5] };
                            if (prop.Type == EPropertyType.ArrayProperty)
                                prop.ElementClass = RequireClass(f[6], f[7]);
                            Properties.Add(prop);
                            Classes[cls - 1].Properties.Add(Properties.Count);
                            return null;
                        }
                    case "flag":
                        {
                            int prop = RequireProperty(RequireClass(f[1], f[2]), f[3]);
                            Properties[prop - 1].Flags.Add(new SPropertyBitflagName(f[4], unchecked((int)long.Parse(f[5], CultureInfo.InvariantCulture))));
                            return null;
                        }
                    case "create":
                    case "array":
                        return new CaptureEvent { Kind = f[0] == "create" ? EventKind.Create : EventKind.Array, Handle = ParseInt(f[1]), Other = RequireClass(f[2], f[3]) };
                    case "destroy":
                        return new CaptureEvent { Kind = EventKind.Destroy, Handle = RequireHandle(f[1]) };
                    case "set":
                        {
                            int handle = RequireHandle(f[1]);
                            int prop = RequireProperty(Creations[handle].Other, f[2]);
                            return new CaptureEvent { Kind = EventKind.Set, Handle = handle, Property = prop, Value = ParseValue(prop, Rest(f, 3)) };
                        }
                    case "entry":
                        {
                            int handle = RequireHandle(f[1]);
                            int prop = RequireProperty(Creations[handle].Other, f[3]);
                            return new CaptureEvent { Kind = EventKind.Entry, Handle = handle, Other = ParseInt(f[2]), Property = prop, Value = ParseValue(prop, Rest(f, 4)) };
                        }
                    case "field":
                        {
                            int handle = RequireHandle(f[1]);
                            int arrayProp = RequireProperty(Creations[handle].Other, f[2]);
                            int field = RequireProperty(Properties[arrayProp - 1].ElementClass, f[4]);
                            return new CaptureEvent { Kind = EventKind.Field, Handle = handle, Property = arrayProp, Other = ParseInt(f[3]), Field = field, Value = ParseValue(field, Rest(f, 5)) };
                        }
                    case "child":
                        return new CaptureEvent { Kind = EventKind.Child, Handle = RequireHandle(f[1]), Other = RequireHandle(f[2]) };
                    case "stream":
                        {
                            int handle = RequireHandle(f[1]);
                            return new CaptureEvent { Kind = EventKind.Stream, Handle = handle, Property = RequireProperty(Creations[handle].Other, f[2]), Value = Convert.FromHexString(Rest(f, 3)) };
                        }
                    case "frame":
                        return new CaptureEvent { Kind = EventKind.Frame, EndTimestamp = ParseULong(f[1]), InnerTime = ParseULong(f[2]), TotalTime = ParseULong(f[3]) };
                    case "start":
                        StartEvents = Events.Count;
                        return null;
                    default:
                        throw new FormatException("unknown record " + f[0]);
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                throw new FormatException(string.Format("line {0}: {1}", inLineNumber, e.Message), e);
            }
        }

        static string ReadNamespace(string inField) { return inField == "-" ? "" : inField; }
        static string Rest(string[] inFields, int inIndex) { return inFields.Length > inIndex ? inFields[inIndex] : ""; }
        static int ParseInt(string inText) { return int.Parse(inText, CultureInfo.InvariantCulture); }
        static ulong ParseULong(string inText) { return ulong.Parse(inText, CultureInfo.InvariantCulture); }

        int RequireClass(string inNamespace, string inName)
        {
            int retval = FindClass(ReadNamespace(inNamespace), inName);
            if (retval < 0)
                throw new FormatException(string.Format("undeclared class {0} {1}", inNamespace, inName));
            return retval;
        }

        int RequireProperty(int inClassIndex, string inName)
        {
            int retval = FindProperty(inClassIndex, inName);
            if (retval == 0)
                throw new FormatException(string.Format("class {0} has no property {1}", inClassIndex >= 1 ? Classes[inClassIndex - 1].Name : "(none)", inName));
            return retval;
        }

        int RequireHandle(string inText)
        {
            int handle = ParseInt(inText);
            if (Creations.ContainsKey(handle) == false)
                throw new FormatException("object never created: " + inText);
            return handle;
        }

        object ParseValue(int inProperty, string inText)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            switch (Properties[inProperty - 1].Type)
            {
                case EPropertyType.U8: return byte.Parse(inText, ic);
                case EPropertyType.I16: return short.Parse(inText, ic);
                case EPropertyType.I32: return int.Parse(inText, ic);
                case EPropertyType.I64: return long.Parse(inText, ic);
                case EPropertyType.F32: return float.Parse(inText, ic);
                case EPropertyType.F64: return double.Parse(inText, ic);
                case EPropertyType.String: return Unescape(inText);
                case EPropertyType.U32_4:
                case EPropertyType.I32Array:
                    return SplitNumbers(inText).Select(item => unchecked((int)long.Parse(item, ic))).ToArray();
                case EPropertyType.DataStream:
                case EPropertyType.ArrayProperty:
                    throw new FormatException("a " + Properties[inProperty - 1].Type + " property takes no value");
                default:
                    return SplitNumbers(inText).Select(item => float.Parse(item, ic)).ToArray();
            }
        }

        static string[] SplitNumbers(string inText) { return inText.Length == 0 ? new string[0] : inText.Split(' '); }

        static string Unescape(string inText)
        {
            StringBuilder retval = new StringBuilder();
            for (int idx = 0; idx < inText.Length; ++idx)
            {
                char c = inText[idx];
                if (c == '\\' && idx + 1 < inText.Length)
                {
                    char next = inText[++idx];
                    retval.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next);
                }
                else
                    retval.Append(c);
            }
            return retval.ToString();
        }

        #endregion

        #region Writing

        public void Write(TextWriter inWriter, string inMagic)
        {
            inWriter.WriteLine(inMagic);
            WriteLine(inWriter, "timestamp", Numerator, Denominator);
            foreach (ClassDecl cls in Classes)
                WriteLine(inWriter, "class", WriteNamespace(cls.Namespace), cls.Name);
            foreach (PropertyDecl prop in Properties)
            {
                ClassDecl cls = Classes[prop.ClassIndex - 1];
                string semantic = prop.Semantic.Length == 0 ? "-" : prop.Semantic;
                if (prop.Type == EPropertyType.ArrayProperty)
                {
                    ClassDecl elem = Classes[prop.ElementClass - 1];
                    WriteLine(inWriter, "property", WriteNamespace(cls.Namespace), cls.Name, prop.Name, prop.Type, semantic, WriteNamespace(elem.Namespace), elem.Name);
                }
                else
                    WriteLine(inWriter, "property", WriteNamespace(cls.Namespace), cls.Name, prop.Name, prop.Type, semantic);
            }
            foreach (PropertyDecl prop in Properties)
            {
                ClassDecl cls = Classes[prop.ClassIndex - 1];
                foreach (SPropertyBitflagName flag in prop.Flags)
                    WriteLine(inWriter, "flag", WriteNamespace(cls.Namespace), cls.Name, prop.Name, flag.m_Name, flag.m_Value);
            }
            for (int idx = 0; idx < Events.Count; ++idx)
            {
                CaptureEvent ev = Events[idx];
                switch (ev.Kind)
                {
                    case EventKind.Create:
                    case EventKind.Array:
                        ClassDecl cls = Classes[ev.Other - 1];
                        WriteLine(inWriter, ev.Kind == EventKind.Create ? "create" : "array", ev.Handle, WriteNamespace(cls.Namespace), cls.Name);
                        break;
                    case EventKind.Destroy:
                        WriteLine(inWriter, "destroy", ev.Handle);
                        break;
                    case EventKind.Set:
                        WriteLine(inWriter, "set", ev.Handle, Properties[ev.Property - 1].Name, FormatValue(ev.Property, ev.Value));
                        break;
                    case EventKind.Entry:
                        WriteLine(inWriter, "entry", ev.Handle, ev.Other, Properties[ev.Property - 1].Name, FormatValue(ev.Property, ev.Value));
                        break;
                    case EventKind.Field:
                        WriteLine(inWriter, "field", ev.Handle, Properties[ev.Property - 1].Name, ev.Other, Properties[ev.Field - 1].Name, FormatValue(ev.Field, ev.Value));
                        break;
                    case EventKind.Child:
                        WriteLine(inWriter, "child", ev.Handle, ev.Other);
                        break;
                    case EventKind.Stream:
                        WriteLine(inWriter, "stream", ev.Handle, Properties[ev.Property - 1].Name, Convert.ToHexStringLower((byte[])ev.Value));
                        break;
                    case EventKind.Frame:
                        WriteLine(inWriter, "frame", ev.EndTimestamp, ev.InnerTime, ev.TotalTime);
                        break;
                }
                if (idx + 1 == StartEvents)
                    WriteLine(inWriter, "start");
            }
        }

        static string WriteNamespace(string inNamespace) { return inNamespace.Length == 0 ? "-" : inNamespace; }

        static void WriteLine(TextWriter inWriter, params object[] inFields)
        {
            inWriter.WriteLine(string.Join("\t", inFields.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))));
        }

        string FormatValue(int inProperty, object inValue)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            switch (Properties[inProperty - 1].Type)
            {
                case EPropertyType.String:
                    return ((string)inValue).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
                case EPropertyType.U32_4:
                    return string.Join(" ", ((int[])inValue).Select(item => unchecked((uint)item).ToString(ic)));
                case EPropertyType.I32Array:
                    return string.Join(" ", ((int[])inValue).Select(item => item.ToString(ic)));
                default:
                    float[] floats = inValue as float[];
                    if (floats != null)
                        return string.Join(" ", floats.Select(item => item.ToString(ic)));
                    return Convert.ToString(inValue, ic);
            }
        }

        #endregion
    }
}
