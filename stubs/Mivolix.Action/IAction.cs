// Stand-in for the document capture host's plug-in contract: the host hands this type in.
using System;
using System.ComponentModel;

namespace Mivolix.Action
{
    /// <summary>
    /// An action the host runs on the files it has captured.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Id of the action.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Name of the action.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Action type id.
        /// </summary>
        Guid TypeId { get; }

        /// <summary>
        /// Progress of DoAction, in percent.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Adds a file to the action.
        /// </summary>
        /// <param name="fileInfo">File to add.</param>
        void AddFile(IFileInfo fileInfo);

        /// <summary>
        /// Requests to cancel the processing.
        /// </summary>
        /// <returns>true if the request was accepted</returns>
        bool Cancel();

        /// <summary>
        /// Runs the action on the added files.
        /// </summary>
        void DoAction();

        /// <summary>
        /// Saves the settings of the action to a file.
        /// </summary>
        /// <param name="fileName">Settings file.</param>
        void Save(string fileName);

        /// <summary>
        /// Sets a parameter of the action.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Parameter value.</param>
        void SetParameter(string name, object value);
    }
}
