/*
 * Drives each job of Brimeto.AuthAPI end to end (sign-in, licence display, licence checks, update
 * channels, config packs, trials, help entries, logging, ZwCAD registration and stored counters)
 * and checks what lands in UserStatus.Status, the registry and the disk. Every test works on the
 * one UserStatus.Status, and the service address it uses is the LicensingURL registry setting.
 * WithServiceAt points that setting elsewhere for one action and restores the fixture's address in
 * a finally block. Most tests call _service.SignIn first so they start signed in. Tests that
 * change shared data (apps.json, a config zip, registry keys) put it back before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Brimeto.AuthAPI.View;
using Brimeto.Utils;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimeto.AuthAPI.Tests.ServiceFixture;

namespace Brimeto.AuthAPI.Tests
{
    /// <summary> Each job of the library, as a plug-in uses it, against the stand-in service. One class: the tests
    /// share UserStatus.Status and the registry, so they run one at a time. </summary>
    public class JobTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// A lease stored under /{uuid}/Lease with status 200. Offline, CheckLicense still answers
        /// NoAuth for it and keeps it, whereas a stored status of 409 gives Outdated.
        /// </summary>
        private const string StoredLease = "{\"status\": 200, \"lease_proof\": \"eyJhbGciOiJSUzUxMiJ9.e30.c2ln\"}";
        private readonly ServiceFixture _service;

        public JobTests(ServiceFixture service)
        {
            _service = service;
        }

        private static UserStatus Status => UserStatus.Status;

        /// <summary>
        /// Each call adds a new LeaseManager. RegisterApp never removes earlier ones, so they pile
        /// up in UserStatus.Status across tests, and every later Update goes through all of them in
        /// registration order.
        /// </summary>
        private static LeaseManager RegisterPaidApp(string version = "2.3.1")
        {
            return Status.RegisterApp(PaidAppUuid, "QuickFamily", version, null);
        }

        /// <summary>
        /// The tests that use this expect every request to the address from UnusedUrl() to fail,
        /// which leaves the cached state in place.
        /// </summary>
        private Task WithServiceUnreachable(Func<Task> action)
        {
            return WithServiceAt(UnusedUrl(), action);
        }

        /// <summary> The service address on a server of this machine (a proxy, say) that answers each request with a page, not JSON </summary>
        private async Task WithServiceAnsweringAPage(Func<Task> action)
        {
            string url = UnusedUrl();
            using (var listener = new HttpListener())
            {
                // An HttpListener prefix must end with '/', while the service address passed on
                // has none. UserStatus would trim a trailing slash anyway.
                listener.Prefixes.Add(url + "/");
                listener.Start();
                // The loop has no exit of its own: it ends when disposing the listener makes
                // GetContextAsync throw.
                _ = Task.Run(async () =>
                {
                    // A 200 answer holding HTML lets WebClient succeed. PostForm then gets a
                    // JsonReaderException from JObject.Parse and returns null, and Update's
                    // general catch only logs, so the cached apps stay.
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>Maintenance</body></html>");
                    while (true)
                    {
                        var response = (await listener.GetContextAsync()).Response;
                        response.OutputStream.Write(page, 0, page.Length);
                        response.Close();
                    }
                });
                await WithServiceAt(url, action);
            }
        }

        private async Task WithServiceAt(string url, Func<Task> action)
        {
            // LicensingURL is read from the registry on every request, so this one write redirects
            // all later requests of UserStatus without recreating it.
            UserStatus.LicensingProduct.SetProductSetting("LicensingURL", url);
            try
            {
                await action();
            }
            finally
            {
                // Restored in finally because every later test expects the fixture's address, even
                // when the action throws.
                UserStatus.LicensingProduct.SetProductSetting("LicensingURL", _service.ServiceUrl);
            }
        }

        [Fact]
        public async Task SignInWithTheMailedTokenFillsTheAppsAndAWrongTokenOrAPageForAnAnswerChangesNothing()
        {
            await _service.SignIn();
            // Replacing the valid session with an unknown one makes the status request fail with
            // 401. Update then clears the session, deletes the cached Status setting and, through
            // ApplyStatus on an empty object, removes every app.
            UserStatus.LicensingProduct.SetProductSetting("Session", "forgotten");
            await Status.Update();
            Assert.Null(UserStatus.LicensingProduct.GetProductSetting("Session"));
            Assert.Empty(Status.Apps);

            // The server answers generated_token true for any e-mail, signed in or not.
            Assert.True((bool)(await Status.RequestToken(Email))["generated_token"]);
            // A wrong token yields invalid_token and no session field. AttemptLogin therefore
            // neither stores a session nor calls Update, and Apps stays empty.
            var refused = await Status.AttemptLogin(Email, "WRONG123");
            Assert.True((bool)refused["invalid_token"]);
            Assert.Null(UserStatus.LicensingProduct.GetProductSetting("Session"));
            Assert.Empty(Status.Apps);

            // With the right token, AttemptLogin stores the session and calls Update, which adds
            // the apps of apps.json in the order that file lists them. The server drops a token
            // once it is used.
            var answer = await Status.AttemptLogin(Email, _service.MailedToken(Email));
            Assert.False(answer["session"].IsNullOrEmpty());
            Assert.Equal(new[] { "NorralinViewer", "QuickFamily" }, Status.Apps.Select(app => app.Name));
            Assert.True(Status.HasBeenInitialised);
            Assert.False(Status.ReadFromRegistry);
            Assert.Equal(_service.ServiceUrl + "/api/status/", Status.FormURL("/status/", true));

            // Against an HTML answer, RequestToken gets null and falls back to an empty object,
            // and AttemptLogin returns that null. Update fails to parse, so both the two apps in
            // memory and the two in the cached Status setting survive.
            await WithServiceAnsweringAPage(async () =>
            {
                Assert.True((await Status.RequestToken(Email))["generated_token"].IsNullOrEmpty());
                Assert.Null(await Status.AttemptLogin(Email, "ANY12345"));
                await Status.Update();
            });
            Assert.Equal(2, Status.Apps.Count);
            Assert.Equal(2, JObject.Parse(UserStatus.LicensingProduct.GetProductSetting("Status"))["apps"].Count());
        }

        [Fact]
        public async Task AppsShowTheirLicenceStateFromTheStatus()
        {
            await _service.SignIn();
            // The two extra hours keep the expected count of 5 days left from slipping while the
            // test runs.
            DateTime trialEnd = DateTime.Now.AddDays(5).AddHours(2);
            // One app for each display case: free pricing, an active trial, and subscriptions
            // ending in 30, 90 and -10 days. Subscribed gives "open" a second subscription whose
            // last is false, and the test expects that to mean no end date: DaysLeft 999.
            var apps = new JArray(
                new JObject { ["uuid"] = "free", ["name"] = "Free", ["pricing"] = new JObject { ["scheme"] = "free" }, ["may_use"] = true },
                new JObject
                {
                    ["uuid"] = "trial", ["name"] = "Trial", ["may_use"] = true, ["urls"] = new JObject { ["icon"] = "/static/trial.png" },
                    ["trial"] = new JObject { ["active"] = true, ["available"] = false, ["expiry"] = trialEnd },
                },
                Subscribed("open", true, DateTime.Now.AddDays(30), false),
                Subscribed("half", true, DateTime.Now.AddDays(90).AddHours(2)),
                Subscribed("expired", false, DateTime.Now.AddDays(-10)));
            string appsFile = Path.Combine(_service.DataDirectory, "apps.json");
            string original = File.ReadAllText(appsFile);
            // apps.json holds these five apps only around this one Update and is restored in
            // finally. Status keeps the five in memory until the next Update replaces them.
            File.WriteAllText(appsFile, new JObject { ["apps"] = apps }.ToString());
            try
            {
                await Status.Update();
            }
            finally
            {
                File.WriteAllText(appsFile, original);
            }

            var free = Status.AppFromUUID("free");
            Assert.Equal(ApplicationGUIStatus.FreeApp, free.GUIStatus);
            // An app without an icon URL is expected to get /static/icons/{Name}.png on the
            // service's host over https, whatever scheme LicensingURL has.
            Assert.Equal($"https://{new Uri(_service.ServiceUrl).Authority}/static/icons/Free.png", free.LogoUrl);

            var trial = Status.AppFromUUID("trial");
            // Five whole days left shows as a numbered icon with UseNumber progress.
            Assert.Equal((5, ApplicationGUIStatus.Trial, LicenseProgressStatus.UseNumber, PackIconKind.Number5Circle),
                (trial.DaysLeft, trial.GUIStatus, trial.Progress, trial.GUIStatusIcon));
            Assert.Equal("Your trial ends in 5 days", trial.LicenseStateTrialToolTip);
            Assert.Equal($"Licensed until {trialEnd:yyyy-MM-dd}", trial.LicenseStateLicensedToolTip);
            Assert.Equal($"https://{new Uri(_service.ServiceUrl).Authority}/static/trial.png", trial.LogoUrl);

            var open = Status.AppFromUUID("open");
            Assert.Equal((999, ApplicationGUIStatus.Licensed, LicenseProgressStatus.Slice, PackIconKind.InfinityCircle),
                (open.DaysLeft, open.GUIStatus, open.Progress, open.GUIStatusIcon));
            Assert.Equal("Licensed without end date", open.LicenseStateLicensedToolTip);

            var half = Status.AppFromUUID("half");
            // Ninety days shows a circle slice instead of a number.
            Assert.Equal((90, PackIconKind.CircleSlice4), (half.DaysLeft, half.GUIStatusIcon));

            var expired = Status.AppFromUUID("expired");
            // may_use false with an ended subscription gives DaysLeft -1, the Unlicensed state and
            // the "unknown time" tooltip.
            Assert.Equal((-1, ApplicationGUIStatus.Unlicensed, LicenseProgressStatus.GetInTouch, PackIconKind.ExclamationCircleOutline),
                (expired.DaysLeft, expired.GUIStatus, expired.Progress, expired.GUIStatusIcon));
            Assert.Equal("Your trial has expired", expired.LicenseStateTrialToolTip);
            Assert.Equal("Licensed for an unknown time", expired.LicenseStateLicensedToolTip);
        }

        private static JObject Subscribed(string uuid, bool mayUse, params object[] lasts)
        {
            // Each value in lasts becomes one subscription's "last" field: a DateTime serialises
            // as a date, false as a boolean.
            var subscriptions = new JArray(lasts.Select(last => new JObject { ["last"] = JToken.FromObject(last) }));
            return new JObject { ["uuid"] = uuid, ["name"] = uuid, ["may_use"] = mayUse, ["subscriptions"] = new JObject { ["subscriptions"] = subscriptions } };
        }

        [Fact]
        public async Task LicenceCheckIsRefusedByTheServiceAndWithoutItFallsBackToTheStoredLease()
        {
            await _service.SignIn();
            var leaseManager = RegisterPaidApp();
            string leasePath = $"/{PaidAppUuid}/Lease";
            UserStatus.LicensingProduct.SetProductSetting(leasePath, StoredLease);

            // The service refuses the licence request, so CheckLicense answers NoAuth, marks the
            // licence as checked and deletes the stored lease.
            Assert.Equal(LeaseState.NoAuth, await leaseManager.CheckLicense());
            Assert.True(leaseManager.LicenseChecked);
            Assert.Null(UserStatus.LicensingProduct.GetProductSetting(leasePath));

            await WithServiceUnreachable(async () =>
            {
                UserStatus.LicensingProduct.SetProductSetting(leasePath, StoredLease);
                // Without the service, the stored lease is kept rather than deleted, and the apps
                // stay as the last status listed them.
                Assert.Equal(LeaseState.NoAuth, await leaseManager.CheckLicense());
                Assert.Equal(StoredLease, UserStatus.LicensingProduct.GetProductSetting(leasePath));
                Assert.Equal(2, Status.Apps.Count);

                UserStatus.LicensingProduct.SetProductSetting(leasePath, "{\"status\": 409}");
                Assert.Equal(LeaseState.Outdated, await leaseManager.CheckLicense());
            });
            // Not in finally: a failing assertion above leaves the lease setting behind.
            UserStatus.LicensingProduct.SetProductSetting(leasePath, null);
        }

        [Fact]
        public async Task LatestVersionFollowsTheBetaChannelAndOlderRegisteredVersionsNeedAnUpdate()
        {
            await _service.SignIn();
            var app = Status.AppFromUUID(PaidAppUuid);
            var older = RegisterPaidApp("2.3.0");
            // Update asks LatestVersion of each lease manager that has an app, and marks the app
            // only when both versions parse and the registered one is older. Here 2.3.0 < 2.3.1 on
            // the stable channel.
            await Status.Update();
            Assert.True(app.AppNeedsUpdate);
            Assert.Equal(ApplicationGUIStatus.AppNeedsUpdate, app.GUIStatus);
            var latest = await older.LatestVersion();
            Assert.Equal(("2.3.1", false), (latest.Version, latest.Beta));

            try
            {
                // The setter writes UpdateChannel = beta under the product key named after the app
                // (QuickFamily), and LatestVersion follows it to 2.4.0 beta.
                app.OnBetaChannel = true;
                Assert.Equal("beta", new RegistryHelper("QuickFamily").GetProductSetting("UpdateChannel"));
                latest = await older.LatestVersion();
                Assert.Equal(("2.4.0", true), (latest.Version, latest.Beta));

                // Every lease manager of this app shares one NORRALINApplication, and Update sets
                // AppNeedsUpdate for each in turn, so the last one registered decides. 2.4.0 is
                // not older than 2.4.0, and "dev" fails Version.TryParse, so IsOlder is false both
                // times.
                RegisterPaidApp("2.4.0");
                await Status.Update();
                Assert.False(app.AppNeedsUpdate);
                RegisterPaidApp("dev");
                await Status.Update();
                Assert.False(app.AppNeedsUpdate);
            }
            finally
            {
                // Reset in finally. The assertion below expects this to delete the UpdateChannel
                // setting, not write "stable".
                app.OnBetaChannel = false;
            }
            Assert.Null(new RegistryHelper("QuickFamily").GetProductSetting("UpdateChannel"));
        }

        [Fact]
        public async Task ConfigPacksAreDownloadedReplacedRemovedAndKeptWithoutTheService()
        {
            ConfigsFolderGone();
            await _service.SignIn();
            var app = Status.AppFromUUID(PaidAppUuid);
            string settingsFile = Path.Combine(app.SpecificAppConfigFolder("Standard"), "settings.json");
            string zip = Path.Combine(_service.DataDirectory, "configs", PaidAppUuid, "Standard.zip");

            // A snapshot of the temp folder, to check that syncing leaves no downloaded file
            // behind.
            var tempFiles = Directory.GetFiles(Path.GetTempPath());
            var configs = await app.SyncConfigs();
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
            // The server lists a pack's version as the SHA-256 hex of its zip's bytes, so
            // rewriting the zip below gives a new version.
            string firstVersion = Assert.Single(configs, config => config.Key == "Standard").Value;
            Assert.Contains("\"mm\"", File.ReadAllText(settingsFile));

            File.Delete(zip);
            // The new pack holds only settings.json with inch units, and the test expects no
            // Families folder in the pack's folder after the sync.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("settings.json").Open()))
                writer.Write("{ \"units\": \"in\" }");
            configs = await app.SyncConfigs();
            Assert.NotEqual(firstVersion, configs["Standard"]);
            Assert.Contains("\"in\"", File.ReadAllText(settingsFile));
            Assert.False(Directory.Exists(Path.Combine(app.SpecificAppConfigFolder("Standard"), "Families")));

            Dictionary<string, string> offline = null;
            // Offline, SyncConfigs is expected to return the versions already installed, equal to
            // the last online result.
            await WithServiceUnreachable(async () => offline = await app.SyncConfigs());
            Assert.Equal(configs, offline);

            File.Delete(zip);
            // With the zip gone the server lists no packs, so the sync removes the pack's folder
            // and its version file. The original zip is copied back afterwards, outside any
            // finally.
            Assert.Empty(await app.SyncConfigs());
            Assert.False(Directory.Exists(app.SpecificAppConfigFolder("Standard")));
            Assert.False(File.Exists(app.SpecificAppConfigVersionFile("Standard")));
            File.Copy(Path.Combine(OriginalDataDirectory, "configs", PaidAppUuid, "Standard.zip"), zip);
        }

        [Fact]
        public async Task StartingATrialThatTheServiceRefusesLeavesItAvailable()
        {
            await _service.SignIn();
            // The server answers every trial request with 403, so the flow must end back at
            // Available with no trial started.
            var model = new TrialFlowModel { Application = Status.AppFromUUID(PaidAppUuid) };
            Assert.Equal(TrialFlowState.Available, model.Status);
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
            // PropertyChanged handler.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            model.PropertyChanged += (sender, e) =>
            {
                // Only a Status change seen while UserStatus is not busy counts as the end.
                // PostForm keeps IsBusy true for the whole request.
                if (e.PropertyName == nameof(TrialFlowModel.Status) && !Status.IsBusy)
                    finished.TrySetResult(true);
            };

            model.StartTrialCommand.Execute(null);
            // Fails after 20 seconds instead of hanging when the flow never reports its end.
            Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Equal(TrialFlowState.Available, model.Status);
            Assert.False(model.Application.IsTrial);
            Assert.Equal("A free trial of QuickFamily is available", model.TrialAvailable);
        }

        [Fact]
        public void HelpEntriesAreTheGenericOnesThenTheCustomAndTheActiveOne()
        {
            var leaseManager = RegisterPaidApp();
            // A new lease manager starts with the two generic entries, and Help is the active one.
            Assert.Equal(new[] { "Need help?", "Documentation" }, leaseManager.AppHelpEntries.Select(help => help.Title));
            Assert.Equal((PackIconKind.HelpCircleOutline, "Help"), (leaseManager.ActiveAppHelp.Icon, leaseManager.ActiveAppHelp.Title));

            var video = new AppHelpEntry { Title = "Video" };
            var tour = new AppHelpEntry { Title = "Tour" };
            // The custom entries and then the active one are appended after the generic two, and
            // the active entry is returned.
            Assert.Same(tour, leaseManager.ResetAppHelpEntries(new[] { video }, tour));
            Assert.Equal(new[] { "Need help?", "Documentation", "Video", "Tour" }, leaseManager.AppHelpEntries.Select(help => help.Title));

            // Without arguments it goes back to the generic entries and the default Help.
            leaseManager.ResetAppHelpEntries();
            Assert.Equal(new[] { "Need help?", "Documentation" }, leaseManager.AppHelpEntries.Select(help => help.Title));
            Assert.Equal("Help", leaseManager.ActiveAppHelp.Title);
        }

        [Fact]
        public void LogLinesGoToTheAppsLogFileBelowItsHeader()
        {
            NORRALINApplication.Logger.Info("A line for the logging test");
            // Flushes buffered lines so that the file read below already holds the new one.
            NORRALINLoggerManager.Instance.Flush();

            // Takes the most recently written matching file, since earlier runs may have left
            // others in the log folder.
            string logFile = Directory.GetFiles(NORRALINLoggerManager.AppLogDir, "Brimeto.AuthAPI.Tests_*.log").OrderBy(File.GetLastWriteTimeUtc).Last();
            string log;
            // FileShare.ReadWrite | FileShare.Delete lets the file be opened while the logger
            // still holds it open for writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                log = reader.ReadToEnd();
            Assert.StartsWith("*****", log);
            Assert.Contains("Begin logging for Brimeto.AuthAPI.Tests: Brimeto.AuthAPI, Version=", log);
            Assert.Contains("|INFO|", log);
            Assert.Contains("A line for the logging test", log);
        }

        [Fact]
        public async Task LicenceCheckRegistersTheZwCADPluginsFoundInTheBundle()
        {
            await _service.SignIn();
            // Remembers whether ZWSOFT existed, so that cleanup deletes the whole ZWSOFT key only
            // when the test created it, and otherwise only its own keys.
            bool hadZwSoft = Registry.CurrentUser.OpenSubKey(@"Software\ZWSOFT") != null;
            const string zwcad = @"Software\ZWSOFT\ZWCAD\brimetotest";
            // Two ZwCAD installs: brimetotest, which matches the bundle folder zwcadbrimetotest,
            // and brimetotestold, which has no folder and must get no LOADER.
            Registry.CurrentUser.CreateSubKey(zwcad + @"\en-US").Dispose();
            Registry.CurrentUser.CreateSubKey(zwcad + @"old\en-US").Dispose();
            var leaseManager = RegisterPaidApp();
            string dll = Path.Combine(leaseManager.BundleDirectory, "Contents", "Windows", "zwcadbrimetotest", "QuickFamily.ZwCAD.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            // An empty dll is enough, because the registration only records its path.
            File.WriteAllText(dll, "");
            try
            {
                await leaseManager.CheckLicense();

                using (var key = Registry.CurrentUser.OpenSubKey(zwcad + @"\en-US\Applications\QuickFamily"))
                {
                    Assert.Equal(2, key.GetValue("LOADCTRLS"));
                    Assert.Equal(1, key.GetValue("MANAGED"));
                    Assert.Equal("QuickFamily for Revit and ZwCAD", key.GetValue("DESCRIPTION"));
                    Assert.Equal(dll, key.GetValue("LOADER"));
                }
                using (var key = Registry.CurrentUser.OpenSubKey(zwcad + @"old\en-US\Applications\QuickFamily"))
                    Assert.Null(key?.GetValue("LOADER"));
            }
            finally
            {
                Directory.Delete(leaseManager.BundleDirectory, true);
                // Passing false makes the deletes quiet when the key is already gone, which
                // happens to brimetotestold once the whole ZWSOFT key has been deleted.
                Registry.CurrentUser.DeleteSubKeyTree(hadZwSoft ? zwcad : @"Software\ZWSOFT", false);
                Registry.CurrentUser.DeleteSubKeyTree(zwcad + "old", false);
            }
        }

        [Fact]
        public void InstalledVersionAndLocalCountersPersist()
        {
            var leaseManager = RegisterPaidApp();
            // These values are stored in the registry, so a second LeaseManager for the same app
            // reads them back.
            leaseManager.InstalledVersion = "2.3.1";
            leaseManager.LocalExecutions += 2;
            leaseManager.LocalFilesProcessed = 7;

            var again = RegisterPaidApp();
            Assert.Equal(("2.3.1", 2, 7), (again.InstalledVersion, again.LocalExecutions, again.LocalFilesProcessed));

            // InstalledVersion is read from the NORRALINQuickFamily product key on each get, so a
            // write made outside the lease manager shows at once.
            new RegistryHelper("NORRALINQuickFamily").SetProductSetting("InstalledVersion", "1.9.0");
            Assert.Equal("1.9.0", again.InstalledVersion);
            // A counter that doesn't parse as a number reads 0.
            again.Settings.SetProductSetting("LocalExecutions", "many");
            Assert.Equal(0, again.LocalExecutions);
        }
    }
}
