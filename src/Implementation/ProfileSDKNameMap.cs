/*
 * Describes each profiling SDK object in a recording: its name, the handle of its ProfileData
 * property, a map from numeric event id to the event name read from its child event objects, and a
 * timestamp converter shared by all SDKs. CreateNameMaps finds every object of the profiling SDK
 * class and builds one map per object. It returns null when the class or the timestamp factors are
 * absent. Events turns the map into dataset event ids, and GetOrCreateName supplies names for ids
 * seen in data but not declared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

//This is a number of assumptions about the PVD2 data model.
//If that part changes, these files will have to change.
namespace PVD2Model.Implementation
{
    //This object represents all known event names within a given SDK.
    //It also keeps the pdata handle for that sdk to make querying to time series data very fast.
    public class ProfileSDKNameMap : IProfileSDK
    {
        public readonly ObjectFrameDBNet.SSimpleObjectInfo SDK;
        public readonly ObjectFrameDBNet.SPropertyHandle ProfileData;
        public string mName;
        public readonly Dictionary<ProfileEventId, ProfileEventName> IdToNameMap;
        public readonly TimestampConversionToNanoseconds mConverter;

        public string Name { get { return mName; } }
        /// <summary>
        /// Class namespace used to look up both the SDK and Event classes in the database.
        /// </summary>
        public static string ProfilingLibraryNamespace { get { return "physx.profiling"; } }

        string CollapseStringArray(string[] inData)
        {
            // Joins the parts with ".", so {"Render","Sim"} becomes "Render.Sim"; null or empty
            // input gives an empty string.
            if (inData != null && inData.Length > 0)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string item in inData)
                {
                    if (builder.Length != 0)
                        builder.Append(".");
                    builder.Append(item);
                }

                return builder.ToString();
            }
            return "";
        }

        public IEnumerable<ProfileDatasetEventId> Events { get { return IdToNameMap.Values.Select(item => new ProfileDatasetEventId(Name, CollapseStringArray(item.Subsystems), item.Event)); } }

        public ProfileSDKNameMap(ObjectFrameDBNet.SSimpleObjectInfo inSDK, ObjectFrameDBNet.IObjectFrameDBNet inDB, TimestampConversionToNanoseconds inConverter)
        {
            mConverter = inConverter;
            SDK = inSDK;
            IdToNameMap = new Dictionary<ProfileEventId, ProfileEventName>();
            ObjectFrameDBNet.SFullClassName sdkClassName = inDB.GetObjectTypeName(inSDK.m_Ptr);
            mName = inDB.GetPropertyValueString(inSDK.m_Ptr, inDB.FindProperty(sdkClassName, "Name"));
            ProfileData = inDB.FindProperty(sdkClassName, "ProfileData");
            ObjectFrameDBNet.SPropertyHandle namesHandle = inDB.FindProperty(new ObjectFrameDBNet.SFullClassName(ProfilingLibraryNamespace, "Event"), "Name");
            ObjectFrameDBNet.SPropertyHandle valueHandle = inDB.FindProperty(new ObjectFrameDBNet.SFullClassName(ProfilingLibraryNamespace, "Event"), "Value");
            ObjectFrameDBNet.SPropertyHandle compileTimeEnabledHandle = inDB.FindProperty(new ObjectFrameDBNet.SFullClassName(ProfilingLibraryNamespace, "Event"), "CompileTimeEnabledProp");
            ObjectFrameDBNet.SPropertyHandle eventEnabledHandle = inDB.FindProperty(new ObjectFrameDBNet.SFullClassName(ProfilingLibraryNamespace, "Event"), "EventEnabledProp");

            foreach (System.IntPtr child in inDB.GetChildren(inSDK.m_Ptr))
            {
                // The Value property is truncated to ushort to form the event id. A repeated id
                // among the children makes Dictionary.Add throw.
                ushort eventValue = (ushort)inDB.GetPropertyValueInt(child, valueHandle);
                string eventName = inDB.GetPropertyValueString(child, namesHandle);
                IdToNameMap.Add(new ProfileEventId(eventValue), new ProfileEventName(eventName));
            }
        }

        internal ProfileEventName GetOrCreateName(ProfileEventId theId)
        {
            ProfileEventName theName;
            if (IdToNameMap.TryGetValue(theId, out theName) == false)
            {
                // An unknown id gets a placeholder name made from an empty string and the id's
                // decimal text, so id 42 gives "42". The name is stored so later lookups for that
                // id return the same object.
                theName = new ProfileEventName("", theId.EventId.ToString());
                IdToNameMap.Add(theId, theName);
            }
            return theName;
        }

        public static IEnumerable<ProfileSDKNameMap> CreateNameMaps(ObjectFrameDBNet.IObjectFrameDBNet inDB)
        {
            string profileNamespace = ProfilingLibraryNamespace;
            // A type index of 0 is treated as no SDK class in the database, so there is nothing to
            // map.
            int sdkTypeIndex = (int)inDB.GetObjectTypeIndex(new ObjectFrameDBNet.SFullClassName(profileNamespace, "SDK"));
            if (sdkTypeIndex == 0)
                return null;

            var theTimestampFaktor = PVD2Model.Util.IDBObjectExtensions.GetTimestampConversionFactors(inDB);
            if (theTimestampFaktor.Key == false)
                return null;
            TimestampConversionToNanoseconds converter = theTimestampFaktor.Value;

            // ToList builds every map once here, so enumerating the result again does not re-read
            // the database.
            return inDB.GetAllObjects().Where(item => (int)item.m_TypeIndex == sdkTypeIndex).Select(item => new ProfileSDKNameMap(item, inDB, converter)).ToList();
        }
    }
}
