// Stands in for the native object-frame database library (not the original; written from the
// library's callers). Decoders for the bytes of profiling data-stream chunks.
//
// Byte layouts (the stand-in's own). All numbers little-endian; a chunk is a plain sequence of
// records, back to back, with no header; the records end where the chunk ends. A string is a u32
// byte count followed by that many UTF-8 bytes.
//
// Profile event chunk (PxProfileBulkEventHandlerImpl), each record:
//   offset size
//    0     1   event type u8: 0 Start, 1 Stop, 2 Value, 3 CudaBatch
//    1     2   event id u16
//    3     4   thread id u32
//    7     1   thread priority u8: 0 High, 1 AboveNormal, 2 Normal, 3 BelowNormal, 4 Low
//    8     1   cpu id u8
//    9     8   context id u64
//   17     8   timestamp u64 (capture timestamp units)
//   25     8   value i64 (present in every record; what a Value event reports)
//   33         end of a Start, Stop or Value record (33 bytes); a CudaBatch record goes on:
//   33     4   CUDA batch run time in milliseconds, f32
//   37     4   kernel event count n u32
//   41   30*n  kernel events, each 30 bytes:
//                0 u32 startTime, 4 u32 endTime, 8 u16 eventId, 10 i32 warp, 14 i32 block,
//               18 i32 hwWarpId, 22 i32 mpId, 26 i32 userDataCfg
//
// Memory event chunk (PxProfileBulkMemoryEventHandlerImpl), each record:
//    0     1   type u8: 0 alloc, 1 dealloc
//    1     8   address u64
//    9     4   size u32
//   13         datatype string, then file string, then line u32
//   (a dealloc carries the same fields; writers may leave size 0 and the strings empty)
//
// Each chunk's records are handed to the handler in one handleEvents(events, count) call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObjectFrameDBNet
{
    public enum PxProfileEventType : byte
    {
        PxProfileEvent_Start, PxProfileEvent_Stop, PxProfileEvent_Value, PxProfileEvent_CudaBatch
    }

    public struct PxProfileEventId
    {
        public ushort mEventId;
    }

    public struct PxCudaKernelEvent
    {
        public uint startTime;
        public uint endTime;
        public ushort eventId;
        public int warp;
        public int block;
        public int hwWarpId;
        public int mpId;
        public int userDataCfg;
    }

    public struct PxProfileBulkEvent
    {
        public PxProfileEventType mEventType;
        public PxProfileEventId mId;
        public uint mThreadId;
        public ThreadPriority mThreadPriority;
        public byte mCpuId;
        public ulong mContextId;
        public ulong mTimestamp;
        public long mValue;
        /// <summary>CUDA batches only: the batch's run time in milliseconds and its kernel events.</summary>
        public float mCUDAProfilingTimespan;
        public PxCudaKernelEvent[] mCUDAProfileBuffer;
    }

    public interface PxProfileBulkEventHandler
    {
        void handleEvents(PxProfileBulkEvent[] inEvents, uint inBufferSize);
    }

    public class PxProfileBulkEventHandlerImpl
    {
        public void parseEventBuffer(IObjectFrameDBNet inDB, SDataStream inStream, PxProfileBulkEventHandler inHandler)
        {
            List<PxProfileBulkEvent> events = new List<PxProfileBulkEvent>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(inStream.mData)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    PxProfileBulkEvent evt = new PxProfileBulkEvent();
                    evt.mEventType = (PxProfileEventType)reader.ReadByte();
                    evt.mId.mEventId = reader.ReadUInt16();
                    evt.mThreadId = reader.ReadUInt32();
                    evt.mThreadPriority = (ThreadPriority)reader.ReadByte();
                    evt.mCpuId = reader.ReadByte();
                    evt.mContextId = reader.ReadUInt64();
                    evt.mTimestamp = reader.ReadUInt64();
                    evt.mValue = reader.ReadInt64();
                    if (evt.mEventType == PxProfileEventType.PxProfileEvent_CudaBatch)
                    {
                        evt.mCUDAProfilingTimespan = reader.ReadSingle();
                        evt.mCUDAProfileBuffer = new PxCudaKernelEvent[reader.ReadUInt32()];
                        for (int idx = 0; idx < evt.mCUDAProfileBuffer.Length; ++idx)
                        {
                            PxCudaKernelEvent kernel = new PxCudaKernelEvent();
                            kernel.startTime = reader.ReadUInt32();
                            kernel.endTime = reader.ReadUInt32();
                            kernel.eventId = reader.ReadUInt16();
                            kernel.warp = reader.ReadInt32();
                            kernel.block = reader.ReadInt32();
                            kernel.hwWarpId = reader.ReadInt32();
                            kernel.mpId = reader.ReadInt32();
                            kernel.userDataCfg = reader.ReadInt32();
                            evt.mCUDAProfileBuffer[idx] = kernel;
                        }
                    }
                    events.Add(evt);
                }
            }
            inHandler.handleEvents(events.ToArray(), (uint)events.Count);
        }
    }

    public enum PxProfileMemoryEventType : byte
    {
        ePROFILE_MEMORY_EVENT_ALLOC, ePROFILE_MEMORY_EVENT_DEALLOC
    }

    public struct PxProfileBulkMemoryEvent
    {
        public PxProfileMemoryEventType mType;
        public ulong mAddress;
        public uint mSize;
        public string mDatatype;
        public string mFile;
        public uint mLine;
    }

    public interface PxProfileBulkMemoryEventHandler
    {
        void handleEvents(PxProfileBulkMemoryEvent[] inEvents, uint inBufferSize);
    }

    public class PxProfileBulkMemoryEventHandlerImpl
    {
        public void parseEventBuffer(IObjectFrameDBNet inDB, SDataStream inStream, PxProfileBulkMemoryEventHandler inHandler)
        {
            List<PxProfileBulkMemoryEvent> events = new List<PxProfileBulkMemoryEvent>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(inStream.mData)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    PxProfileBulkMemoryEvent evt = new PxProfileBulkMemoryEvent();
                    evt.mType = (PxProfileMemoryEventType)reader.ReadByte();
                    evt.mAddress = reader.ReadUInt64();
                    evt.mSize = reader.ReadUInt32();
                    evt.mDatatype = ReadString(reader);
                    evt.mFile = ReadString(reader);
                    evt.mLine = reader.ReadUInt32();
                    events.Add(evt);
                }
            }
            inHandler.handleEvents(events.ToArray(), (uint)events.Count);
        }

        static string ReadString(BinaryReader inReader)
        {
            int length = (int)inReader.ReadUInt32();
            return Encoding.UTF8.GetString(inReader.ReadBytes(length));
        }
    }
}
