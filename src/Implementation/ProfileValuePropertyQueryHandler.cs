using System.Collections.Generic;
using System.Linq;

//This is a number of assumptions about the PVD2 data model.
//If that part changes, these files will have to change.
namespace PVD2Model.Implementation
{
    //For each frame, a list of frame boundaries (frame id) to time series data are kept.
    //When a new query arrives, the frame boundary is ascertained and datasets are built
    //out of the profile data from those frames.  Unlike the time profile property query,
    //this handler uses the value portion of the profile event and ignores the time
    //portion completely.
    public class ProfileValuePropertyQueryHandler : ProfilePropertyQueryHandler
    {
        public ProfileValuePropertyQueryHandler(ProfileDatasetEventId[] inIds, IAppLog inLog)
            : base(inIds, inLog)
        {
        }

        public override void DoHandleFrameData(double[] retval, ProfileDataset theDs)
        {
            ProfileNanosecondBounds theBounds = theDs.Bounds;
            foreach (IProfileDatasetThread item in theDs.Threads)
            {
                for (int idx = 0; idx < mEventIds.Length; ++idx)
                {
                    ProfileDatasetEventId theId = mEventIds[idx];
                    IEnumerable<IProfileDatasetThreadedEvent> theEvents = GetEventsFromThread(item, theId);
                    // Values are summed signed, so negative event values lower the total.
                    long curVal = 0;
                    foreach (IProfileDatasetThreadedEvent evt in theEvents)
                    {
                        curVal += (long)evt.GetOccurancesValuesTotal(theBounds);
                    }
                    retval[idx] += curVal;
                }
            }
        }
    }
}
