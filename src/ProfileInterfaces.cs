using System;
using System.Collections.Generic;

namespace PVD2Model
{
    /// <summary>
    /// Whether a profile event entry starts or stops an occurrence.
    /// </summary>
    public enum EventType
    {
        Start,
        Stop,
    }

    /// <summary>
    /// The profile data of one frame, grouped into threads and GPU batches.
    /// </summary>
    public interface IProfileDataset
    {
        IEnumerable<IProfileDatasetThread> Threads { get; }
        ProfileNanosecondBounds Bounds { get; }
    }

    /// <summary>
    /// The profile events recorded on one thread.
    /// </summary>
    public interface IProfileDatasetThread
    {
        uint Name { get; }
        IEnumerable<IProfileDatasetThreadedEvent> Events { get; }
        IEnumerable<IProfileDatasetThreadedEvent> GetExposedEvents( IEnumerable<ProfileDatasetEventId> inHiddenEventIds );
        IEnumerable<ProfileNanosecondBounds> GetOccupiedBounds( IEnumerable<ProfileDatasetEventId> inHiddenIds, ProfileNanosecondBounds dsBounds );
    }

    /// <summary>
    /// One profile event of one thread with its occurrences.
    /// </summary>
    public interface IProfileDatasetThreadedEvent
    {
        string SDK { get; }
        string Subsystem { get; }
        string Name { get; }
        IEnumerable<EventOccurance> Occurances { get; }
        ProfileNanosecondBounds Bounds { get; }
        UInt64 GetOccurancesTotal( ProfileNanosecondBounds inMaxBounds );
        Int64 GetOccurancesValuesTotal( ProfileNanosecondBounds inMaxBounds );
        bool IsHidden( IEnumerable<ProfileDatasetEventId> inHiddenIds );
    }

    /// <summary>
    /// One profiling SDK and the event names it declares.
    /// </summary>
    public interface IProfileSDK
    {
    }

    /// <summary>
    /// A batch of GPU kernel events.
    /// </summary>
    public interface ICudaBatch
    {
        ProfileNanosecondBounds Bounds { get; }
        IEnumerable<ICudaEvent> Events { get; }
        void RecalculateBounds( IEnumerable<ProfileDatasetEventId> inHiddenEvents );
    }

    /// <summary>
    /// All occurrences of one kernel event within a batch.
    /// </summary>
    public interface ICudaEvent
    {
        ProfileDatasetEventId Id { get; }
        ProfileNanosecondBounds Bounds { get; }
        IEnumerable<CudaKernelOccurance> Occurances { get; }
        ulong GetOccurancesTotal( ProfileNanosecondBounds inBounds );
    }
}
