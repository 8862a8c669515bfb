// Stand-in for the document capture host's plug-in contract: the host hands this type in.
using System;

namespace Mivolix.Action
{
    /// <summary>
    /// An action failed; the host shows the message.
    /// </summary>
    public class ActionException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">What went wrong.</param>
        public ActionException(string message)
            : base(message)
        {
        }
    }
}
