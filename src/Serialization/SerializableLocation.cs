namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// A place on the map and its altitude, as the map page and the control exchange it.
    /// </summary>
    public class SerializableLocation
    {
        /// <summary>
        /// The latitude in decimal degrees. Positive is north.
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// The longitude in decimal degrees. Positive is east.
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// The altitude in metres.
        /// </summary>
        public double Altitude { get; set; }
    }
}
