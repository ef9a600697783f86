/*
 * Describes the model's access to one recorded database. The interface combines a movable position
 * (frame, event and their fractions) with enumeration of the objects at that position, so what
 * AllObjects returns depends on the last position set. Queries over all frames come in three
 * shapes and report back through a QueryFinishedCallback. IPVD2ModelSerializer uses ref parameters
 * so that one Serialize call per field serves both saving and loading.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;

namespace PVD2Model
{
    /// <summary>
    /// The model's view of one object-frame database: its objects at the current position, the
    /// position itself, property lookup, queries over all frames and the datasets of a frame.
    /// </summary>
    public interface IObjectFrameDB : IPVD2CustomPropertyProvider
    {
        #region IObjectFrameDB Members
        IObjectFrameDBNet DB { get; }
        bool IsObjectAlive( SObjectHandle hdl );
        IEnumerable<IObjectReference> AllObjectReferences { get; }
        IEnumerable<IObjectReference> UpdatedObjectReferences { get; }

        IEnumerable<IDBObject> AllObjects { get; }
        IEnumerable<IDBObject> UpdatedObjects { get; }
        IEnumerable<IDBObject> RootObjects { get; }

        /// <summary>
        /// Example/Program.cs sets this from 0 up to FrameCount - 1 to visit every frame in turn.
        /// </summary>
        Int64 CurrentFrame { get; set; }
        Int64 CurrentEvent { get; set; }
        Int64 EventCount { get; }
        Int64 FrameCount { get; }
        double CurrentFrameFraction { get; set; }
        double CurrentEventFraction { get; set; }

        EExtendedPropertyType GetPropertyType( SFullClassName inTypeName, string inPropName );
        IPropertyAccessor GetProperty( SFullClassName inTypeName, string inPropName );

        void NextFrame();
        void PreviousFrame();
        void PlaybackNextFrame();

        /// <summary>
        /// With this overload the caller names the result columns up front; the other two overloads
        /// take a query name instead.
        /// </summary>
        void RunDBQuery( DatabaseQueryObject inQuery, IEnumerable<string> inColumns, QueryFinishedCallback inQueryFinished );
        void RunDBQuery( VariableColumnQueryObject inQuery, string inQueryName, QueryFinishedCallback inQueryFinished );
        /// <summary>
        /// An IPropertyQueryHandler names the properties it needs before the query starts, then
        /// turns each frame's values into one row.
        /// </summary>
        void RunDBQuery( IPropertyQueryHandler inQuery, string inQueryName, QueryFinishedCallback inQueryFinished );

        IProfileDataset GetProfileDatasetForCurrentFrame();

        IMemoryDataset GetMemoryDatasetForCurrentFrame();
        IEnumerable<IDBPropertyQueryFrameResult> QueryPropertyValues( IEnumerable<InstancePropertyObject> inProperties );

        /// <summary>
        /// Returns a sequence of frame entries, so the search advances only as far as it is
        /// enumerated.
        /// </summary>
        IEnumerable<DBFrameEntry> IncrementallySearchDatabase();
        bool HasObjectType( SFullClassName inName );
        #endregion
    }

    /// <summary>
    /// Writes or reads named values; a reader assigns through the ref arguments, a writer reads them.
    /// </summary>
    public interface IPVD2ModelSerializer
    {
        void Serialize( string propName, ref DateTime inValue );
        void Serialize( string propName, ref long inValue );
        void Serialize( string propName, ref String inValue );
        void Serialize( string propName, ref float[] inValue );
        /// <summary>
        /// References are written and read with their own Serialize, by way of the type names in
        /// ObjectRefererenceSerialization.
        /// </summary>
        void Serialize( string propName, ref IObjectReference[] inValue );
        void Serialize( string propName, ref IObjectReference inValue );
        void Serialize( string propName, ref int inValue );
        void Serialize( string propName, ref ulong inValue );
    }
}
