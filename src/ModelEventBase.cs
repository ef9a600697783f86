/*
 * Binds one event name to an event map, and Register and UnRegister forward handlers to the map
 * under that stored name.
 */
namespace PVD2Model
{
    public class ModelEventBase
    {
        public readonly string Name;
        public readonly IEventMap EventMap;

        public ModelEventBase(string inName, IEventMap inMap)
        {
            Name = inName;
            EventMap = inMap;
        }

        public void Register(IPVD2EventHandler hdl)
        {
            EventMap.RegisterEventHandler(Name, hdl);
        }

        public void UnRegister(IPVD2EventHandler hdl)
        {
            EventMap.UnRegisterEventHandler(Name, hdl);
        }
    }
}
