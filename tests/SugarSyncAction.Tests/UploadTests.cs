using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace SugarSyncAction.Tests
{
    /// <summary>
    /// The SugarSync server stand-in on a free port, with the account alice:secret, for all upload tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Temporary folder: the server's data under "data", the files to upload under "in".
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The running server.
        /// </summary>
        public readonly SugarSyncServer.Server Server;

        /// <summary>
        /// Starts the server and points the plug-in at it.
        /// </summary>
        public ServerFixture()
        {
            // Port 0 lets the system pick a free port; the probe is stopped again so the
            // HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Dictionary<string, string> passwords = new Dictionary<string, string>();
            passwords["alice"] = "secret";
            // The server constructor creates alice's Magic Briefcase and Web Archive folders, so
            // every upload target starts under an existing root.
            this.Server = new SugarSyncServer.Server(port, Path.Combine(this.Root, "data"), passwords);
            this.Server.Start();
            // Sets a process-wide variable; the base URL has no trailing slash.
            Environment.SetEnvironmentVariable("SUGARSYNC_HOST", "http://127.0.0.1:" + port);
            Directory.CreateDirectory(Path.Combine(this.Root, "in"));
        }

        /// <summary>
        /// Stops the server and removes the folder.
        /// </summary>
        public void Dispose()
        {
            // The server is stopped first, so no request is still writing into the folder while it
            // is deleted.
            this.Server.Dispose();
            Directory.Delete(this.Root, true);
        }
    }

    /// <summary>
    /// A captured file as the host hands it in.
    /// </summary>
    public class CapturedFile : IFileInfo
    {
        /// <summary>
        /// Properties the host keeps for the file.
        /// </summary>
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">Path of the file.</param>
        public CapturedFile(string fileName)
        {
            this.FileName = fileName;
        }

        /// <summary>
        /// Path of the file.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// A property, or null.
        /// </summary>
        /// <param name="name">Property name.</param>
        /// <returns>Its value.</returns>
        public object GetProperty(string name)
        {
            object value;
            this.Properties.TryGetValue(name, out value);
            return value;
        }
    }

    /// <summary>
    /// Logging in, uploading and cancelling against the server stand-in.
    /// </summary>
    public class UploadTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fixture">The running server.</param>
        public UploadTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string Message(string name)
        {
            // Reads the plug-in's own resource strings, so the tests compare with the exact
            // message in whatever language the resources give; the assert makes a misspelled
            // resource name fail here instead of comparing against null.
            ResourceManager resources = new ResourceManager("SugarSyncAction.Properties.Resources", typeof(SugarSyncActionImpl).Assembly);
            string message = resources.GetString(name);
            Assert.False(string.IsNullOrEmpty(message));
            return message;
        }

        private SugarSyncActionImpl NewAction(string password, SugarSyncFolderType folderType, string folder, bool overwrite)
        {
            SugarSyncActionImpl action = new SugarSyncActionImpl();
            action.UserName = "alice";
            action.Password = password;
            action.FolderType = folderType;
            action.Folder = folder;
            action.OverwriteFile = overwrite;
            return action;
        }

        private CapturedFile NewFile(string name, string contents)
        {
            // All files share the "in" folder, so calling this again with the same name overwrites
            // the earlier contents, as ExistingFileIsKeptOrOverwritten does with "old" and then
            // "new".
            string path = Path.Combine(this.fixture.Root, "in", name);
            File.WriteAllText(path, contents);
            return new CapturedFile(path);
        }

        private string Uploaded(string path)
        {
            // The server's disk path for a SugarSync path, such as Root/data/alice/Magic
            // Briefcase/Scans/2026/page1.pdf.
            return Path.Combine(this.fixture.Root, "data", "alice", path);
        }

        [Fact]
        public void TestConnection()
        {
            Assert.True(this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, string.Empty, false).TestConnection());
            // The server answers a wrong password with 401, which must give false here rather than
            // an exception.
            Assert.False(this.NewAction("wrong", SugarSyncFolderType.MagicBriefcase, string.Empty, false).TestConnection());
        }

        [Fact]
        public void UploadMakesFoldersThenReusesThem()
        {
            SugarSyncActionImpl action = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Scans/2026", false);
            action.AddFile(this.NewFile("page1.pdf", "first"));
            action.AddFile(this.NewFile("page2.jpg", "second"));
            List<int> progress = new List<int>();
            action.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);

            action.DoAction();

            // One event per file, giving the share of files done: 1 of 2 gives 50, 2 of 2 gives
            // 100.
            Assert.Equal(new int[] { 50, 100 }, progress);
            Assert.Equal("first", File.ReadAllText(this.Uploaded("Magic Briefcase/Scans/2026/page1.pdf")));
            Assert.Equal("second", File.ReadAllText(this.Uploaded("Magic Briefcase/Scans/2026/page2.jpg")));
            // The server stores the mediaType sent when the file was created, so this checks that
            // a .jpg file was announced as image/jpeg.
            Assert.Equal("image/jpeg", this.fixture.Server.GetMediaType(this.Uploaded("Magic Briefcase/Scans/2026/page2.jpg")));

            SugarSyncActionImpl again = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Scans/2026", false);
            again.AddFile(this.NewFile("page3.png", "third"));
            // The folders already exist now, and the server answers 409 to creating an existing
            // name, so this upload only succeeds if the action finds and reuses them.
            again.DoAction();
            Assert.Equal("third", File.ReadAllText(this.Uploaded("Magic Briefcase/Scans/2026/page3.png")));
        }

        [Fact]
        public void UploadToWebArchive()
        {
            SugarSyncActionImpl action = this.NewAction("secret", SugarSyncFolderType.WebArchive, "Archive", false);
            action.AddFile(this.NewFile("web.pdf", "web"));

            action.DoAction();

            Assert.Equal("web", File.ReadAllText(this.Uploaded("Web Archive/Archive/web.pdf")));
        }

        [Fact]
        public void ExistingFileIsKeptOrOverwritten()
        {
            SugarSyncActionImpl first = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Twice", false);
            first.AddFile(this.NewFile("twice.tif", "old"));
            first.DoAction();

            SugarSyncActionImpl keep = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Twice", false);
            keep.AddFile(this.NewFile("twice.tif", "new"));
            // Without OverwriteFile, an existing name makes the action throw, and the stored file
            // keeps its old contents.
            ActionException error = Assert.Throws<ActionException>(() => keep.DoAction());
            Assert.Equal(Message("CannotOverwriteTheExistingFile"), error.Message);
            Assert.Equal("old", File.ReadAllText(this.Uploaded("Magic Briefcase/Twice/twice.tif")));

            SugarSyncActionImpl replace = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Twice", true);
            replace.AddFile(this.NewFile("twice.tif", "new"));
            // With OverwriteFile set, the same upload replaces the contents instead of failing.
            replace.DoAction();
            Assert.Equal("new", File.ReadAllText(this.Uploaded("Magic Briefcase/Twice/twice.tif")));
        }

        [Fact]
        public void WrongPasswordThrowsLoginMessage()
        {
            SugarSyncActionImpl action = this.NewAction("wrong", SugarSyncFolderType.MagicBriefcase, "Never", false);
            action.AddFile(this.NewFile("never.pdf", "never"));

            ActionException error = Assert.Throws<ActionException>(() => action.DoAction());

            Assert.Equal(Message("SugarSyncNotLoginInfo"), error.Message);
            // No target folder was made, so the login failure stops the action before any folder
            // is created.
            Assert.False(Directory.Exists(this.Uploaded("Magic Briefcase/Never")));
        }

        [Fact]
        public void OriginalNamePathBecomesSubFolders()
        {
            SugarSyncActionImpl action = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Renamed", false);
            CapturedFile file = this.NewFile("renamed.pdf", "renamed");
            // The host property adds subfolders between the target folder and the file name,
            // giving Renamed/Batch/7/renamed.pdf.
            file.Properties["TmpFileOriginalName"] = "Batch/7";
            action.AddFile(file);

            action.DoAction();

            Assert.Equal("renamed", File.ReadAllText(this.Uploaded("Magic Briefcase/Renamed/Batch/7/renamed.pdf")));
        }

        [Fact]
        public void CancelStopsBeforeNextFile()
        {
            SugarSyncActionImpl action = this.NewAction("secret", SugarSyncFolderType.MagicBriefcase, "Cancelled", false);
            action.AddFile(this.NewFile("one.pdf", "one"));
            action.AddFile(this.NewFile("two.pdf", "two"));
            // Cancel is requested from the first progress event, which comes after the first file
            // has been uploaded.
            action.ProgressChanged += (sender, e) => action.Cancel();

            action.DoAction();

            Assert.True(File.Exists(this.Uploaded("Magic Briefcase/Cancelled/one.pdf")));
            // DoAction returned without throwing, and the second file was never even created on
            // the server.
            Assert.False(File.Exists(this.Uploaded("Magic Briefcase/Cancelled/two.pdf")));
        }
    }
}
