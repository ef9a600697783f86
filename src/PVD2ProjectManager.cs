/*
 * Declares the project manager contract: the open projects with one active, three ways to open a
 * project (from a file name, an AsyncLoader, or an IObjectFrameDBNet database), closing a project,
 * and registering custom properties.
 */
using System;
using System.Collections.Generic;
using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model
{
	/// <summary>
	/// Owns the opened projects and the active one, and the custom properties shared by them.
	/// </summary>
	public interface IPVD2ProjectManager : IPVD2CustomPropertyProvider, IDisposable
	{
		IEnumerable<IPVD2Project> Projects { get; }
		IPVD2Project ActiveProject { get; set; }
		IAppLog Log { get; }
		IPVD2ProjectManagerEvents ProjectManagerEvents { get; }
		FileLoaderFactory FileLoaderFactory { get; }
		string TempDir { get; set; }
		int DBPagesInMemory { get; }
		void OpenProject( string inFilename, string inTitle, string inMenuTitle );
		/// <summary>
		/// Its parameters match the creation-date, temp-directory and project-directory fields of
		/// PVD2ProjectArgs; unlike the other two overloads it takes no titles.
		/// </summary>
		void OpenProject( AsyncLoader inLoader, DateTime inCreationDate, string inTempDir, string inProjectDir );
		void OpenProject( IObjectFrameDBNet inDB, string inTitle, string inMenuTitle );
		void CloseProject( IPVD2Project inProject );

		void AddCustomProperty( string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate );
		void UnsafeAddCustomProperty( string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate );
		/// <summary>
		/// These two overloads take an SFullClassName in addition to the arguments of the two
		/// above.
		/// </summary>
		void AddCustomProperty( SFullClassName inTypeName, string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate );
		void UnsafeAddCustomProperty( SFullClassName inTypeName, string inName, EExtendedPropertyType inType, SingleArgDelegateWithReturn<object, IDBObject> inDelegate );
	}
}
