// Stand-in for the SugarSync server, written from what the plug-in sends and reads: it logs
// accounts in, lists and makes folders and files, and takes the files' data. Each account's two
// root folders, and all that is uploaded into them, are real folders and files under DATADIR/USER/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SugarSyncServer
{
    /// <summary>
    /// A small SugarSync server on HttpListener, bound to 127.0.0.1.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly string baseUrl;

        private readonly string dataDir;

        private readonly Dictionary<string, string> passwords;

        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        private readonly Dictionary<string, string> mediaTypes = new Dictionary<string, string>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="port">Port on 127.0.0.1.</param>
        /// <param name="dataDir">Folder that holds the accounts' folders.</param>
        /// <param name="passwords">Password of each user name.</param>
        public Server(int port, string dataDir, Dictionary<string, string> passwords)
        {
            this.baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            this.dataDir = Path.GetFullPath(dataDir);
            this.passwords = passwords;
            foreach (string user in passwords.Keys)
            {
                // Each user gets one token, made when the server starts, that lasts until the
                // server stops; SugarSync's real access tokens expire and have to be requested
                // again.
                this.tokens[this.baseUrl + "authorization/" + Guid.NewGuid().ToString("N")] = user;
                Directory.CreateDirectory(Path.Combine(this.dataDir, user, "Magic Briefcase"));
                Directory.CreateDirectory(Path.Combine(this.dataDir, user, "Web Archive"));
            }
            this.listener.Prefixes.Add(this.baseUrl);
        }

        /// <summary>
        /// Starts the server: PORT DATADIR USER:PASSWORD [USER:PASSWORD ...]
        /// </summary>
        /// <param name="args">Command line.</param>
        public static void Main(string[] args)
        {
            Dictionary<string, string> passwords = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                int colon = args[i].IndexOf(':');
                passwords[args[i].Substring(0, colon)] = args[i].Substring(colon + 1);
            }
            using (Server server = new Server(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], passwords))
            {
                server.Start();
                Console.WriteLine("SugarSync stand-in on " + server.baseUrl + ", data in " + server.dataDir);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts answering requests on a background thread.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            this.listener.Close();
        }

        /// <summary>
        /// The mediaType a file was made with.
        /// </summary>
        /// <param name="path">Path of the file on disk.</param>
        /// <returns>Its mediaType, or null.</returns>
        public string GetMediaType(string path)
        {
            string mediaType;
            this.mediaTypes.TryGetValue(Path.GetFullPath(path), out mediaType);
            return mediaType;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    this.Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] parts = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (request.HttpMethod == "POST" && parts.Length == 1 && parts[0] == "authorization")
            {
                this.Login(request, response);
                return;
            }

            string user;
            if (!this.tokens.TryGetValue(request.Headers["Authorization"] ?? string.Empty, out user))
            {
                response.StatusCode = 401;
                return;
            }
            if (request.HttpMethod == "GET" && parts.Length == 1 && parts[0] == "user")
            {
                this.WriteXml(response, new XElement("user",
                    new XElement("username", user),
                    new XElement("magicBriefcase", this.Ref("folder", user + "/Magic Briefcase")),
                    new XElement("webArchive", this.Ref("folder", user + "/Web Archive"))));
                return;
            }
            if (parts.Length < 2 || (parts[0] != "folder" && parts[0] != "file"))
            {
                response.StatusCode = 404;
                return;
            }

            string relative = Encoding.UTF8.GetString(Convert.FromHexString(parts[1]));
            if (!relative.StartsWith(user + "/", StringComparison.Ordinal))
            {
                response.StatusCode = 401;
                return;
            }
            string path = Path.Combine(this.dataDir, relative);
            if (request.HttpMethod == "GET" && parts[0] == "folder" && parts.Length == 3 && parts[2] == "contents" && Directory.Exists(path))
            {
                this.List(request, response, relative, path);
            }
            else if (request.HttpMethod == "POST" && parts[0] == "folder" && parts.Length == 2 && Directory.Exists(path))
            {
                this.Create(request, response, relative, path);
            }
            else if (request.HttpMethod == "PUT" && parts[0] == "file" && parts.Length == 3 && parts[2] == "data" && File.Exists(path))
            {
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    request.InputStream.CopyTo(stream);
                }
                response.StatusCode = 204;
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private void Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            XElement body = XElement.Load(request.InputStream);
            string user = (string)body.Element(body.Name.Namespace + "username");
            string password;
            // Only the user name and password are checked here; the real SugarSync authorization
            // request also carries the application's access key, and the real service checks it.
            if (user == null || !this.passwords.TryGetValue(user, out password) ||
                password != (string)body.Element(body.Name.Namespace + "password"))
            {
                response.StatusCode = 401;
                return;
            }
            foreach (KeyValuePair<string, string> token in this.tokens)
            {
                if (token.Value == user)
                {
                    response.StatusCode = 201;
                    response.Headers["Location"] = token.Key;
                }
            }
        }

        private void List(HttpListenerRequest request, HttpListenerResponse response, string relative, string path)
        {
            int start = int.Parse(request.QueryString["start"] ?? "0", CultureInfo.InvariantCulture);
            int max = int.Parse(request.QueryString["max"] ?? "500", CultureInfo.InvariantCulture);
            List<XElement> items = new List<XElement>();
            string[] folders = Directory.GetDirectories(path);
            string[] files = Directory.GetFiles(path);
            Array.Sort(folders, StringComparer.Ordinal);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                items.Add(new XElement("collection", new XAttribute("type", "folder"),
                    new XElement("displayName", name),
                    new XElement("ref", this.Ref("folder", relative + "/" + name))));
            }
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                items.Add(new XElement("file",
                    new XElement("displayName", name),
                    new XElement("ref", this.Ref("file", relative + "/" + name)),
                    new XElement("mediaType", this.GetMediaType(file) ?? string.Empty)));
            }

            int end = Math.Min(items.Count, start + max);
            XElement contents = new XElement("collectionContents",
                new XAttribute("start", start),
                new XAttribute("end", end),
                new XAttribute("hasMore", end < items.Count ? "true" : "false"));
            for (int i = start; i < end; i++)
            {
                contents.Add(items[i]);
            }
            this.WriteXml(response, contents);
        }

        private void Create(HttpListenerRequest request, HttpListenerResponse response, string relative, string path)
        {
            XElement body = XElement.Load(request.InputStream);
            string name = (string)body.Element(body.Name.Namespace + "displayName");
            string newPath = Path.Combine(path, name);
            if (Directory.Exists(newPath) || File.Exists(newPath))
            {
                response.StatusCode = 409;
                return;
            }
            if (body.Name.LocalName == "folder")
            {
                Directory.CreateDirectory(newPath);
                response.Headers["Location"] = this.Ref("folder", relative + "/" + name);
            }
            else
            {
                File.WriteAllBytes(newPath, new byte[0]);
                this.mediaTypes[newPath] = (string)body.Element(body.Name.Namespace + "mediaType");
                response.Headers["Location"] = this.Ref("file", relative + "/" + name);
            }
            response.StatusCode = 201;
        }

        private string Ref(string kind, string relative)
        {
            return this.baseUrl + kind + "/" + Convert.ToHexString(Encoding.UTF8.GetBytes(relative));
        }

        private void WriteXml(HttpListenerResponse response, XElement element)
        {
            byte[] data = Encoding.UTF8.GetBytes(element.ToString());
            response.ContentType = "application/xml; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
