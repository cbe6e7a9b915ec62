// Stand-in for the book server: answers the reader's checksummed JSON requests over HTTP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zlib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeVia.IotaReader.Common;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace BookServer
{
    public class BookServer
    {
        private readonly string _salt;
        private readonly string _latestVersion;
        private readonly HttpListener _listener = new HttpListener();
        private readonly MD5ChecksumProvider _checksum = new MD5ChecksumProvider();
        private readonly CryptoProvider _crypto = new CryptoProvider(null);
        private readonly KeyStore _keys;
        private readonly List<User> _users;
        private readonly JToken _productTypes;
        private readonly JArray _folders;
        private readonly JArray _processes;
        private readonly Dictionary<int, JObject> _items = new Dictionary<int, JObject>();
        private readonly Dictionary<int, string> _sources = new Dictionary<int, string>();
        private readonly ConcurrentDictionary<string, User> _sessions = new ConcurrentDictionary<string, User>();
        private readonly Dictionary<string, Func<JObject, Reply>> _openActions;
        private readonly Dictionary<string, Func<JObject, User, Reply>> _userActions;

        public BookServer(string dataFolder, int port, string salt, string latestVersion)
        {
            _salt = salt;
            _latestVersion = latestVersion;
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _keys = new KeyStore(Path.Combine(dataFolder, "keys"));
            _users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(Path.Combine(dataFolder, "users.json")));

            // Folders and items name their type and folder by id; the answers carry the whole objects.
            var catalog = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Path.Combine(dataFolder, "catalog.json")),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            _productTypes = catalog["ProductTypes"];
            var types = _productTypes.ToDictionary(t => (int)t["Id"]);
            _folders = new JArray(catalog["Folders"].Select(f =>
                new JObject { { "Id", f["Id"] }, { "Name", f["Name"] }, { "Type", types[(int)f["Type"]] } }));
            var folders = _folders.ToDictionary(f => (int)f["Id"]);
            foreach (JObject item in catalog["Items"])
            {
                var id = (int)item["Id"];
                var folder = folders[(int)item["Folder"]];
                _sources[id] = Path.Combine(dataFolder, "books", (string)item["Source"]);
                item.Remove("Source");
                item["Folder"] = folder;
                item["Type"] = folder["Type"];
                _items[id] = item;
            }
            _processes = new JArray(catalog["Processes"].Select((p, i) => new JObject { { "Id", i + 1 }, { "Name", p } }));

            _openActions = new Dictionary<string, Func<JObject, Reply>>
            {
                { "login", Login },
                { "cover", Cover },
                { "processes", body => Reply.Json(_processes) }
            };
            _userActions = new Dictionary<string, Func<JObject, User, Reply>>
            {
                { "producttypes", (body, user) => Reply.Json(_productTypes) },
                { "folders", (body, user) => Reply.Json(_folders) },
                { "library", (body, user) => Reply.Json(new JArray(user.Items.Where(_items.ContainsKey).Select(id => _items[id]))) },
                { "download", Download },
                { "privatekey", PrivateKey },
                { "logout", Logout },
                { "version", (body, user) => Reply.Text(_latestVersion) }
            };
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = Answer(context.Request);
            }
            catch (JsonReaderException)
            {
                reply = Reply.Empty(400);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                reply = Reply.Empty(500);
            }
            var response = context.Response;
            try
            {
                response.StatusCode = reply.Status;
                if (reply.ContentType != null)
                    response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private Reply Answer(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            if (request.QueryString["checksum"] != _checksum.Compute(body + _salt))
                return Reply.Empty(403);

            var json = JObject.Parse(body);
            var action = request.Url.AbsolutePath.Trim('/');
            if (_openActions.TryGetValue(action, out var open))
                return open(json);
            if (!_userActions.TryGetValue(action, out var guarded))
                return Reply.Empty(404);
            var token = (string)json["token"];
            return token != null && _sessions.TryGetValue(token, out var user) ? guarded(json, user) : Reply.Empty(401);
        }

        private Reply Login(JObject body)
        {
            var user = _users.FirstOrDefault(u => u.Username == (string)body["username"] && u.Password == (string)body["password"]);
            if (user == null)
                return Reply.Empty(401);
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = user;
            return Reply.Json(new JObject { { "token", token }, { "userId", user.UserId } });
        }

        private Reply Cover(JObject body)
        {
            var id = (int?)body["id"] ?? 0;
            return _sources.TryGetValue(id, out var source)
                ? Reply.Data(File.ReadAllBytes(Path.Combine(source, "images", "cover.jpg")), "image/jpeg")
                : Reply.Empty(404);
        }

        /// <summary>
        /// A zip built from the item's sources: chapters and notes compressed and encrypted with the
        /// book's key, that key encrypted for the user, everything else as is.
        /// </summary>
        private Reply Download(JObject body, User user)
        {
            var id = (int?)body["id"] ?? 0;
            if (!_sources.TryGetValue(id, out var source))
                return Reply.Empty(404);
            if (!user.Items.Contains(id))
                return Reply.Empty(403);

            var bookKey = _keys.BookKey(id);
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (var path in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                    {
                        var name = path.Substring(source.Length + 1).Replace('\\', '/');
                        var data = File.ReadAllBytes(path);
                        var encrypted = Path.GetExtension(name) == ".html" && !Path.GetFileName(name).Contains("cover");
                        AddEntry(zip, name, encrypted ? _crypto.Encrypt(ZlibStream.CompressBuffer(data), bookKey) : data);
                    }
                    AddEntry(zip, "key", _keys.EncryptForUser(user.UserId, bookKey));
                }
                return Reply.Data(buffer.ToArray(), "application/zip");
            }
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] data)
        {
            using (var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                stream.Write(data, 0, data.Length);
        }

        private Reply PrivateKey(JObject body, User user)
        {
            var key = Encoding.UTF8.GetBytes(_keys.UserKey(user.UserId));
            return Reply.Data(_crypto.Encrypt(key, Encoding.UTF8.GetBytes(user.Password)), "application/octet-stream");
        }

        private Reply Logout(JObject body, User user)
        {
            _sessions.TryRemove((string)body["token"], out _);
            return Reply.Empty(200);
        }
    }
}
