namespace Service.Mapping.Lib.Elevation
{
    /// <summary>
    /// Structure holding a latitude-longitude pair.
    /// </summary>
    public struct LatLong
    {
        /// <summary>
        /// The latitude in decimal degrees. Positive is north.
        /// </summary>
        public double Latitude;

        /// <summary>
        /// The longitude in decimal degrees. Positive is east.
        /// </summary>
        public double Longitude;

        /// <summary>
        /// Constructor. Sets latitude and longitude.
        /// </summary>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        public LatLong(double latitude, double longitude)
        {
            // A struct constructor must assign every field before returning, so both assignments
            // are needed; values are stored as given without range checks.
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
