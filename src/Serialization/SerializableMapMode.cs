namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// The map's display modes. The control exchanges their int values with the map page.
    /// </summary>
    public enum SerializableMapMode
    {
        Road,
        Aerial,
        AerialWithLabels,
        BirdsEye
    }
}
