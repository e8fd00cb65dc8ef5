namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// One label of a map snapshot: the address it belongs to and where it stands.
    /// </summary>
    public class SerializableLabelManagerState
    {
        public AddressType AddressType { get; set; }

        public int AddressIndex { get; set; }

        public string FormId { get; set; }

        /// <summary>
        /// The longitude in decimal degrees. Positive is east.
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// The latitude in decimal degrees. Positive is north.
        /// </summary>
        public double Latitude { get; set; }
    }
}
