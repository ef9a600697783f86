/*
 * Holds one recorded clip's metadata in public fields and exposes them read-only through the
 * IDBClip properties. Serialize exchanges a subset of those fields with an IPVD2ModelSerializer by
 * reference. Annotations are not stored on the clip; a delegate supplied at construction produces
 * them from the clip on each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PVD2Model.SimpleDom;

namespace PVD2Model.Implementation
{
    class DBClip : SimpleDom.IDBClip
    {
        public DateTime mStart;
        public DateTime mStop;
        public Int64 mFrameCount;
        public Int64 mEventCount;
        public Int64 mFileSize;

        public String mName;
        public Int64 mCurrentFrame;
        public String mResourceId;
        /// <summary>
        /// Called with this clip every time Annotations is read. It is readonly, so the
        /// constructor's delegate is kept, while the other fields stay writable.
        /// </summary>
        public readonly SingleArgDelegateWithReturn<IEnumerable<PVD2ProjectAnnotation>, DBClip> mAnnotationsAccess;

        public DBClip(DateTime start, DateTime stop, Int64 fc, Int64 ec, String name, Int64 ce, String resId, Int64 inFileSize, SingleArgDelegateWithReturn<IEnumerable<PVD2ProjectAnnotation>, DBClip> inFilter)
        {
            mStart = start;
            mStop = stop;
            mFrameCount = fc;
            mEventCount = ec;
            mName = name;
            mCurrentFrame = ce;
            mResourceId = resId;
            mFileSize = inFileSize;
            mAnnotationsAccess = inFilter;
        }
        /// <summary>
        /// Start and stop come from two separate DateTime.Now reads. Counts and size are zero and
        /// the name and resource id are empty; Serialize can overwrite all of these through its ref
        /// arguments.
        /// </summary>
        public DBClip(SingleArgDelegateWithReturn<IEnumerable<PVD2ProjectAnnotation>, DBClip> inFilter)
            : this(DateTime.Now, DateTime.Now, 0, 0, "", 0, "", 0, inFilter)
        {
        }

        #region IDBClip Members

        public DateTime Start
        {
            get { return mStart; }
        }

        public DateTime Stop
        {
            get { return mStop; }
        }

        public Int64 FrameCount
        {
            get { return mFrameCount; }
        }

        public long EventCount
        {
            get { return mEventCount; }
        }

        public string Name
        {
            get { return mName; }
        }

        public Int64 FileSize
        {
            get { return mFileSize; }
        }

        public IEnumerable<IPVD2ProjectAnnotation> Annotations
        {
            // Nothing is cached: the delegate runs again on each read, and OfType drops any
            // returned item that does not implement IPVD2ProjectAnnotation.
            get { return mAnnotationsAccess(this).OfType<IPVD2ProjectAnnotation>(); }
        }
        #endregion
        #region ISerializable Members

        public void Serialize(IPVD2ModelSerializer inSerializer)
        {
            // Passing fields by ref lets the serializer either read or assign each one.
            // mCurrentFrame and the annotation delegate are never passed to the serializer.
            inSerializer.Serialize("Start", ref this.mStart);
            inSerializer.Serialize("Stop", ref this.mStop);
            inSerializer.Serialize("FrameCount", ref this.mFrameCount);
            inSerializer.Serialize("EventCount", ref this.mEventCount);
            inSerializer.Serialize("Name", ref this.mName);
            inSerializer.Serialize("FileSize", ref this.mFileSize);
            inSerializer.Serialize("ResourceId", ref this.mResourceId);
        }

        #endregion
    }
}
