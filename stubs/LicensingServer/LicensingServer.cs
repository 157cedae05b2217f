// Stand-in for the Brimeto licensing and sign-in service, which can't be had here. It speaks the service protocol
// that Brimeto.AuthAPI's UserStatus uses (shared GAPS.md), over HttpListener: a sign-in token is made per e-mail and
// "mailed" by writing it to the mail writer (the console), sessions are held in memory, the status is served from
// data/apps.json and the config packs from the zips in data/configs/{uuid}/. Every trial and every licence is refused.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Brimeto.LicensingServer
{
    public class LicensingServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDirectory;
        private readonly TextWriter _mail;
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly Random _random = new Random();

        /// <param name="prefix"> where it listens, as http://127.0.0.1:8080/ </param>
        /// <param name="dataDirectory"> holds apps.json and configs/{uuid}/*.zip </param>
        /// <param name="mail"> where the sign-in tokens are "mailed" </param>
        public LicensingServer(string prefix, string dataDirectory, TextWriter mail)
        {
            _listener.Prefixes.Add(prefix);
            _dataDirectory = dataDirectory;
            _mail = mail;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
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
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                Answer(context.Request, response);
            }
            catch (Exception ex)
            {
                Reply(response, HttpStatusCode.InternalServerError, new JObject { ["error"] = ex.Message });
            }
            finally
            {
                response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (path.Length < 2 || path[0] != "api")
            {
                Reply(response, HttpStatusCode.NotFound, new JObject());
                return;
            }
            bool post = request.HttpMethod == "POST";
            switch (path[1])
            {
                case "request_token" when post:
                    RequestToken(ReadForm(request)["email"]);
                    Reply(response, HttpStatusCode.OK, new JObject { ["generated_token"] = true });
                    return;
                case "login" when post:
                    var form = ReadForm(request);
                    Reply(response, HttpStatusCode.OK, Login(form["email"], form["token"]));
                    return;
                case "trial":
                case "get_auth":
                    Reply(response, HttpStatusCode.Forbidden, new JObject { ["detail"] = "refused" });
                    return;
            }
            if (!IsSignedIn(request))
            {
                Reply(response, HttpStatusCode.Unauthorized, new JObject { ["detail"] = "not signed in" });
                return;
            }
            if (path[1] == "status")
            {
                Reply(response, HttpStatusCode.OK, JObject.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "apps.json"))));
                return;
            }
            if (path[1] == "configs" && path.Length == 3)
            {
                Reply(response, HttpStatusCode.OK, new JObject { ["configs"] = ListConfigs(path[2]) });
                return;
            }
            string zip = path[1] == "configs" && path.Length == 4 ? Path.Combine(ConfigFolder(path[2]), path[3] + ".zip") : null;
            if (zip == null || !File.Exists(zip))
            {
                Reply(response, HttpStatusCode.NotFound, new JObject());
                return;
            }
            byte[] content = File.ReadAllBytes(zip);
            response.ContentType = "application/zip";
            response.OutputStream.Write(content, 0, content.Length);
        }

        private void RequestToken(string email)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string token;
            lock (_random)
                token = new string(Enumerable.Range(0, 8).Select(i => alphabet[_random.Next(alphabet.Length)]).ToArray());
            _tokens[email] = token;
            lock (_mail)
            {
                _mail.WriteLine($"token for {email}: {token}");
                _mail.Flush();
            }
        }

        private JObject Login(string email, string token)
        {
            if (email == null || token == null || !_tokens.TryGetValue(email, out string expected) || expected != token)
                return new JObject { ["invalid_token"] = true };
            _tokens.TryRemove(email, out _);
            string session = Guid.NewGuid().ToString("N");
            _sessions[session] = email;
            return new JObject { ["session"] = session };
        }

        private bool IsSignedIn(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            return authorization.StartsWith("Token ") && _sessions.ContainsKey(authorization.Substring("Token ".Length));
        }

        private JArray ListConfigs(string uuid)
        {
            var configs = new JArray();
            string folder = ConfigFolder(uuid);
            if (!Directory.Exists(folder))
                return configs;
            using (var sha = SHA256.Create())
            {
                foreach (string zip in Directory.GetFiles(folder, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(zip)).Select(b => b.ToString("x2")));
                    configs.Add(new JObject { ["name"] = Path.GetFileNameWithoutExtension(zip), ["version"] = hash });
                }
            }
            return configs;
        }

        private string ConfigFolder(string uuid)
        {
            return Path.Combine(_dataDirectory, "configs", uuid);
        }

        private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, JObject body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body.ToString());
            response.StatusCode = (int)status;
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
