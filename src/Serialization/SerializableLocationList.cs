using System.Collections.Generic;

namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// The list of locations whose altitudes the map page asks for.
    /// </summary>
    public class SerializableLocationList
    {
        public List<SerializableLocation> Locations { get; set; }
    }
}
