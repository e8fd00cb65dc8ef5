using System;

namespace Service.Mapping.Lib.Util
{
    /// <summary>
    /// Arguments of the OnReady event: the map is ready, or it failed to load.
    /// </summary>
    public class OnReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Why the map failed to load; null when the map is ready.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Constructor. The map is ready.
        /// </summary>
        public OnReadyEventArgs() { }

        /// <summary>
        /// Constructor. The map failed to load.
        /// </summary>
        /// <param name="errorMessage"></param>
        public OnReadyEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
