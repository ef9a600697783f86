using System.Collections.Generic;

namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// A query run on every frame over all objects of the frame; gives one value per column.
    /// </summary>
    public delegate double[] DatabaseQueryObject( IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB );

    /// <summary>
    /// A query run on every frame over all objects of the frame; gives its own columns each frame.
    /// </summary>
    public delegate FrameQueryResult VariableColumnQueryObject( IEnumerable<IDBObject> inAllObjects, IObjectFrameDB inDB );
}
