// Stand-in for the document capture host's plug-in contract: the host hands this type in.
namespace Mivolix.Action
{
    /// <summary>
    /// A captured file handed to an action.
    /// </summary>
    public interface IFileInfo
    {
        /// <summary>
        /// Path of the file.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// A property the host keeps for the file.
        /// </summary>
        /// <param name="name">Property name.</param>
        /// <returns>The value, or null when there is none.</returns>
        object GetProperty(string name);
    }
}
