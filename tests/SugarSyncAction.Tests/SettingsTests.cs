/*
 * Checks the plug-in's factory and its settings file as the host uses them: each test builds a
 * SugarSyncActionImpl with NewAction or fixed values, saves it into a temporary file, then reads
 * it back through ActionFactory.Create or straight through ReadXml. xUnit makes a new instance of
 * this class for each test, so each test gets its own empty temporary file, and Dispose deletes
 * it.
 */
using System;
using System.IO;
using System.Xml;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace SugarSyncAction.Tests
{
    /// <summary>
    /// The factory's type lookup and the action's saved settings, as the host uses them.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file with a unique name, so the file exists even
        /// in tests that never call Save.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        private readonly ActionFactory factory = new ActionFactory();

        /// <summary>
        /// Removes the settings file.
        /// </summary>
        public void Dispose()
        {
            File.Delete(this.file);
        }

        /// <summary>
        /// Fixed values that LoadGivesBackSavedSettings compares one by one after the round trip;
        /// the folder holds a slash so a nested path has to survive saving too.
        /// </summary>
        private SugarSyncActionImpl NewAction(string password)
        {
            SugarSyncActionImpl action = new SugarSyncActionImpl();
            action.Name = "Upload scans";
            action.UserName = "alice";
            action.Password = password;
            action.OverwriteFile = true;
            action.FolderType = SugarSyncFolderType.WebArchive;
            action.Folder = "Scans/2026";
            return action;
        }

        [Fact]
        public void TypeLookup()
        {
            // The type id is read from a fresh action, so the factory must report exactly this one
            // id and accept no other.
            Guid typeId = new SugarSyncActionImpl().TypeId;

            Assert.Equal(new Guid[] { typeId }, this.factory.GetSupportedTypeId());
            Assert.True(this.factory.IsSupportedType(typeId));
            Assert.False(this.factory.IsSupportedType(Guid.NewGuid()));
            // An unknown type gives null, not an exception, even with a valid file name.
            Assert.Null(this.factory.Create(Guid.NewGuid(), this.file));
        }

        [Fact]
        public void SaveWritesSettingsWithoutPlainPassword()
        {
            this.NewAction("s3cret-pass").Save(this.file);

            string xml = File.ReadAllText(this.file);
            Assert.Contains("<SugarSyncAction", xml);
            Assert.Contains("<DestinationUser>alice</DestinationUser>", xml);
            Assert.Contains("<Password>", xml);
            // The element is written but the password text appears nowhere;
            // LoadGivesBackSavedSettings still gets it back, so it is stored in a form that
            // loading can reverse.
            Assert.DoesNotContain("s3cret-pass", xml);
        }

        [Fact]
        public void LoadGivesBackSavedSettings()
        {
            SugarSyncActionImpl saved = this.NewAction("s3cret-pass");
            saved.Save(this.file);

            SugarSyncActionImpl loaded = (SugarSyncActionImpl)this.factory.Create(saved.TypeId, this.file);

            Assert.Equal("Upload scans", loaded.Name);
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal("alice", loaded.UserName);
            Assert.Equal("s3cret-pass", loaded.Password);
            Assert.True(loaded.OverwriteFile);
            Assert.Equal(SugarSyncFolderType.WebArchive, loaded.FolderType);
            Assert.Equal("Scans/2026", loaded.Folder);
        }

        [Fact]
        public void LoadKeepsEmptyPasswordAndSkipsUnknownElements()
        {
            SugarSyncActionImpl saved = this.NewAction(string.Empty);
            saved.Save(this.file);
            // Puts an unknown element, with an attribute and a child, ahead of FolderType; loading
            // must skip that whole subtree and still read the settings that follow it.
            string xml = File.ReadAllText(this.file).Replace("<FolderType>", "<Extra a=\"1\"><Inner>x</Inner></Extra><FolderType>");
            File.WriteAllText(this.file, xml);

            SugarSyncActionImpl loaded = (SugarSyncActionImpl)this.factory.Create(saved.TypeId, this.file);

            // An empty password comes back as an empty string, not as null.
            Assert.Equal(string.Empty, loaded.Password);
            Assert.Equal(SugarSyncFolderType.WebArchive, loaded.FolderType);
            Assert.Equal("Scans/2026", loaded.Folder);
        }

        [Fact]
        public void LoadStopsAtTheEndOfAnActionWithoutSettings()
        {
            // Both the self-closing form and the open-and-close form of an empty action element
            // are tried.
            foreach (string action in new string[] { "<SugarSyncAction/>", "<SugarSyncAction></SugarSyncAction>" })
            {
                using (XmlReader reader = XmlReader.Create(new StringReader("<Actions>" + action + "<Name>other</Name></Actions>")))
                {
                    reader.ReadToDescendant("SugarSyncAction");
                    SugarSyncActionImpl loaded = new SugarSyncActionImpl();

                    // The reader is already on the SugarSyncAction element, as a host would hand
                    // it over inside a larger document.
                    loaded.ReadXml(reader);

                    Assert.Null(loaded.Name);
                    // After ReadXml the reader stands on the sibling Name element, so the action's
                    // element was consumed and nothing past it; the outer Name is therefore not
                    // taken as the action's name.
                    Assert.Equal("Name", reader.Name);
                }
            }
        }
    }
}
