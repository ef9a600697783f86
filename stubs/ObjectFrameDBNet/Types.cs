// Stands in for the native object-frame database library (not the original; written from the
// library's callers). The value types the database hands out.
using System;

namespace ObjectFrameDBNet
{
    /// <summary>An object's handle as the capture writer chose it; 0 means none.</summary>
    public struct SObjectHandle
    {
        public int m_Handle;
        public SObjectHandle(int inHandle) { m_Handle = inHandle; }
    }

    /// <summary>A property's handle; properties are numbered from 1, 0 means not found.</summary>
    public struct SPropertyHandle
    {
        public int m_Handle;
        public SPropertyHandle(int inHandle) { m_Handle = inHandle; }
        public bool IsValid() { return m_Handle != 0; }
    }

    public struct SFullClassName : IEquatable<SFullClassName>
    {
        public string m_Namespace;
        public string m_Name;
        public SFullClassName(string inNamespace, string inName) { m_Namespace = inNamespace; m_Name = inName; }
        public bool Equals(SFullClassName other) { return m_Namespace == other.m_Namespace && m_Name == other.m_Name; }
        public override bool Equals(object obj) { return obj is SFullClassName && Equals((SFullClassName)obj); }
        public override int GetHashCode() { return (m_Namespace ?? "").GetHashCode() * 31 + (m_Name ?? "").GetHashCode(); }
    }

    public struct SSimpleObjectInfo
    {
        public SObjectHandle m_Handle;
        public IntPtr m_Ptr;
        public int m_TypeIndex;
        public bool m_Alive;
        public bool m_IsArray;
        public bool m_IsTopLevelInstance;

        public SObjectHandle Handle { get { return m_Handle; } }
        public IntPtr Ptr { get { return m_Ptr; } }
        public int TypeIndex { get { return m_TypeIndex; } }
        public bool IsArray { get { return m_IsArray; } }
        /// <summary>Alive and no alive object has it as a child.</summary>
        public bool IsTopLevelInstance { get { return m_IsTopLevelInstance; } }
    }

    public enum EPropertyType
    {
        U8, I16, I32, I64, F32, F64, F32_3, F32_4, F32_6, F32_7, F32_9, F32_12, U32_4, F32Array, I32Array, String, DataStream, ArrayProperty
    }

    public struct SPropertyDesc
    {
        public EPropertyType m_Type;
        public string m_Name;
        public string m_Semantic;
    }

    public struct SPropertyBitflagName
    {
        public string m_Name;
        public int m_Value;
        public SPropertyBitflagName(string inName, int inValue) { m_Name = inName; m_Value = inValue; }
    }

    public struct SBoolLongLongResult
    {
        public bool m_Valid;
        public long m_Result;
        public SBoolLongLongResult(bool inValid, long inResult) { m_Valid = inValid; m_Result = inResult; }
    }

    /// <summary>
    /// One chunk of a data-stream property. mEventId is the index (from 0) of the event that appended it.
    /// </summary>
    public struct SDataStream
    {
        public long mEventId;
        public int mCurrentChunkByteSize;
        internal byte[] mData;

        internal SDataStream(long inEventId, byte[] inData)
        {
            mEventId = inEventId;
            mData = inData;
            mCurrentChunkByteSize = inData.Length;
        }
        public bool IsValid() { return mData != null; }
        public static SDataStream InvalidStream() { return new SDataStream(); }
    }

    /// <summary>
    /// One ended frame: mEvent is the event the frame is shown at (just after its frame record);
    /// times are in the capture's timestamp units.
    /// </summary>
    public struct DBFrameEntry
    {
        public ulong mEvent;
        public ulong mFrameEndTimestamp;
        public ulong mInnerTimestamp;
        public ulong mOuterTimestamp;
        public DBFrameEntry(ulong inEvent, ulong inFrameEndTimestamp, ulong inInnerFrameTime, ulong inTotalFrameTime)
        {
            mEvent = inEvent;
            mFrameEndTimestamp = inFrameEndTimestamp;
            mInnerTimestamp = inInnerFrameTime;
            mOuterTimestamp = inTotalFrameTime;
        }
    }

    /// <summary>A property value set by the event with index (from 0) mEvent.</summary>
    public struct PropertyQueryResult
    {
        public ulong mEvent;
        public SObjectHandle mInstance;
        public SPropertyHandle mProperty;
        public object mValue;
    }

    public struct InstancePropertyObject : IEquatable<InstancePropertyObject>
    {
        public SObjectHandle mInstance;
        public SPropertyHandle mProperty;
        public InstancePropertyObject(SObjectHandle inInstance, SPropertyHandle inProperty) { mInstance = inInstance; mProperty = inProperty; }
        public bool Equals(InstancePropertyObject other) { return mInstance.m_Handle == other.mInstance.m_Handle && mProperty.m_Handle == other.mProperty.m_Handle; }
        public override bool Equals(object obj) { return obj is InstancePropertyObject && Equals((InstancePropertyObject)obj); }
        public override int GetHashCode() { return mInstance.m_Handle * 397 ^ mProperty.m_Handle; }
    }

    /// <summary>Priority of a profiled thread, one byte in the profile buffers.</summary>
    public enum ThreadPriority : byte
    {
        High, AboveNormal, Normal, BelowNormal, Low
    }

    public enum LoadState
    {
        Running, Paused, Playing
    }
}
