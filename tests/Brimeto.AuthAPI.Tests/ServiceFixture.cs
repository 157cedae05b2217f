/*
 * Builds the shared test setup. The constructor clears per-user registry keys and config folders,
 * sets up logging, copies the bundled data folder to a fresh temp directory, and starts a
 * licensing server on a free loopback port that the LicensingURL setting then points at. The
 * server writes its mail into an in-memory writer, so SignIn can read the newest token from it to
 * finish a login. Dispose stops everything, deletes the logs and the copy, and clears the registry
 * and configs again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brimeto.AuthAPI;
using Microsoft.Win32;

namespace Brimeto.AuthAPI.Tests
{
    /// <summary> What a plug-in has at start: the logger set up and the licensing service (the stand-in, in-process
    /// on a free port, serving a copy of its data) behind the LicensingURL setting. </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string FreeAppUuid = "4b1d2a6e-3f0c-4c8e-9a51-7d2e8f6b1c01";
        public const string PaidAppUuid = "9c7e5f21-8d34-4a6b-b2f0-3e1a6c9d4e02";
        public const string Email = "jane@example.com";
        private static readonly string[] Products = { "Licensing", "QuickFamily", "NorralinViewer", "NORRALINQuickFamily" };

        private readonly StringWriter _mail = new StringWriter();
        private readonly LicensingServer.LicensingServer _server;

        public ServiceFixture()
        {
            // Clearing first also removes state left by an earlier run that ended before Dispose.
            Clean();
            NORRALINLoggerManager.SetupLogger("Brimeto.AuthAPI.Tests");
            DataDirectory = Path.Combine(Path.GetTempPath(), "brimeto-service-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(OriginalDataDirectory, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's relative path, e.g. data\a\b.json becomes
                // <DataDirectory>\a\b.json.
                string copy = DataDirectory + file.Substring(OriginalDataDirectory.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            ServiceUrl = UnusedUrl();
            _server = new LicensingServer.LicensingServer(ServiceUrl + "/", DataDirectory, _mail);
            _server.Start();
            // Set only after Start, so calls made through this setting find the server running.
            UserStatus.LicensingProduct.SetProductSetting("LicensingURL", ServiceUrl);
        }

        public static string OriginalDataDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public string DataDirectory { get; }
        public string ServiceUrl { get; }

        /// <summary> A URL on this machine where nothing listens </summary>
        public static string UnusedUrl()
        {
            // Port 0 lets the system pick a free port; after Stop nothing listens there, though
            // another process could take it first.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }

        public string MailedToken(string email)
        {
            lock (_mail)
                return Regex.Matches(_mail.ToString(), $"token for {Regex.Escape(email)}: (\\w+)").Cast<Match>().Last().Groups[1].Value;
        }

        public async Task SignIn()
        {
            await UserStatus.Status.RequestToken(Email);
            // RequestToken must run first, since the login uses the token it mailed.
            await UserStatus.Status.AttemptLogin(Email, MailedToken(Email));
        }

        public static void ConfigsFolderGone()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brimeto", "Configs");
            foreach (string uuid in new[] { FreeAppUuid, PaidAppUuid })
                if (Directory.Exists(Path.Combine(folder, uuid)))
                    Directory.Delete(Path.Combine(folder, uuid), true);
        }

        private static void Clean()
        {
            foreach (string product in Products)
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Brimeto\" + product, false);
            ConfigsFolderGone();
        }

        public void Dispose()
        {
            _server.Dispose();
            // The logger is shut down before its folder is deleted.
            NORRALINLoggerManager.Instance.Shutdown();
            if (Directory.Exists(NORRALINLoggerManager.AppLogDir))
                Directory.Delete(NORRALINLoggerManager.AppLogDir, true);
            Directory.Delete(DataDirectory, true);
            Clean();
        }
    }
}
