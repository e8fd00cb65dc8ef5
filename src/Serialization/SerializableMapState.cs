using System.Collections.Generic;

namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// The map snapshot that the map page saves, as far as the control reads it.
    /// </summary>
    public class SerializableMapState
    {
        public List<SerializableLabelManagerState> Labels { get; set; }
    }
}
