using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Brimeto.AuthAPI.View;
using Brimeto.Utils;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PropertyChanged;

namespace Brimeto.AuthAPI
{
    /// <summary> The signed-in user, and the client of the Brimeto licensing service </summary>
    [AddINotifyPropertyChangedInterface]
    public class UserStatus : INotifyPropertyChanged
    {
        private static readonly Lazy<Logger> _logger = new(NORRALINLoggerManager.ClassLogger);
        private static Logger Logger => _logger.Value;

        /// <summary> The licensing settings: service address, session, cached status and leases </summary>
        public static RegistryHelper LicensingProduct { get; } = new RegistryHelper("Licensing");

        /// <summary>
        /// Static initialisers run in textual order, and this constructor reads LicensingProduct,
        /// so this line must stay below that property; moved above it, the constructor would find
        /// LicensingProduct null.
        /// </summary>
        public static UserStatus Status { get; } = new UserStatus();

        private const string DefaultLicensingURL = "https://brimeto.com";
        private const string SessionSetting = "Session";
        private const string StatusSetting = "Status";

        /// <summary>
        /// The trailing slash is trimmed because every path starts with "/", so a setting ending in
        /// "/" would otherwise give "//api".
        /// </summary>
        internal static string LicensingURL => (LicensingProduct.GetProductSetting("LicensingURL") ?? DefaultLicensingURL).TrimEnd('/');

        public static string BaseApiURL => LicensingURL + "/api";

        private readonly ObservableCollection<NORRALINApplication> _mutableApps = new();
        private readonly List<LeaseManager> _leaseManagers = new();

        public event PropertyChangedEventHandler PropertyChanged;

        private UserStatus()
        {
            Apps = new ReadOnlyObservableCollection<NORRALINApplication>(_mutableApps);
            OpenSSOUrlCommand = new SimpleRelayCommand(o => OpenSSOUrl((string)o));
            AppNeedHelpCommand = new SimpleRelayCommand(o =>
            {
                var app = o as NORRALINApplication;
                // The fallback is relative, so OpenSSOUrl places it on the service's site in the
                // user's language.
                string url = app != null && app.Urls.ContainsKey("support") ? app.Urls["support"] : $"/{APILangCode}/support/";
                OpenSSOUrlCommand.Execute(url);
            });
            string cachedStatus = LicensingProduct.GetProductSetting(StatusSetting);
            if (cachedStatus != null)
            {
                // Applied as not from the service, so ReadFromRegistry becomes true and
                // HasBeenInitialised stays false until Update reaches the service.
                ApplyStatus(JObject.Parse(cachedStatus), false);
            }
        }

        /// <summary> The user's apps, as the service listed them </summary>
        public ReadOnlyObservableCollection<NORRALINApplication> Apps { get; }

        public bool IsBusy { get; private set; }

        /// <summary> Whether <see cref="Update"/> has reached the service </summary>
        public bool HasBeenInitialised { get; private set; }

        /// <summary> Whether the apps come from the status cached in the registry, not yet from the service </summary>
        public bool ReadFromRegistry { get; private set; }

        /// <summary> Opens a URL (relative: on the service's site) in the browser, signed in when there is a session </summary>
        public SimpleRelayCommand OpenSSOUrlCommand { get; }

        /// <summary> Opens the support page of an app (the parameter) or the generic one </summary>
        public SimpleRelayCommand AppNeedHelpCommand { get; }

        internal string Session
        {
            get => LicensingProduct.GetProductSetting(SessionSetting);
            private set => LicensingProduct.SetProductSetting(SessionSetting, value);
        }

        internal IEnumerable<LeaseManager> LeaseManagers => _leaseManagers;

