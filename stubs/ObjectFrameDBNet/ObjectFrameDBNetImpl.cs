// Stands in for the native object-frame database library (not the original; written from the
// library's callers). An in-memory database over a capture (see Capture.cs for the format):
// the state at CurrentEvent is built by replaying the events, from the start when seeking back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObjectFrameDBNet
{
    public static class ObjectFrameDBNetImpl
    {
        /// <summary>Reads a capture file. The temp directory and page count are not used: nothing is paged.</summary>
        public static IObjectFrameDBNet CreateObjectFrameDB(string inTempDir, int inPagesInMemory, string inFilename)
        {
            CaptureData capture;
            using (StreamReader reader = new StreamReader(inFilename, Encoding.UTF8))
                capture = CaptureData.Read(reader, "OFDB");
            ObjectFrameDB retval = new ObjectFrameDB(capture);
            retval.m_FileSize = new FileInfo(inFilename).Length;
            return retval;
        }
    }

    /// <summary>A sequence that is also IDisposable, as the callers of the queries expect.</summary>
    internal class DisposableList<T> : IEnumerable<T>, IDisposable
    {
        List<T> m_Items;
        public DisposableList(List<T> inItems) { m_Items = inItems; }
        public IEnumerator<T> GetEnumerator() { return m_Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    internal class ObjectState
    {
        public CaptureEvent Creation;
        public bool Alive = true;
        public Dictionary<int, object> Values = new Dictionary<int, object>();
        public List<Dictionary<int, object>> Entries = new List<Dictionary<int, object>>();
        public Dictionary<int, List<Dictionary<int, object>>> ArrayProperties = new Dictionary<int, List<Dictionary<int, object>>>();
        public List<int> Children = new List<int>();
        public List<int> Parents = new List<int>();
    }

    internal class ObjectFrameDB : IObjectFrameDBNet
    {
        CaptureData m_Capture;
        long m_CurrentEvent;
        Dictionary<int, ObjectState> m_Objects = new Dictionary<int, ObjectState>();
        List<int> m_CreationOrder = new List<int>();
        HashSet<int> m_Updated = new HashSet<int>();
        bool m_Disposed;
        internal long m_FileSize;

        /// <summary>Starts at frame 0: just after the capture's starting state.</summary>
        public ObjectFrameDB(CaptureData inCapture)
        {
            m_Capture = inCapture;
            SeekToEvent(inCapture.StartEvents);
        }

        internal CaptureData Capture { get { return m_Capture; } }

        #region Replay

        /// <summary>Appends an event; when the cursor was at the end it stays there.</summary>
        internal void Append(CaptureEvent inEvent)
        {
            bool follow = m_CurrentEvent == m_Capture.Events.Count;
            m_Capture.Append(inEvent);
            if (follow)
            {
                Apply(inEvent);
                ++m_CurrentEvent;
            }
        }

        void Apply(CaptureEvent inEvent)
        {
            if (inEvent.Kind == EventKind.Frame)
                return;
            m_Updated.Add(inEvent.Handle);
            if (inEvent.Kind == EventKind.Create || inEvent.Kind == EventKind.Array)
            {
                m_Objects[inEvent.Handle] = new ObjectState { Creation = inEvent };
                m_CreationOrder.Add(inEvent.Handle);
                return;
            }
            ObjectState obj = m_Objects[inEvent.Handle];
            switch (inEvent.Kind)
            {
                case EventKind.Destroy:
                    obj.Alive = false;
                    break;
                case EventKind.Set:
                    obj.Values[inEvent.Property] = inEvent.Value;
                    break;
                case EventKind.Entry:
                    GetOrGrow(obj.Entries, inEvent.Other)[inEvent.Property] = inEvent.Value;
                    break;
                case EventKind.Field:
                    List<Dictionary<int, object>> entries;
                    if (obj.ArrayProperties.TryGetValue(inEvent.Property, out entries) == false)
                    {
                        entries = new List<Dictionary<int, object>>();
                        obj.ArrayProperties.Add(inEvent.Property, entries);
                    }
                    GetOrGrow(entries, inEvent.Other)[inEvent.Field] = inEvent.Value;
                    break;
                case EventKind.Child:
                    obj.Children.Add(inEvent.Other);
                    m_Objects[inEvent.Other].Parents.Add(inEvent.Handle);
                    break;
            }
        }

        static Dictionary<int, object> GetOrGrow(List<Dictionary<int, object>> inEntries, int inIndex)
        {
            while (inEntries.Count <= inIndex)
                inEntries.Add(new Dictionary<int, object>());
            return inEntries[inIndex];
        }

        /// <summary>
        /// Moving forward applies the events in between; moving back replays from the start. Either
        /// way the updated list becomes the objects the events in between touched.
        /// </summary>
        public void SeekToEvent(long inEvent)
        {
            long target = Math.Max(0, Math.Min(inEvent, EventCount));
            if (target == m_CurrentEvent)
                return;
            m_Updated.Clear();
            if (target < m_CurrentEvent)
            {
                for (long idx = target; idx < m_CurrentEvent; ++idx)
                    if (m_Capture.Events[(int)idx].Kind != EventKind.Frame)
                        m_Updated.Add(m_Capture.Events[(int)idx].Handle);
                HashSet<int> updated = m_Updated;
                m_Updated = new HashSet<int>();
                m_Objects.Clear();
                m_CreationOrder.Clear();
                for (int idx = 0; idx < target; ++idx)
                    Apply(m_Capture.Events[idx]);
                m_Updated = updated;
            }
            else
            {
                for (long idx = m_CurrentEvent; idx < target; ++idx)
                    Apply(m_Capture.Events[(int)idx]);
            }
            m_CurrentEvent = target;
        }

        /// <summary>The events that rebuild the alive objects of the current state (data-stream chunks are not state).</summary>
        internal List<CaptureEvent> SnapshotEvents()
        {
            List<CaptureEvent> retval = new List<CaptureEvent>();
            IEnumerable<int> alive = m_CreationOrder.Where(item => m_Objects[item].Alive).ToList();
            foreach (int handle in alive)
            {
                ObjectState obj = m_Objects[handle];
                retval.Add(obj.Creation);
                foreach (KeyValuePair<int, object> value in obj.Values)
                    retval.Add(new CaptureEvent { Kind = EventKind.Set, Handle = handle, Property = value.Key, Value = value.Value });
                for (int idx = 0; idx < obj.Entries.Count; ++idx)
                    foreach (KeyValuePair<int, object> value in obj.Entries[idx])
                        retval.Add(new CaptureEvent { Kind = EventKind.Entry, Handle = handle, Other = idx, Property = value.Key, Value = value.Value });
                foreach (KeyValuePair<int, List<Dictionary<int, object>>> arrayProp in obj.ArrayProperties)
                    for (int idx = 0; idx < arrayProp.Value.Count; ++idx)
                        foreach (KeyValuePair<int, object> value in arrayProp.Value[idx])
                            retval.Add(new CaptureEvent { Kind = EventKind.Field, Handle = handle, Property = arrayProp.Key, Other = idx, Field = value.Key, Value = value.Value });
            }
            foreach (int handle in alive)
                foreach (int child in m_Objects[handle].Children.Where(IsAlive))
                    retval.Add(new CaptureEvent { Kind = EventKind.Child, Handle = handle, Other = child });
            return retval;
        }

        /// <summary>A database with this one's declarations whose starting state is the current state.</summary>
        internal ObjectFrameDB CreateFromCurrentState()
        {
            ObjectFrameDB retval = new ObjectFrameDB(m_Capture.CopyDeclarations());
            foreach (CaptureEvent ev in SnapshotEvents())
                retval.Append(ev);
            retval.m_Capture.StartEvents = retval.m_Capture.Events.Count;
            return retval;
        }

        #endregion

        #region IObjectFrameDBNet Members

        public bool HasValidDatabase { get { return !m_Disposed; } }
        public long EventCount { get { return m_Capture.Events.Count; } }
        public long FrameCount { get { return m_Capture.FrameRecords.Count + 1; } }
        public long CurrentEvent { get { return m_CurrentEvent; } set { SeekToEvent(value); } }

        public long CurrentFrame
        {
            get { return FrameAt(m_CurrentEvent); }
            set { SeekToEvent(FrameStartEvent((int)Math.Max(0, Math.Min(value, FrameCount - 1)))); }
        }

        /// <summary>The frame shown at an event: the number of frame records before it (frame 0 within the starting state).</summary>
        int FrameAt(long inEvent)
        {
            int index = m_Capture.FrameRecords.BinarySearch((int)Math.Min(inEvent, int.MaxValue));
            return index >= 0 ? index : ~index;
        }

        long FrameStartEvent(int inFrame) { return inFrame == 0 ? m_Capture.StartEvents : m_Capture.FrameRecords[inFrame - 1] + 1; }

        public long FileSize { get { return m_FileSize; } }

        public void SaveDBToFile(string inFilename)
        {
            using (StreamWriter writer = new StreamWriter(inFilename, false, new UTF8Encoding(false)))
                m_Capture.Write(writer, "OFDB");
            m_FileSize = new FileInfo(inFilename).Length;
        }

        public IObjectFrameDBNet Branch()
        {
            ObjectFrameDB retval = new ObjectFrameDB(m_Capture.Clone());
            retval.SeekToEvent(m_CurrentEvent);
            retval.ClearUpdatedObjectsList();
            return retval;
        }

        public IObjectFrameDBCropper Crop() { return new Cropper(this); }

        public ulong TimestampConversionToTensOfNanosecondsNumerator { get { return m_Capture.Numerator; } }
        public ulong TimestampConversionToTensOfNanosecondsDenominator { get { return m_Capture.Denominator; } }

        public SBoolLongLongResult FindNextFrameEvent(long inEvent)
        {
            if (inEvent < FrameStartEvent(0))
                return new SBoolLongLongResult(true, FrameStartEvent(0));
            int next = FrameAt(inEvent) + 1;
            if (next <= m_Capture.FrameRecords.Count)
                return new SBoolLongLongResult(true, FrameStartEvent(next));
            return new SBoolLongLongResult(false, inEvent);
        }

        public SBoolLongLongResult FindPreviousFrameEvent(long inEvent)
        {
            if (inEvent <= FrameStartEvent(0))
                return new SBoolLongLongResult(false, inEvent);
            return new SBoolLongLongResult(true, FrameStartEvent(FrameAt(inEvent - 1)));
        }

        public IEnumerable<DBFrameEntry> GetFrameInformation()
        {
            List<DBFrameEntry> retval = new List<DBFrameEntry>();
            foreach (int index in m_Capture.FrameRecords)
            {
                CaptureEvent ev = m_Capture.Events[index];
                retval.Add(new DBFrameEntry((ulong)index + 1, ev.EndTimestamp, ev.InnerTime, ev.TotalTime));
            }
            return new DisposableList<DBFrameEntry>(retval);
        }

        CaptureEvent FrameRecordShownAt(long inEvent)
        {
            int frame = FrameAt(inEvent);
            return frame == 0 ? null : m_Capture.Events[m_Capture.FrameRecords[frame - 1]];
        }

        public SBoolLongLongResult GetFrameEndTimestamp(long inEvent)
        {
            CaptureEvent frame = FrameRecordShownAt(inEvent);
            return frame == null ? new SBoolLongLongResult() : new SBoolLongLongResult(true, (long)frame.EndTimestamp);
        }

        public SBoolLongLongResult GetInnerFrameTime(long inEvent)
        {
            CaptureEvent frame = FrameRecordShownAt(inEvent);
            return frame == null ? new SBoolLongLongResult() : new SBoolLongLongResult(true, (long)frame.InnerTime);
        }

        public SBoolLongLongResult GetTotalFrameTime(long inEvent)
        {
            CaptureEvent frame = FrameRecordShownAt(inEvent);
            return frame == null ? new SBoolLongLongResult() : new SBoolLongLongResult(true, (long)frame.TotalTime);
        }

        public SBoolLongLongResult GetTotalDBTime()
        {
            if (m_Capture.FrameRecords.Count == 0 || m_Capture.Numerator == 0 || m_Capture.Denominator == 0)
                return new SBoolLongLongResult();
            CaptureEvent first = m_Capture.Events[m_Capture.FrameRecords[0]];
            CaptureEvent last = m_Capture.Events[m_Capture.FrameRecords[m_Capture.FrameRecords.Count - 1]];
            long span = (long)last.EndTimestamp - ((long)first.EndTimestamp - (long)first.TotalTime);
            return new SBoolLongLongResult(true, span * (long)m_Capture.Numerator * 10 / (long)m_Capture.Denominator);
        }

        public double GetCurrentFrameFraction()
        {
            return FrameCount > 1 ? (double)CurrentFrame / (double)(FrameCount - 1) : 0.0;
        }

        public long CurrentFrameFractionToFrame(double inFraction)
        {
            return (long)(inFraction * (FrameCount - 1) + 0.5);
        }

        public long PageAndEventToAbsoluteEvent(long inEvent) { return inEvent; }

        SSimpleObjectInfo ToInfo(int inHandle)
        {
            SSimpleObjectInfo retval = new SSimpleObjectInfo();
            retval.m_Handle = new SObjectHandle(inHandle);
            CaptureEvent creation;
            if (m_Capture.Creations.TryGetValue(inHandle, out creation))
            {
                retval.m_Ptr = new IntPtr(inHandle);
                retval.m_TypeIndex = creation.Other;
                retval.m_IsArray = creation.Kind == EventKind.Array;
                retval.m_Alive = IsAlive(inHandle);
                retval.m_IsTopLevelInstance = retval.m_Alive && !m_Objects[inHandle].Parents.Any(IsAlive);
            }
            return retval;
        }

        bool IsAlive(int inHandle)
        {
            ObjectState obj;
            return m_Objects.TryGetValue(inHandle, out obj) && obj.Alive;
        }

        public IEnumerable<SSimpleObjectInfo> GetAllObjects()
        {
            return m_CreationOrder.Where(IsAlive).Select(ToInfo).ToList();
        }

        public IEnumerable<SSimpleObjectInfo> GetLastUpdatedObjects()
        {
            return m_CreationOrder.Where(item => m_Updated.Contains(item) && IsAlive(item)).Select(ToInfo).ToList();
        }

        public void ClearUpdatedObjectsList() { m_Updated.Clear(); }

        public IntPtr HandleToPtr(SObjectHandle inHandle)
        {
            return m_Capture.Creations.ContainsKey(inHandle.m_Handle) ? new IntPtr(inHandle.m_Handle) : IntPtr.Zero;
        }

        public SObjectHandle PtrToHandle(IntPtr inPtr) { return new SObjectHandle((int)inPtr); }
        public SSimpleObjectInfo HandleToSimpleObject(SObjectHandle inHandle) { return ToInfo(inHandle.m_Handle); }
        public bool IsObjectAlive(SObjectHandle inHandle) { return IsAlive(inHandle.m_Handle); }

        public bool IsArrayObject(IntPtr inObject)
        {
            CaptureEvent creation;
            return m_Capture.Creations.TryGetValue((int)inObject, out creation) && creation.Kind == EventKind.Array;
        }

        ObjectState GetState(IntPtr inObject)
        {
            ObjectState retval;
            m_Objects.TryGetValue((int)inObject, out retval);
            return retval;
        }

        public int GetArrayObjectLength(IntPtr inObject)
        {
            ObjectState obj = GetState(inObject);
            return obj == null ? 0 : obj.Entries.Count;
        }

        public IEnumerable<IntPtr> GetChildren(IntPtr inObject)
        {
            ObjectState obj = GetState(inObject);
            return obj == null ? new IntPtr[0] : obj.Children.Where(IsAlive).Select(item => new IntPtr(item)).ToList();
        }

        public IEnumerable<IntPtr> GetParents(IntPtr inObject)
        {
            ObjectState obj = GetState(inObject);
            return obj == null ? new IntPtr[0] : obj.Parents.Where(IsAlive).Select(item => new IntPtr(item)).ToList();
        }

        public int GetObjectTypeIndex(SFullClassName inClass) { return m_Capture.FindClass(inClass.m_Namespace, inClass.m_Name); }

        public int GetObjectTypeIndex(IntPtr inObject)
        {
            CaptureEvent creation;
            return m_Capture.Creations.TryGetValue((int)inObject, out creation) ? creation.Other : -1;
        }

        public SFullClassName GetObjectTypeName(IntPtr inObject) { return GetObjectTypeName(GetObjectTypeIndex(inObject)); }

        public SFullClassName GetObjectTypeName(int inTypeIndex)
        {
            if (inTypeIndex < 1 || inTypeIndex > m_Capture.Classes.Count)
                return new SFullClassName();
            ClassDecl cls = m_Capture.Classes[inTypeIndex - 1];
            return new SFullClassName(cls.Namespace, cls.Name);
        }

        public SPropertyHandle FindProperty(SFullClassName inClass, string inName)
        {
            return new SPropertyHandle(m_Capture.FindProperty(GetObjectTypeIndex(inClass), inName));
        }

        public IEnumerable<SPropertyHandle> GetProperties(SFullClassName inClass)
        {
            int cls = GetObjectTypeIndex(inClass);
            if (cls < 0)
                return new SPropertyHandle[0];
            return m_Capture.Classes[cls - 1].Properties.Select(item => new SPropertyHandle(item)).ToList();
        }

        public SPropertyDesc GetPropertyDesc(SPropertyHandle inProperty)
        {
            PropertyDecl prop = m_Capture.GetProperty(inProperty.m_Handle);
            if (prop == null)
                return new SPropertyDesc();
            return new SPropertyDesc { m_Type = prop.Type, m_Name = prop.Name, m_Semantic = prop.Semantic };
        }

        public IEnumerable<SPropertyBitflagName> GetU32BitflagNames(int inTypeIndex, string inPropertyName)
        {
            PropertyDecl prop = m_Capture.GetProperty(m_Capture.FindProperty(inTypeIndex, inPropertyName));
            return prop == null ? new SPropertyBitflagName[0] : prop.Flags.ToArray();
        }

        public int GetArrayPropertyLength(IntPtr inObject, SPropertyHandle inArrayProperty)
        {
            ObjectState obj = GetState(inObject);
            List<Dictionary<int, object>> entries;
            return obj != null && obj.ArrayProperties.TryGetValue(inArrayProperty.m_Handle, out entries) ? entries.Count : 0;
        }

        public int GetArrayPropertyTypeIndex(SPropertyHandle inArrayProperty)
        {
            PropertyDecl prop = m_Capture.GetProperty(inArrayProperty.m_Handle);
            return prop == null ? -1 : prop.ElementClass;
        }

        #region Values

        // Each reader finds the stored value (null when never set) and converts it; an unset
        // fixed-size array reads as zeros of its size, an unset string as "".

        object Value(IntPtr inObject, SPropertyHandle inProperty)
        {
            ObjectState obj = GetState(inObject);
            object retval = null;
            if (obj != null)
                obj.Values.TryGetValue(inProperty.m_Handle, out retval);
            return retval;
        }

        object Value(IntPtr inObject, int inIndex, SPropertyHandle inProperty)
        {
            ObjectState obj = GetState(inObject);
            object retval = null;
            if (obj != null && inIndex >= 0 && inIndex < obj.Entries.Count)
                obj.Entries[inIndex].TryGetValue(inProperty.m_Handle, out retval);
            return retval;
        }

        object Value(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField)
        {
            ObjectState obj = GetState(inObject);
            List<Dictionary<int, object>> entries;
            object retval = null;
            if (obj != null && obj.ArrayProperties.TryGetValue(inArrayProperty.m_Handle, out entries) && inIndex >= 0 && inIndex < entries.Count)
                entries[inIndex].TryGetValue(inField.m_Handle, out retval);
            return retval;
        }

        int FixedLength(SPropertyHandle inProperty)
        {
            PropertyDecl prop = m_Capture.GetProperty(inProperty.m_Handle);
            if (prop == null)
                return 0;
            switch (prop.Type)
            {
                case EPropertyType.F32_3: return 3;
                case EPropertyType.F32_4: return 4;
                case EPropertyType.U32_4: return 4;
                case EPropertyType.F32_6: return 6;
                case EPropertyType.F32_7: return 7;
                case EPropertyType.F32_9: return 9;
                case EPropertyType.F32_12: return 12;
                default: return 0;
            }
        }

        static byte ToByte(object inValue) { return inValue == null ? (byte)0 : Convert.ToByte(inValue); }
        static short ToShort(object inValue) { return inValue == null ? (short)0 : Convert.ToInt16(inValue); }
        static int ToInt(object inValue) { return inValue == null ? 0 : Convert.ToInt32(inValue); }
        static long ToLong(object inValue) { return inValue == null ? 0 : Convert.ToInt64(inValue); }
        static float ToSingle(object inValue) { return inValue == null ? 0 : Convert.ToSingle(inValue); }
        static double ToDouble(object inValue) { return inValue == null ? 0 : Convert.ToDouble(inValue); }
        float[] ToSingleArray(object inValue, SPropertyHandle inProperty) { return inValue as float[] ?? new float[FixedLength(inProperty)]; }
        int[] ToIntArray(object inValue, SPropertyHandle inProperty) { return inValue as int[] ?? new int[FixedLength(inProperty)]; }
        static string ToText(object inValue) { return inValue as string ?? ""; }

        public byte GetPropertyValueByte(IntPtr inObject, SPropertyHandle inProperty) { return ToByte(Value(inObject, inProperty)); }
        public short GetPropertyValueShort(IntPtr inObject, SPropertyHandle inProperty) { return ToShort(Value(inObject, inProperty)); }
        public int GetPropertyValueInt(IntPtr inObject, SPropertyHandle inProperty) { return ToInt(Value(inObject, inProperty)); }
        public long GetPropertyValueLong(IntPtr inObject, SPropertyHandle inProperty) { return ToLong(Value(inObject, inProperty)); }
        public float GetPropertyValueSingle(IntPtr inObject, SPropertyHandle inProperty) { return ToSingle(Value(inObject, inProperty)); }
        public double GetPropertyValueDouble(IntPtr inObject, SPropertyHandle inProperty) { return ToDouble(Value(inObject, inProperty)); }
        public float[] GetPropertyValueSingleArray(IntPtr inObject, SPropertyHandle inProperty) { return ToSingleArray(Value(inObject, inProperty), inProperty); }
        public int[] GetPropertyValueIntArray(IntPtr inObject, SPropertyHandle inProperty) { return ToIntArray(Value(inObject, inProperty), inProperty); }
        public string GetPropertyValueString(IntPtr inObject, SPropertyHandle inProperty) { return ToText(Value(inObject, inProperty)); }

        public byte GetPropertyValueByte(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToByte(Value(inObject, inIndex, inProperty)); }
        public short GetPropertyValueShort(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToShort(Value(inObject, inIndex, inProperty)); }
        public int GetPropertyValueInt(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToInt(Value(inObject, inIndex, inProperty)); }
        public long GetPropertyValueLong(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToLong(Value(inObject, inIndex, inProperty)); }
        public float GetPropertyValueSingle(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToSingle(Value(inObject, inIndex, inProperty)); }
        public double GetPropertyValueDouble(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToDouble(Value(inObject, inIndex, inProperty)); }
        public float[] GetPropertyValueSingleArray(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToSingleArray(Value(inObject, inIndex, inProperty), inProperty); }
        public int[] GetPropertyValueIntArray(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToIntArray(Value(inObject, inIndex, inProperty), inProperty); }
        public string GetPropertyValueString(IntPtr inObject, int inIndex, SPropertyHandle inProperty) { return ToText(Value(inObject, inIndex, inProperty)); }

        public byte GetPropertyValueByte(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToByte(Value(inObject, inArrayProperty, inIndex, inField)); }
        public short GetPropertyValueShort(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToShort(Value(inObject, inArrayProperty, inIndex, inField)); }
        public int GetPropertyValueInt(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToInt(Value(inObject, inArrayProperty, inIndex, inField)); }
        public long GetPropertyValueLong(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToLong(Value(inObject, inArrayProperty, inIndex, inField)); }
        public float GetPropertyValueSingle(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToSingle(Value(inObject, inArrayProperty, inIndex, inField)); }
        public double GetPropertyValueDouble(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToDouble(Value(inObject, inArrayProperty, inIndex, inField)); }
        public float[] GetPropertyValueSingleArray(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToSingleArray(Value(inObject, inArrayProperty, inIndex, inField), inField); }
        public int[] GetPropertyValueIntArray(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToIntArray(Value(inObject, inArrayProperty, inIndex, inField), inField); }
        public string GetPropertyValueString(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField) { return ToText(Value(inObject, inArrayProperty, inIndex, inField)); }

        /// <summary>The newest chunk appended by an event before inBeforeEvent, or an invalid stream.</summary>
        SDataStream ChunkBefore(int inHandle, SPropertyHandle inProperty, long inBeforeEvent)
        {
            List<int> chunks;
            if (m_Capture.StreamChunks.TryGetValue(CaptureData.StreamKey(inHandle, inProperty.m_Handle), out chunks))
            {
                for (int idx = chunks.Count - 1; idx >= 0; --idx)
                    if (chunks[idx] < inBeforeEvent)
                        return new SDataStream(chunks[idx], (byte[])m_Capture.Events[chunks[idx]].Value);
            }
            return SDataStream.InvalidStream();
        }

        public SDataStream GetPropertyValueDataStream(IntPtr inObject, SPropertyHandle inProperty)
        {
            return ChunkBefore((int)inObject, inProperty, m_CurrentEvent);
        }

        public SDataStream GetPreviousDataStreamPropertyValue(SObjectHandle inObject, SPropertyHandle inProperty, SDataStream inCurrent)
        {
            return ChunkBefore(inObject.m_Handle, inProperty, inCurrent.mEventId);
        }

        #endregion

        public IEnumerable<PropertyQueryResult> QueryPropertyValues(IEnumerable<InstancePropertyObject> inProperties, long inStartEvent, long inEndEvent)
        {
            HashSet<InstancePropertyObject> wanted = new HashSet<InstancePropertyObject>(inProperties);
            List<PropertyQueryResult> retval = new List<PropertyQueryResult>();
            long end = Math.Min(inEndEvent, EventCount);
            for (long idx = Math.Max(0, inStartEvent); idx < end; ++idx)
            {
                CaptureEvent ev = m_Capture.Events[(int)idx];
                if (ev.Kind != EventKind.Set && ev.Kind != EventKind.Stream)
                    continue;
                InstancePropertyObject key = new InstancePropertyObject(new SObjectHandle(ev.Handle), new SPropertyHandle(ev.Property));
                if (wanted.Contains(key))
                {
                    object value = ev.Kind == EventKind.Stream ? (object)new SDataStream(idx, (byte[])ev.Value) : ev.Value;
                    retval.Add(new PropertyQueryResult { mEvent = (ulong)idx, mInstance = key.mInstance, mProperty = key.mProperty, mValue = value });
                }
            }
            return new DisposableList<PropertyQueryResult>(retval);
        }

        public void Dispose()
        {
            m_Disposed = true;
            m_Objects.Clear();
            m_CreationOrder.Clear();
            m_Updated.Clear();
        }

        #endregion

        class Cropper : IObjectFrameDBCropper
        {
            ObjectFrameDB m_Source;
            ObjectFrameDB m_NewDB;
            long m_SourceEvent;

            public Cropper(ObjectFrameDB inSource)
            {
                m_Source = inSource;
                m_SourceEvent = inSource.CurrentEvent;
                m_NewDB = inSource.CreateFromCurrentState();
            }

            public IObjectFrameDBNet NewDB { get { return m_NewDB; } }

            /// <summary>Copies the source's events up to and including its next frame record (or to its end).</summary>
            public void TransferNextFrame()
            {
                SBoolLongLongResult next = m_Source.FindNextFrameEvent(m_SourceEvent);
                long end = next.m_Valid ? next.m_Result : m_Source.EventCount;
                for (; m_SourceEvent < end; ++m_SourceEvent)
                    m_NewDB.Append(m_Source.Capture.Events[(int)m_SourceEvent]);
            }

            public void Dispose() { m_Source = null; }
        }
    }
}
