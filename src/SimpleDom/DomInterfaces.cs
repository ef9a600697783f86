using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model.Implementation;

namespace PVD2Model.SimpleDom
{
    /// <summary>
    /// Read-only metadata of one recorded clip of a project.
    /// </summary>
    public interface IDBClip
    {
        #region IDBClip Members
        DateTime Start { get; }
        DateTime Stop { get; }
        Int64 FrameCount { get; }
        long EventCount { get; }
        string Name { get; }
        Int64 FileSize { get; }
        IEnumerable<IPVD2ProjectAnnotation> Annotations { get; }
        #endregion
    }

    /// <summary>
    /// Something that references an object in the database and can be realized against it later.
    /// </summary>
    public interface IObjectReference
    {
        SObjectHandle Handle { get; }
        IDBObject Realize( IObjectFrameDB inDB );
        string ToDBString( bool inDisplayNamespaces, IObjectFrameDB inDB );
        bool IsAlive( IObjectFrameDB inDB );
        void Serialize( IPVD2ModelSerializer inSerializer );
    }

    /// <summary>
    /// A reference to one entry of an array object or of an array property.
    /// </summary>
    public interface IArrayEntryReference
    {
        int EntryIndex { get; }
    }

    /// <summary>
    /// A reference to a struct view, addressed by the dotted prefix of its property names.
    /// </summary>
    public interface IStructEntryReference
    {
        string PropertyPrefix { get; }
    }

    /// <summary>
    /// An object of the database as the model shows it at the current event.
    /// </summary>
    public interface IDBObject
    {
        SObjectHandle Handle { get; }
        IntPtr ObjPtr { get; }
        IObjectFrameDB DB { get; }
        SFullClassName TypeName { get; }
        string Name { get; }
        IEnumerable<IDBObject> Children { get; }
        int NumChildren { get; }
        IEnumerable<IDBObject> Parents { get; }
        object GetPropertyValue( string inPropName );
        IPropertyAccessor GetPropertyAccessor( string inPropName );
        IObjectReference ToReference();
    }

    /// <summary>
    /// Reads one property of database objects, either from the database or through a custom delegate.
    /// </summary>
    public interface IPropertyAccessor
    {
        EExtendedPropertyType PropertyType { get; }
        String Name { get; }
        object GetValue( IDBObject inObject );
        object GetValue( IDBObject inObject, int inIndex );
        object GetValue( IDBObject inObject, SPropertyHandle inProperty, int inIndex );
        IEnumerable<SPropertyBitflagName> GetBitflagNames( IDBObject inObject );
    }

    /// <summary>
    /// A source of custom properties: general ones for every type and specific ones per type.
    /// </summary>
    public interface IPVD2CustomPropertyProvider
    {
        #region IPVD2CustomPropertyProvider Members
        IEnumerable<KeyValuePair<string, IPropertyAccessor>> GeneralCustomProperties { get; }
        IEnumerable<KeyValuePair<SFullClassName, IEnumerable<KeyValuePair<string, IPropertyAccessor>>>> SpecificCustomProperties { get; }
        IEnumerable<KeyValuePair<string, IPropertyAccessor>> GetSpecificCustomProperties( SFullClassName inTypeName );
        #endregion
    }

    /// <summary>
    /// What a database engine tells the application about seeks, playback and running queries.
    /// </summary>
    public interface IDBApplicationInterface
    {
        void QueriesChanged();
        void AddQueryObject( QueryObject inObject );
        void DBSeeked();
        void HandleQueryFinished( EmptyCallback inQueryFinishedCallback );
        void StopPlayback();
    }
}
