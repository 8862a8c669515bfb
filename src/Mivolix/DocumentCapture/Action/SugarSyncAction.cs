/*
 * Uploads a list of local files to a SugarSync account through its REST API and saves its settings
 * as XML. DoAction logs in, where Login stores the Location header as the token in m_authKey that
 * every later request sends, so Login must come first. It then fetches the user document, picks
 * the magicBriefcase or webArchive URL, and finds or creates each segment of the configured
 * subfolder. For each file it optionally checks for an existing name, creates an entry if needed,
 * PUTs the bytes and raises ProgressChanged. ReadXml and WriteXml define the saved format, with
 * the password encrypted through EncryptUtility.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Xml;
using System.Xml.Schema;
using Mivolix.Action;
using System.Net;
using System.Xml.Serialization;

namespace Mivolix.DocumentCapture.Action
{
    /// <summary>
    /// SugarSync folder type
    /// </summary>
    public enum SugarSyncFolderType
    {
        /// <summary>
        /// My folder
        /// </summary>
        MagicBriefcase,
        /// <summary>
        /// Web Archive folder
        /// </summary>
        WebArchive
    }


    /// <summary>
    /// Implements SugarSyncAction
    /// </summary>
    [XmlRoot("SugarSyncAction")]
    public class SugarSyncActionImpl : IAction, IXmlSerializable
    {
        /// <summary>
        /// Filled by AddFile and uploaded by DoAction in insertion order; nothing here clears it,
        /// so a second DoAction uploads the same files again.
        /// </summary>
        private List<IFileInfo> files = new List<IFileInfo>();

        /// <summary>
        /// Set by Cancel and cleared at the start of DoAction; it is tested only before each file,
        /// so an upload already in progress runs to completion.
        /// </summary>
        private bool bStop = false;

        System.ComponentModel.ProgressChangedEventHandler handler;

        private SugarSyncFolderType folderType;

        private string _userName;

        private string _password;

        private bool overwrite;

        private string _folder;

        private Guid id;

        private string name;

        /// <summary>
        /// Host of SugarSync
        /// </summary>
        static string Host => Environment.GetEnvironmentVariable("SUGARSYNC_HOST") ?? @"https://api.sugarsync.com";

        /// <summary>
        /// Key looked up on each IFileInfo; a non-empty string value is handled as a folder path
        /// under the destination and is created there if needed.
        /// </summary>
        private const string TmpFileOriginalName = "TmpFileOriginalName";

        /// <summary>
        /// Password passed to EncryptUtility by WriteXml and ReadXml; changing it means passwords
        /// in earlier saved files no longer decrypt and are taken as plain text.
        /// </summary>
        private const string ActionEncryptKey = "ACTION_ENCRYPT_KEY_PLACEHOLDER";

        /// <summary>
        /// Empty until Login succeeds; after that it holds the token sent as the Authorization
        /// header on every request.
        /// </summary>
        string m_authKey = string.Empty;

        /// <summary>
        /// Raw XML from GetUserInformation, parsed again by each GetUserInfo call.
        /// </summary>
        string m_userInformation = string.Empty;

        #region Construct
        /// <summary>
        /// Constructor
        /// </summary>
        public SugarSyncActionImpl()
        {
            // Each new instance gets a fresh Id; ReadXml replaces it when the saved file has an Id
            // element.
            this.Id = System.Guid.NewGuid();
        }

        #endregion

        #region public property
        /// <summary>
        /// Folder Type
        /// </summary>
        public SugarSyncFolderType FolderType
        {
            get
            {
                return folderType;
            }
            set
            {
                folderType = value;
            }
        }

        /// <summary>
        /// account
        /// </summary>
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
            }
        }

        /// <summary>
        /// pwd
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        /// <summary>
        /// overwrite
        /// </summary>
        public bool OverwriteFile
        {
            get
            {
                return overwrite;
            }
            set
            {
                overwrite = value;
            }
        }

        /// <summary>
        /// Folder to put the file
        /// </summary>
        public string Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }

        #endregion

        #region public method
        /// <summary>
        /// Adds a file to the action.
        /// </summary>
        /// <param name="fileInfo">File to add.</param>
        public void AddFile(IFileInfo fileInfo)
        {
            files.Add(fileInfo);
        }

        /// <summary>
        /// Request to Cancel the processing.
        /// </summary>
        /// <returns>true if a cancellation request was accepted</returns>
        public bool Cancel()
        {
            // Always accepted, but it takes effect only at the next file boundary in DoAction.
            bStop = true;
            return true;
        }

        /// <summary>
        /// asynchronous action method
        /// </summary>
        public void DoAction()
        {
            // Cleared so that a Cancel from an earlier run does not stop this one.
            bStop = false;
            try 
            { 
                this.m_authKey = string.Empty;

                try
                {
                    // Any failure here, including a network error, is replaced by the localized
                    // login message.
                    this.Login();
                }
                catch
                {
                    throw new ActionException(SugarSyncAction.Properties.Resources.GetLoginErrorMessage());
                }

                this.m_userInformation = this.GetUserInformation();
                string url = string.Empty;
                // Any FolderType value other than MagicBriefcase, including an out-of-range number
                // loaded from XML, takes the webArchive branch.
                if (FolderType == SugarSyncFolderType.MagicBriefcase)
                {
                    url = this.GetUserInfo("magicBriefcase");
                }
                else
                {
                    url = this.GetUserInfo("webArchive");
                }
                string destUrl = url;
                // Folder must not be null, or Trim throws and the outer catch turns the exception
                // into an ActionException.
                string tempFolder = Folder.Trim();
                if (!string.IsNullOrEmpty(tempFolder))
                {
                    url = this.UploadFolderPath(url, tempFolder);
                }
                destUrl = url;

                int i = 0;
                foreach (IFileInfo info in this.files)
                {
                    if (bStop)
                    {
                        break;
                    }

                    // Restored for each file, so a subfolder chosen for one file does not carry
                    // over to the next.
                    url = destUrl;
                    try
                    {
                        /**If change file name. **/                        
                        object changeFileName = info.GetProperty(TmpFileOriginalName);
                        if (changeFileName != null)
                        {
                            string changedFileName = (string)changeFileName;
                            if (!string.IsNullOrEmpty(changedFileName))
                            {
                                url = this.UploadFolderPath(destUrl, changedFileName);
                            }
                        }
                    }
                    catch
                    {
                        //The information is not provided.
                    }

                    if (!OverwriteFile)
                    {
                        // Only the file name is compared, case-insensitively; a match aborts the
                        // whole run, and files uploaded earlier stay on the server.
                        if (this.IsFileExist(url, System.IO.Path.GetFileName(info.FileName)))
                        {
                            throw new ActionException(SugarSyncAction.Properties.Resources.GetFileExistsMessage());  
                        }
                    }

                    this.PutObject(url, info.FileName);
                    // Update progress;
                    ++i;
                    if (this.handler != null)
                    {
                        // Integer percentage over the whole list; with 3 files the values are 33,
                        // 66 and 100.
                        this.handler(this, new System.ComponentModel.ProgressChangedEventArgs(i * 100 / files.Count, null));
                    }
                }
            }
            catch(Exception e)
            {
                // Every failure, including the ActionExceptions thrown above, is rewrapped as a
                // new ActionException that keeps only the message.
                throw new ActionException(e.Message);
            }

        }

        /// <summary>
        /// upload folder
        /// </summary>
        /// <param name="url"></param>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private string UploadFolderPath(string url, string folderPath)
        {
            // Walks a path one segment at a time, finding or creating each folder, and returns the
            // URL of the deepest one; for example, "A/B" handles A, recurses with "B/", handles B,
            // recurses with "/", and stops.
            int index = 0;

            string[] folders = folderPath.Split('/', '\\');
            if (folders.Length > 0)
            {
                // An empty first segment ends the walk, so a leading separator, or an empty
                // segment in the middle, stops descent at that point.
                if (string.IsNullOrEmpty(folders[0]))
                {
                    return url;
                }
                // Every segment that already exists costs two folder listings, one here and one in
                // GetResourceFolderUrl.
                if (!IsFolderExist(url, folders[0]))
                {
                    // Upload the folder
                    url = this.PutFolder(url, folders[0]);
                }
                else
                {
                    url = this.GetResourceFolderUrl(url, folders[0]);
                }

                if (folders.Length > 1)
                {
                    folderPath = string.Empty;
                    // The rest of the path is rejoined with "/", whichever separator it originally
                    // used.
                    for (index = 1; index < folders.Length; index++)
                    {
                        folderPath += folders[index];
                        folderPath += "/";
                    }
                    return this.UploadFolderPath(url, folderPath);
                }
            }
            return url;
        }

        #endregion

        #region IActionDescriptor Members
        /// <summary>
        /// Gets Id of Action
        /// </summary>
        public Guid Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        /// <summary>
        /// Gets/Set the name of Action
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// Progress event
        /// </summary>
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                // The handler field backs ProgressChanged, and DoAction calls it directly.
                handler += value;
            }
            remove
            {
                handler -= value;
            }
        }
        #endregion

        #region IAction Members

        /// <summary>
        /// Serializes all the action to file.
        /// </summary>
        /// <param name="fileName"></param>
        public void Save(string fileName)
        {
            // Serialize calls WriteXml inside a SugarSyncAction root element, and StreamWriter
            // replaces any existing file.
            XmlSerializer serializer =
                new XmlSerializer(typeof(SugarSyncActionImpl));

            using (StreamWriter writer = new StreamWriter(fileName))
            {
                serializer.Serialize(writer, this);
            }
                                   
        }

        /// <summary>
        /// Set parameter for this action
        /// </summary>
        /// <param name="name">parameter name</param>
        /// <param name="value">parameter value</param>
        public void SetParameter(string name, object value)
        {
            // Always throws, because this action takes no runtime parameters.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Action type id
        /// </summary>
        public Guid TypeId
        {
            get
            {
                // Built from the same constant the factory matches, so a saved action and its
                // factory always agree.
                return new Guid(Mivolix.Action.ActionFactory.TypeId);
            }
        }

        #endregion
        #region private methods

        /// <summary>
        /// Upload a file into the folder, creating it first when it is not there.
        /// </summary>
        /// <param name="folderUrl"></param>
        /// <param name="fileName"></param>
        private void PutObject(string folderUrl, string fileName)
        {
            // An existing file with the same name is updated in place; otherwise PostFile first
            // creates an empty entry and its URL is used.
            string fileNameOnly = System.IO.Path.GetFileName(fileName);
            string uploadUrl = this.GetResourceFileUrl(folderUrl, fileNameOnly);
            if (string.IsNullOrEmpty(uploadUrl))
            {
                uploadUrl = this.PostFile(ref folderUrl, fileName);
            }

            try
            {
                this.PutFileData(uploadUrl, fileName);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Find the url of a file with the given name in the folder.
        /// </summary>
        /// <param name="folderUrl"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetResourceFileUrl(string folderUrl, string fileName)
        {
            // Lists the folder in pages of 500 (start 0, then 500, then 1000 and so on) until the
            // server stops reporting hasMore; it returns the ref of the first file whose trimmed
            // displayName matches case-insensitively, or an empty string.
            bool hasMore = true;
            int start = 0;
            while (hasMore)
            {
                // UploadUrl guarantees a trailing slash, so a folder ".../x" becomes
                // ".../x/contents?start=0&max=500".
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.UploadUrl(folderUrl) + "contents?start=" + start.ToString(CultureInfo.InvariantCulture) + "&max=500");
                request.Method = "GET";
                request.Headers.Add("Authorization", this.m_authKey);
                // Reset before each request, so a response without collectionContents ends the
                // loop after this page.
                hasMore = false;
                start += 500;

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string contents = reader.ReadToEnd();
                        XmlDocument xmlDocument = new XmlDocument();
                        // With no resolver, LoadXml does not fetch DTDs or external entities named
                        // in the response.
                        xmlDocument.XmlResolver = null;
                        xmlDocument.LoadXml(contents);

                        XmlNodeList collections = xmlDocument.GetElementsByTagName("collectionContents");
                        if (collections.Count > 0)
                        {
                            hasMore = string.Compare("true", ((XmlElement)collections[0]).GetAttribute("hasMore"), StringComparison.OrdinalIgnoreCase) == 0;
                        }

                        // GetElementsByTagName matches file elements at any depth in the response.
                        XmlNodeList nodes = xmlDocument.GetElementsByTagName("file");
                        foreach (XmlNode node in nodes)
                        {
                            if (node.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }
                            XmlElement element = (XmlElement)node;
                            XmlNodeList names = element.GetElementsByTagName("displayName");
                            if (names.Count == 0)
                            {
                                continue;
                            }
                            string displayName = names[0].InnerText.Trim();
                            if (string.Compare(fileName, displayName, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                continue;
                            }
                            XmlNodeList refs = element.GetElementsByTagName("ref");
                            if (refs.Count > 0)
                            {
                                return refs[0].InnerText;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Find the url of a sub folder with the given name in the folder.
        /// </summary>
        /// <param name="folderUrl"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private string GetResourceFolderUrl(string folderUrl, string folderName)
        {
            // Same paging and matching as GetResourceFileUrl, but over collection elements whose
            // type attribute is exactly "folder", compared case-sensitively.
            bool hasMore = true;
            int start = 0;
            while (hasMore)
            {
                // UploadUrl returns a URL that already ends in a slash unchanged, so reapplying it
                // on each page is harmless.
                folderUrl = this.UploadUrl(folderUrl);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(folderUrl + "contents?start=" + start.ToString(CultureInfo.InvariantCulture) + "&max=500");
                hasMore = false;
                request.Method = "GET";
                request.Headers.Add("Authorization", this.m_authKey);
                start += 500;

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string contents = reader.ReadToEnd();
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.XmlResolver = null;
                        xmlDocument.LoadXml(contents);

                        XmlNodeList collections = xmlDocument.GetElementsByTagName("collectionContents");
                        if (collections.Count > 0)
                        {
                            hasMore = string.Compare("true", ((XmlElement)collections[0]).GetAttribute("hasMore"), StringComparison.OrdinalIgnoreCase) == 0;
                        }

                        XmlNodeList nodes = xmlDocument.GetElementsByTagName("collection");
                        foreach (XmlNode node in nodes)
                        {
                            if (node.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }
                            XmlElement element = (XmlElement)node;
                            if (element.GetAttribute("type") != "folder")
                            {
                                continue;
                            }
                            XmlNodeList names = element.GetElementsByTagName("displayName");
                            if (names.Count == 0)
                            {
                                continue;
                            }
                            string displayName = names[0].InnerText.Trim();
                            if (string.Compare(folderName, displayName, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                continue;
                            }
                            XmlNodeList refs = element.GetElementsByTagName("ref");
                            if (refs.Count > 0)
                            {
                                return refs[0].InnerText;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Create the file entry in the folder.
        /// </summary>
        /// <param name="folderUrl"></param>
        /// <param name="fileName"></param>
        /// <returns>url of the new file</returns>
        private string PostFile(ref string folderUrl, string fileName)
        {
            // The ref parameter only normalizes the caller's local copy; PutObject does not read
            // it afterwards.
            folderUrl = this.UploadUrl(folderUrl);
            string fileNameOnly = System.IO.Path.GetFileName(fileName);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(folderUrl);
            // Unlisted extensions give an empty string, which is sent as an empty mediaType
            // element.
            string mimeType = this.GetMimeType(System.IO.Path.GetExtension(fileName));
            request.Method = "POST";
            request.Headers.Add("Authorization", this.m_authKey);

            string fileUrl = string.Empty;
            using (System.IO.Stream reqStr = request.GetRequestStream())
            {
                // SecurityElement.Escape replaces XML special characters in the file name, so a
                // name such as "a&b.pdf" still produces well-formed XML.
                string data = "<file xmlns=\"http://www.sugarsync.com\"><displayName>" +
                    SecurityElement.Escape(fileNameOnly) +
                    "</displayName><mediaType>" +
                    mimeType +
                    "</mediaType></file>";

                byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
                reqStr.Write(buf, 0, buf.Length);
                // The body must be complete and the stream closed before GetResponse sends the
                // request.
                reqStr.Close();

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                    }
                    // The server's Location header is the new file's URL, which PutFileData
                    // extends with "data".
                    fileUrl = response.Headers["Location"];
                }
            }
            return fileUrl;
        }

        /// <summary>
        /// Upload the contents of the file.
        /// </summary>
        /// <param name="fileUrl"></param>
        /// <param name="fileName"></param>
        private void PutFileData(string fileUrl, string fileName)
        {
            // For a file URL ".../file/x", the upload goes to ".../file/x/data".
            string uploadUrl = this.UploadUrl(fileUrl) + "data";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uploadUrl);
            request.Method = "PUT";

            request.Headers.Add("Authorization", this.m_authKey);

            // Set before GetRequestStream from the file's current size; the bytes written below
            // must match this length.
            request.ContentLength = new FileInfo(fileName).Length;

            byte[] buffer = new byte[1024];
            using (Stream reqStr = request.GetRequestStream())
            {
                int bytesRead;
                using (FileStream fileStream = new System.IO.FileStream(fileName, FileMode.Open))
                {
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        reqStr.Write(buffer, 0, bytesRead);
                    }
                }
                // The response is read and discarded only to complete the request; a non-success
                // status throws WebException here.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                    }
                }
            }

        }

        /// <summary>
        /// Extensions are compared case-insensitively, and ".ocr" is sent as PDF.
        /// </summary>
        private string GetMimeType(string fileExtension)
        {
            if (String.Compare(fileExtension, ".tif", StringComparison.OrdinalIgnoreCase) == 0)
                return "image/tiff";
            else if (String.Compare(fileExtension, ".tiff", StringComparison.OrdinalIgnoreCase) == 0)
                return "image/tiff";
            else if (String.Compare(fileExtension, ".jpg", StringComparison.OrdinalIgnoreCase) == 0)
                return "image/jpeg";
            else if (String.Compare(fileExtension, ".bmp", StringComparison.OrdinalIgnoreCase) == 0)
                return "image/bmp";
            else if (String.Compare(fileExtension, ".zip", StringComparison.OrdinalIgnoreCase) == 0)
                return "application/zip";
            else if (String.Compare(fileExtension, ".pdf", StringComparison.OrdinalIgnoreCase) == 0)
                return "application/pdf";
            else if (String.Compare(fileExtension, ".ocr", StringComparison.OrdinalIgnoreCase) == 0)
                return "application/pdf";
            else if (String.Compare(fileExtension, ".png", StringComparison.OrdinalIgnoreCase) == 0)
                return "image/png";
            return string.Empty;
        }

        /// <summary>
        /// user info
        /// </summary>
        /// <param name="tagName"></param>
        /// <returns></returns>
        private string GetUserInfo(string tagName)
        {
            // Parses the stored user document on every call and returns the text of the first
            // element with that tag, ending in a slash; if no such tag exists, it returns an empty
            // string.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(this.m_userInformation);
            XmlNodeList nodes = xmlDocument.GetElementsByTagName(tagName);
            foreach (XmlNode node in nodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    XmlElement element = (XmlElement)node;
                    string url = element.InnerText;
                    if (!url.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                    {
                        url += "/";
                    }
                    return url;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// is file exist
        /// </summary>
        /// <param name="folderUrl"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool IsFileExist(string folderUrl, string fileName)
        {
            string resourceFileUrl = this.GetResourceFileUrl(folderUrl, fileName);
            return !string.IsNullOrEmpty(resourceFileUrl);
        }

        private bool IsFolderExist(string uploadFolderUrl, string folderName)
        {
            return !string.IsNullOrEmpty(this.GetResourceFolderUrl(uploadFolderUrl, folderName));
        }

        /// <summary>
        /// Appends a slash only when one is missing, so repeated calls are idempotent.
        /// </summary>
        private string UploadUrl(string uploadUrl)
        {
            if (uploadUrl.EndsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                return uploadUrl;
            }
            return uploadUrl + "/";
        }

        /// <summary>
        /// Creates a subfolder marked public and returns the Location header of the response as its
        /// URL.
        /// </summary>
        private string PutFolder(string destFolder, string newFolderName)
        {
            destFolder = this.UploadUrl(destFolder);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destFolder);
            request.Method = "POST";
            request.Headers.Add("Authorization", this.m_authKey);

            using (System.IO.Stream reqStr = request.GetRequestStream())
            {
                string data = "<folder xmlns=\"http://www.sugarsync.com\">" +
                    "<displayName>" +
                    SecurityElement.Escape(newFolderName) +
                    "</displayName>" +
                    "<isPublic>true</isPublic>" +
                    "</folder>";

                byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
                reqStr.Write(buf, 0, buf.Length);
                reqStr.Close();

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                    }
                    return response.Headers["Location"];
                }
            }
        }

        /// <summary>
        /// Needs the token from Login; the returned XML is what GetUserInfo searches for the folder
        /// URLs.
        /// </summary>
        private string GetUserInformation()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Host + "/user/");
            request.Method = "GET";
            request.Headers.Add("Authorization", this.m_authKey);

            using (WebResponse response = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        
        private void Login()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Host + "/authorization");
            request.Method = "POST";

            using (System.IO.Stream reqStr = request.GetRequestStream())
            {
                // The credentials fill the {0} and {1} slots after XML escaping, so characters
                // such as & or < in a password cannot break the request body.
                string data = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><authRequest xmlns=\"http://www.sugarsync.com\"><username>{0}</username><password>{1}</password><accessKeyId>ACCESS_KEY_ID_PLACEHOLDER</accessKeyId><privateAccessKey>PRIVATE_ACCESS_KEY_PLACEHOLDER</privateAccessKey></authRequest>";
                data = string.Format(data, SecurityElement.Escape(UserName), SecurityElement.Escape(Password));

                byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
                reqStr.Write(buf, 0, buf.Length);
                reqStr.Close();

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        reader.ReadToEnd();
                    }

                    // A failed login makes GetResponse throw before this line runs, so m_authKey
                    // stays empty in that case.
                    this.m_authKey = response.Headers["Location"];
                }
            }
        }

        #endregion

        #region Serialize
        /// <summary>
        /// Must return null.
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema()
        {
            // IXmlSerializable expects null here.
            return null;
        }

        /// <summary>
        /// deserialization
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Each handler reads its whole element with ReadElementString, which ParseTree needs
            // in order to move on; an element missing from the file leaves that property as it
            // was.
            Dictionary<string, XmlElementFoundEventHandler> handlers =
                                    new Dictionary<string, XmlElementFoundEventHandler>();

            Version ver = new Version("1.0.0.0");
            handlers["Version"] = delegate()
            {
                ver = new System.Version(reader.ReadElementString());
            };

            handlers["Name"] = delegate()
            {
                Name = reader.ReadElementString();
            };

            handlers["Id"] = delegate()
            {
                // A malformed Guid throws FormatException, which stops deserialization.
                Id = new System.Guid(reader.ReadElementString());
            };

            handlers["DestinationUser"] = delegate()
            {
                UserName = reader.ReadElementString();
            };

            handlers["Overwrite"] = delegate()
            {
                // XmlConvert accepts "true", "false", "1" and "0".
                OverwriteFile = System.Xml.XmlConvert.ToBoolean(reader.ReadElementString());
            };

            handlers["Password"] = delegate()
            {
                string password = reader.ReadElementString();
                // Only a CryptographicException triggers the plain-text fallback.
                try
                {
                    this.Password = Mivolix.Action.EncryptUtility.DecryptString(password, ActionEncryptKey);
                                         
                }
                catch(System.Security.Cryptography.CryptographicException)
                {
                    //not encoded, use as plain text
                    this.Password = password;
                }
            };
           
            handlers["FolderType"] = delegate()
            {
                // The integer is cast without a range check; 0 is MagicBriefcase and 1 is
                // WebArchive.
                FolderType = (SugarSyncFolderType)Convert.ToInt32(reader.ReadElementString(), CultureInfo.InvariantCulture);
            };


            handlers["DestinationFolder"] = delegate()
            {
                Folder = reader.ReadElementString();
            };
            // The name must match the XmlRoot name, or the end tag is never recognized.
            Mivolix.Action.SerializationUtility.ParseTree(reader, handlers, "SugarSyncAction");
        }

        /// <summary>
        /// write xml
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // A null writer produces no output and no error.
            if (writer == null) return;

            writer.WriteElementString("Version", "1.0.0.0");
            writer.WriteElementString("Name", this.Name);
            // The "d" format gives 32 hex digits in hyphenated groups, which the Guid constructor
            // in ReadXml accepts.
            writer.WriteElementString("Id", this.Id.ToString("d"));
            writer.WriteElementString("DestinationUser", UserName);

            Mivolix.Action.SerializationUtility.WriteBooleanElement(writer,
                                                       "Overwrite", 
                                                       this.OverwriteFile);

            // Null Password throws inside WriteEncodeTextToXml, so it must be set before saving.
            Mivolix.Action.EncryptUtility.WriteEncodeTextToXml(writer,
                                                               "Password",
                                                               this.Password,
                                                               ActionEncryptKey);

            // Written as the underlying integer, matching the Convert.ToInt32 parse in ReadXml.
            writer.WriteElementString("FolderType", ((int)this.FolderType).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("DestinationFolder", this.Folder);
        }
        #endregion

        #region Test connection
        /// <summary>
        /// TestConnection
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            // Any exception becomes false; on success the token stays in m_authKey, and DoAction
            // clears it before logging in again.
            try
            {
                this.Login();
                return !string.IsNullOrEmpty(this.m_authKey);
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
