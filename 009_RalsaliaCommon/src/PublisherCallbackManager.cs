using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// Holds the success and the failure callbacks which will be called by the 
    /// Observed object, in their respective scenario.
    /// </summary>
    public class PublisherCallbackManager
    {
        /// <summary>
        /// Neither callback is checked for null here, and both may be replaced later through the
        /// setters.
        /// </summary>
        public PublisherCallbackManager(Action onSuccess, Action onFailure)
        {
            CallbackOnSuccess = onSuccess;
            CallbackOnFailure = onFailure;
        }

        public Action CallbackOnSuccess { get; set; }
        public Action CallbackOnFailure { get; set; }
    }
}
