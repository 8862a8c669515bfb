// Stand-in for the document capture host's plug-in contract: the host hands this type in.
using System;

namespace Mivolix.Action
{
    /// <summary>
    /// Creates the actions of one plug-in for the host.
    /// </summary>
    public interface IActionFactory
    {
        /// <summary>
        /// Whether the action type is made by this factory.
        /// </summary>
        /// <param name="typeId">Action type id.</param>
        /// <returns>true if the type is supported</returns>
        bool IsSupportedType(Guid typeId);

        /// <summary>
        /// Creates an action of the type from its saved settings.
        /// </summary>
        /// <param name="typeId">Action type id.</param>
        /// <param name="fileName">Settings file.</param>
        /// <returns>The action, or null for a type not supported.</returns>
        IAction Create(Guid typeId, string fileName);

        /// <summary>
        /// The action types made by this factory.
        /// </summary>
        /// <returns>Action type ids.</returns>
        Guid[] GetSupportedTypeId();
    }
}
