using System;

namespace Service.Mapping.Lib.Util
{
    /// <summary>
    /// Arguments of the ZoomChanged event.
    /// </summary>
    public class ZoomChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The map's new target zoom level.
        /// </summary>
        public double Zoom { get; private set; }

        public ZoomChangedEventArgs(double zoom)
        {
            Zoom = zoom;
        }
    }
}
