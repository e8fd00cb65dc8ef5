using System;

namespace Service.Mapping.Lib.Util
{
    /// <summary>
    /// Arguments of the OnLoadingError event.
    /// </summary>
    public class OnLoadingErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The error that the map page reported while loading.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public OnLoadingErrorEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