        public string APILangCode => (Texts.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;

        public string FormURL(string path, bool api)
        {
            return (api ? BaseApiURL : LicensingURL) + path;
        }

        public NORRALINApplication AppFromUUID(string uuid)
        {
            return _mutableApps.FirstOrDefault(app => app.Uuid == uuid);
        }

        /// <summary> Registers a plug-in: its <see cref="LeaseManager"/> gets its application now and on each <see cref="Update"/> </summary>
        public LeaseManager RegisterApp(string uuid, string name, string version, string pubKey)
        {
            var leaseManager = new LeaseManager(uuid, name);
            leaseManager.SetupCommon(name, version, pubKey);
            leaseManager.Application = AppFromUUID(uuid);
            // Application stays null until the service lists this UUID.
            _leaseManagers.Add(leaseManager);
            return leaseManager;
        }

        /// <summary> Fetches the user's status from the service; without an answer, what is there stays </summary>
        public async Task Update()
        {
            IsBusy = true;
            try
            {
                string status;
                using (var wc = new WebClient())
                {
                    status = await wc.DownloadStringTaskAsync(FormURL("/status/", true));
                }
                ApplyStatus(JObject.Parse(status), true);
                // The answer is cached only after it parsed and applied, so a malformed answer
                // never replaces the cached status.
                LicensingProduct.SetProductSetting(StatusSetting, status);
                // ToList takes a snapshot because of the await inside the loop: a RegisterApp call
                // during the await would otherwise change the list while it is enumerated.
                foreach (var leaseManager in _leaseManagers.Where(lm => lm.Application != null).ToList())
                {
                    // Versions compare by number, not text: "1.2" is older than "1.10". When
                    // either version does not parse, or no latest version comes back, the app is
                    // not flagged.
                    leaseManager.Application.AppNeedsUpdate = IsOlder(leaseManager.Version, (await leaseManager.LatestVersion())?.Version);
                }
            }
            catch (WebException wex) when ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logger.Info("The session is not valid: signed out");
                Session = null;
                LicensingProduct.SetProductSetting(StatusSetting, null);
                ApplyStatus(new JObject(), true);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not update the user status");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ApplyStatus(JObject status, bool fromService)
        {
            var listed = new HashSet<string>();
            // A missing or non-array "apps" counts as an empty list and removes every app; entries
            // that are not objects are skipped.
            foreach (JObject jsonApp in (status["apps"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string uuid = (string)jsonApp["uuid"];
                var app = AppFromUUID(uuid);
                if (app == null)
                {
                    app = new NORRALINApplication(uuid);
                    _mutableApps.Add(app);
                }
                app.UpdateFromJson(jsonApp);
                listed.Add(uuid);
            }
            // ToList is needed because apps are removed from the collection being filtered.
            foreach (var app in _mutableApps.Where(app => !listed.Contains(app.Uuid)).ToList())
                _mutableApps.Remove(app);
            // A lease manager whose app is no longer listed gets a null Application.
            foreach (var leaseManager in _leaseManagers)
                leaseManager.Application = AppFromUUID(leaseManager.Uuid);
            // Once true it stays true; the cached status alone never sets it.
            HasBeenInitialised = HasBeenInitialised || fromService;
            ReadFromRegistry = !fromService;
        }

        private static bool IsOlder(string version, string latestVersion)
        {
            return System.Version.TryParse(version, out var current)
                && System.Version.TryParse(latestVersion, out var latest)
                && current < latest;
        }

        /// <summary> Asks the service to mail a sign-in token </summary>
        public async Task<JToken> RequestToken(string email)
        {
            // Unlike AttemptLogin, an unreachable service gives an empty object, not null.
            return await PostForm("/request_token/", new NameValueCollection { { "email", email } }) ?? new JObject();
        }

        /// <summary> Signs in with the mailed token; null when the service can't be reached or gives no JSON object </summary>
        public async Task<JToken> AttemptLogin(string email, string token)
        {
            var answer = await PostForm("/login/", new NameValueCollection { { "email", email }, { "token", token } });
            string session = (string)answer?["session"];
            // Only a non-empty session is stored, and only then is the status fetched.
            if (!string.IsNullOrEmpty(session))
            {
                Session = session;
                await Update();
            }
            return answer;
        }

        /// <summary> Asks the service for a trial of the app; a refusal leaves the app as it was </summary>
        public async Task<JToken> UseTrialForApp(NORRALINApplication app)
        {
            return await PostForm($"/trial/{app.Uuid}/", new NameValueCollection());
        }

        private async Task<JObject> PostForm(string path, NameValueCollection form)
        {
            IsBusy = true;
            try
            {
                using (var wc = new WebClient())
                {
                    byte[] answer = await wc.UploadValuesTaskAsync(FormURL(path, true), form);
                    return JObject.Parse(Encoding.UTF8.GetString(answer));
                }
            }
            catch (Exception ex) when (ex is WebException || ex is JsonReaderException)
            {
                Logger.Warn(ex, "No answer for {Path}", path);
                return null;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OpenSSOUrl(string url)
        {
            // Only a path starting with "/" is placed on the service's site; full URLs are kept.
            if (url.StartsWith("/"))
                url = FormURL(url, false);
            string session = Session;
            if (!string.IsNullOrEmpty(session))
                url += (url.Contains("?") ? "&" : "?") + "sso=" + Uri.EscapeDataString(session);
            Process.Start(url);
        }

        /// <summary> The DialogHost that is o or encloses it; null when none </summary>
        public NORRALINDialogHost GetDialogHost(object o)
        {
            for (var element = o as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (element is DialogHost dialogHost)
                    return new NORRALINDialogHost { DialogHost = dialogHost };
            }
            return null;
        }
    }
}
