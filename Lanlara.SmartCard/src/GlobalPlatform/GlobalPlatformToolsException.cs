using System;

namespace Lanlara.SmartCard.GlobalPlatform
{
    /// <summary>
    /// Exception if error
    /// </summary>
    [Serializable]
    public class GlobalPlatformToolsException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalPlatformToolsException"/> class.
        /// </summary>
        public GlobalPlatformToolsException()
        {
            // Empty
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalPlatformToolsException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public GlobalPlatformToolsException(string message) : base(message)
        {
			// Empty
        }
    }
}
