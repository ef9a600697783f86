using System.Collections.Generic;
using ObjectFrameDBNet;

namespace PVD2Model
{
    /// <summary>
    /// A query over chosen properties of all frames: names the properties before the query starts
    /// and turns the values of each frame into one row.
    /// </summary>
    public interface IPropertyQueryHandler
    {
        IEnumerable<InstancePropertyObject> BeforeQueryStarts( IObjectFrameDB inDB );
        FrameQueryResult HandleFrame( IDBPropertyQueryFrameResult inFrame );
    }

    /// <summary>
    /// The queried property values known at one frame.
    /// </summary>
    public interface IDBPropertyQueryFrameResult
    {
        DBFrameEntry FrameData { get; }
        IEnumerable<object> GetFrameValues( SObjectHandle inInstance, SPropertyHandle inProperty );
    }

    /// <summary>
    /// State of a query over all frames. NotStarted is the state before the query first runs.
    /// </summary>
    public enum EQueryObjectState
    {
        NotStarted,
        Running,
        Paused,
        Finished,
        Canceled,
        Stopped,
    }

    /// <summary>
    /// A running query as the application sees it; setting the state pauses or cancels it.
    /// </summary>
    public interface IQueryObject
    {
        EQueryObjectState QueryState { get; set; }
        bool IsFinal { get; }
    }
}
