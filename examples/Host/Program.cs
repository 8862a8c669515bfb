// Example that does the document capture host's part: saves the action's settings, loads them
// through the plug-in's factory, and runs the connection test or the upload.
using System;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;

namespace Host
{
    /// <summary>
    /// A captured file with no properties, as a host with no renamed files hands it in.
    /// </summary>
    public class HostFile : IFileInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">Path of the file.</param>
        public HostFile(string fileName)
        {
            this.FileName = fileName;
        }

        /// <summary>
        /// Path of the file.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// No property is kept.
        /// </summary>
        /// <param name="name">Property name.</param>
        /// <returns>null</returns>
        public object GetProperty(string name)
        {
            return null;
        }
    }

    /// <summary>
    /// save SETTINGS USER PASSWORD MagicBriefcase|WebArchive FOLDER true|false,
    /// test SETTINGS, or upload SETTINGS FILE [FILE ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs one command.
        /// </summary>
        /// <param name="args">Command line.</param>
        /// <returns>0 on success, 1 on failure</returns>
        public static int Main(string[] args)
        {
            if (args[0] == "save")
            {
                SugarSyncActionImpl action = new SugarSyncActionImpl();
                action.UserName = args[2];
                action.Password = args[3];
                action.FolderType = Enum.Parse<SugarSyncFolderType>(args[4]);
                action.Folder = args[5];
                action.OverwriteFile = bool.Parse(args[6]);
                action.Save(args[1]);
                return 0;
            }

            ActionFactory factory = new ActionFactory();
            SugarSyncActionImpl loaded = (SugarSyncActionImpl)factory.Create(factory.GetSupportedTypeId()[0], args[1]);
            if (args[0] == "test")
            {
                bool connected = loaded.TestConnection();
                Console.WriteLine(connected ? "Connection succeeded." : "Connection failed.");
                return connected ? 0 : 1;
            }

            for (int i = 2; i < args.Length; i++)
            {
                loaded.AddFile(new HostFile(args[i]));
            }
            loaded.ProgressChanged += (sender, e) => Console.WriteLine(e.ProgressPercentage + "%");
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                loaded.Cancel();
            };
            try
            {
                loaded.DoAction();
            }
            catch (ActionException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
