using System;

namespace Service.Mapping.Lib
{
    /// <summary>
    /// Exception for map control exceptions: a map call before the map is ready, or an error
    /// that the map page reports.
    /// </summary>
    public class MapControlException : ApplicationException
    {
        public MapControlException(string message)
            : base(message) { }
    }
}
