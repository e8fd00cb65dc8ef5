namespace Service.Mapping.Lib
{
    /// <summary>
    /// The kind of address a label belongs to. The control sends its int value to the map page.
    /// </summary>
    public enum AddressType
    {
        Subject,
        Comparable,
        Rental,
        Listing
    }
}
