// Stands in for the native object-frame database library (not the original; written from the
// library's callers). The database interface.
using System;
using System.Collections.Generic;

namespace ObjectFrameDBNet
{
    /// <summary>
    /// An object-frame database: a list of events replayed up to CurrentEvent. Objects are
    /// addressed by handle or by pointer (here the pointer is the handle's value).
    /// </summary>
    public interface IObjectFrameDBNet : IDisposable
    {
        bool HasValidDatabase { get; }
        long EventCount { get; }
        long FrameCount { get; }
        long CurrentEvent { get; set; }
        long CurrentFrame { get; set; }
        void SeekToEvent(long inEvent);
        /// <summary>Size in bytes of the file last read or written, 0 when none.</summary>
        long FileSize { get; }
        void SaveDBToFile(string inFilename);

        IObjectFrameDBNet Branch();
        IObjectFrameDBCropper Crop();

        ulong TimestampConversionToTensOfNanosecondsNumerator { get; }
        ulong TimestampConversionToTensOfNanosecondsDenominator { get; }
        SBoolLongLongResult FindNextFrameEvent(long inEvent);
        SBoolLongLongResult FindPreviousFrameEvent(long inEvent);
        /// <summary>One entry per ended frame; the sequence is also IDisposable.</summary>
        IEnumerable<DBFrameEntry> GetFrameInformation();
        SBoolLongLongResult GetFrameEndTimestamp(long inEvent);
        SBoolLongLongResult GetInnerFrameTime(long inEvent);
        SBoolLongLongResult GetTotalFrameTime(long inEvent);
        /// <summary>Nanoseconds from the start of frame 1 to the end of the last frame.</summary>
        SBoolLongLongResult GetTotalDBTime();
        double GetCurrentFrameFraction();
        long CurrentFrameFractionToFrame(double inFraction);
        long PageAndEventToAbsoluteEvent(long inEvent);

        /// <summary>The alive objects, in creation order.</summary>
        IEnumerable<SSimpleObjectInfo> GetAllObjects();
        /// <summary>
        /// The alive objects touched by the events the last seek passed over (and by events
        /// appended since), until ClearUpdatedObjectsList.
        /// </summary>
        IEnumerable<SSimpleObjectInfo> GetLastUpdatedObjects();
        void ClearUpdatedObjectsList();
        IntPtr HandleToPtr(SObjectHandle inHandle);
        SObjectHandle PtrToHandle(IntPtr inPtr);
        SSimpleObjectInfo HandleToSimpleObject(SObjectHandle inHandle);
        bool IsObjectAlive(SObjectHandle inHandle);
        bool IsArrayObject(IntPtr inObject);
        int GetArrayObjectLength(IntPtr inObject);
        IEnumerable<IntPtr> GetChildren(IntPtr inObject);
        IEnumerable<IntPtr> GetParents(IntPtr inObject);

        /// <summary>Classes are numbered from 1; an undeclared class gives -1.</summary>
        int GetObjectTypeIndex(SFullClassName inClass);
        int GetObjectTypeIndex(IntPtr inObject);
        SFullClassName GetObjectTypeName(IntPtr inObject);
        SFullClassName GetObjectTypeName(int inTypeIndex);
        SPropertyHandle FindProperty(SFullClassName inClass, string inName);
        IEnumerable<SPropertyHandle> GetProperties(SFullClassName inClass);
        SPropertyDesc GetPropertyDesc(SPropertyHandle inProperty);
        IEnumerable<SPropertyBitflagName> GetU32BitflagNames(int inTypeIndex, string inPropertyName);
        int GetArrayPropertyLength(IntPtr inObject, SPropertyHandle inArrayProperty);
        int GetArrayPropertyTypeIndex(SPropertyHandle inArrayProperty);

        // Whole object.
        byte GetPropertyValueByte(IntPtr inObject, SPropertyHandle inProperty);
        short GetPropertyValueShort(IntPtr inObject, SPropertyHandle inProperty);
        int GetPropertyValueInt(IntPtr inObject, SPropertyHandle inProperty);
        long GetPropertyValueLong(IntPtr inObject, SPropertyHandle inProperty);
        float GetPropertyValueSingle(IntPtr inObject, SPropertyHandle inProperty);
        double GetPropertyValueDouble(IntPtr inObject, SPropertyHandle inProperty);
        float[] GetPropertyValueSingleArray(IntPtr inObject, SPropertyHandle inProperty);
        int[] GetPropertyValueIntArray(IntPtr inObject, SPropertyHandle inProperty);
        string GetPropertyValueString(IntPtr inObject, SPropertyHandle inProperty);
        SDataStream GetPropertyValueDataStream(IntPtr inObject, SPropertyHandle inProperty);
        SDataStream GetPreviousDataStreamPropertyValue(SObjectHandle inObject, SPropertyHandle inProperty, SDataStream inCurrent);

        // Entry inIndex of an array object.
        byte GetPropertyValueByte(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        short GetPropertyValueShort(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        int GetPropertyValueInt(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        long GetPropertyValueLong(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        float GetPropertyValueSingle(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        double GetPropertyValueDouble(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        float[] GetPropertyValueSingleArray(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        int[] GetPropertyValueIntArray(IntPtr inObject, int inIndex, SPropertyHandle inProperty);
        string GetPropertyValueString(IntPtr inObject, int inIndex, SPropertyHandle inProperty);

        // Field inField of entry inIndex of the array property inArrayProperty.
        byte GetPropertyValueByte(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        short GetPropertyValueShort(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        int GetPropertyValueInt(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        long GetPropertyValueLong(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        float GetPropertyValueSingle(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        double GetPropertyValueDouble(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        float[] GetPropertyValueSingleArray(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        int[] GetPropertyValueIntArray(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);
        string GetPropertyValueString(IntPtr inObject, SPropertyHandle inArrayProperty, int inIndex, SPropertyHandle inField);

        /// <summary>
        /// Every value the given properties took in events [inStartEvent, inEndEvent), in event
        /// order; a data-stream value is the appended chunk. The sequence is also IDisposable.
        /// </summary>
        IEnumerable<PropertyQueryResult> QueryPropertyValues(IEnumerable<InstancePropertyObject> inProperties, long inStartEvent, long inEndEvent);
    }

    /// <summary>
    /// Copies frames of a source database into NewDB, which starts from the source's state at the
    /// event the source was at when Crop was called.
    /// </summary>
    public interface IObjectFrameDBCropper : IDisposable
    {
        IObjectFrameDBNet NewDB { get; }
        void TransferNextFrame();
    }
}
