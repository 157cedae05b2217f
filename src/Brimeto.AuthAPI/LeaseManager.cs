/*
 * Tracks one product's licence lease. The constructor and SetupCommon seed the name, version,
 * registry settings, help entries and an optional RSA public key from JWK-style JSON. CheckLicense
 * then downloads a fresh lease, falls back to the stored one when nothing new arrives, verifies
 * its RS512-signed proof against that key, and fills Client, capabilities and LeaseState. The
 * lease text lives in the licensing product's settings rather than a field, so it persists between
 * runs. The file also holds an NLog renderer and factory for per-app log files, and a thread-aware
 * wrapper around a dialog host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Jose;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using NLog;
using PropertyChanged;
using Brimeto.Utils;
using Brimeto.AuthAPI.View;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Observable state for one product's lease; SetupCommon rebuilds the generic help entries, the
    /// capability view and the key each time it runs.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class LeaseManager : INotifyPropertyChanged
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _name;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _client;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _uuid;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _version;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LeaseState _leaseState;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _licenseChecked = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private NORRALINApplication _application;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AppHelpEntry _activeHelp;

        /// <summary>
        /// Backing list for the help menu; AppHelpEntries wraps this same instance read-only, so it
        /// is edited in place and never replaced.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObservableCollection<AppHelpEntry> _mutableAppHelpEntries = new ObservableCollection<AppHelpEntry>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReadOnlyObservableCollection<AppHelpEntry> _appHelpEntries;

        /// <summary>
        /// Entries every reset keeps; ResetAppHelpEntries uses Contains on this list to tell
        /// generic entries from custom ones.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<AppHelpEntry> _genericAppHelpEntries = new List<AppHelpEntry>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get => _name; private set { if (!System.String.Equals(_name, value, StringComparison.Ordinal)) { _name = value; } } }
        public string Client { get => _client; private set { if (!System.String.Equals(_client, value, StringComparison.Ordinal)) { _client = value; } } }
        public string Uuid { get => _uuid; private set { if (!System.String.Equals(_uuid, value, StringComparison.Ordinal)) { _uuid = value; } } }
        public string Version { get => _version; private set { if (!System.String.Equals(_version, value, StringComparison.Ordinal)) { _version = value; } } }
        public LeaseState LeaseState { get => _leaseState; private set { if (!Equals(_leaseState, value)) { _leaseState = value; } } }
        /// <summary>
        /// Becomes true only at the end of CheckLicense; WindowTitle shows the client and trial
        /// state only after that.
        /// </summary>
        public bool LicenseChecked { get => _licenseChecked; protected set { if (_licenseChecked != value) { _licenseChecked = value; } } }
        public NORRALINApplication Application { get => _application; internal set { if (!Equals(_application, value)) { _application = value; } } }
        public AppHelpEntry ActiveAppHelp { get => _activeHelp; set { if (!Equals(_activeHelp, value)) { _activeHelp = value; } } }
        public ObservableCollection<AppHelpEntry> MutableAppHelpEntries { get => _mutableAppHelpEntries; private set { if (!Equals(_mutableAppHelpEntries, value)) { _mutableAppHelpEntries = value; } } }
        public ReadOnlyObservableCollection<AppHelpEntry> AppHelpEntries { get => _appHelpEntries; private set { if (!Equals(_appHelpEntries, value)) { _appHelpEntries = value; } } }
        private List<AppHelpEntry> GenericAppHelpEntries { get => _genericAppHelpEntries; set { if (!Equals(_genericAppHelpEntries, value)) { _genericAppHelpEntries = value; } } }

        /// <summary>
        /// Brings the mutable list back to the generic entries in place, so bound views see single
        /// removals and additions, then appends customs and the active entry. Example: with
        /// generics [A,B] and list [A,X], X is removed and B appended, giving [A,B]; customs [C]
        /// and active D then give [A,B,C,D]. Customs are added without a duplicate check. Returns
        /// the active entry.
        /// </summary>
        public AppHelpEntry ResetAppHelpEntries(IEnumerable<AppHelpEntry> customAppHelpEntries = null, AppHelpEntry activeHelpEntry = null)
        {
            // ToArray snapshots the matches first, because removing from the collection while the
            // query still enumerates it would throw.
            foreach (var help in MutableAppHelpEntries.Where(h => !GenericAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Remove(help);
            }
            foreach (var help in GenericAppHelpEntries.Where(h => !MutableAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Add(help);
            }
            if (customAppHelpEntries != null)
            {
                foreach (var help in customAppHelpEntries)
                {
                    MutableAppHelpEntries.Add(help);
                }
            }
            // The active entry is added only if customs or generics do not already hold it.
            if (activeHelpEntry != null && !MutableAppHelpEntries.Contains(activeHelpEntry))
            {
                MutableAppHelpEntries.Add(activeHelpEntry);
            }
            // With no active entry, a new default help entry is made on each call and is not put
            // into the list.
            ActiveAppHelp = activeHelpEntry ?? new AppHelpEntry { Icon = PackIconKind.HelpCircleOutline, Title = Texts.Help };
            return ActiveAppHelp;
        }

        /// <summary>
        /// Capability name-to-value map from the last accepted lease; CheckLicense clears and
        /// refills it in place, so CapabilityChecks, which wraps the same instance, stays current.
        /// </summary>
        private Dictionary<string, string> _mutableCapabilityChecks = new Dictionary<string, string>();
        private ReadOnlyDictionary<string, string> _capabilityChecks;
        private Dictionary<string, string> MutableCapabilityChecks { get => _mutableCapabilityChecks; set { if (!Equals(_mutableCapabilityChecks, value)) { _mutableCapabilityChecks = value; } } }
        public ReadOnlyDictionary<string, string> CapabilityChecks { get => _capabilityChecks; private set { if (!Equals(_capabilityChecks, value)) { _capabilityChecks = value; } } }

        public string PubKeyString { get => _pubKeyString; private set { if (!System.String.Equals(_pubKeyString, value, StringComparison.Ordinal)) { _pubKeyString = value; } } }
        private RSACryptoServiceProvider PubKey { get => _pubKey; set { if (!Equals(_pubKey, value)) { _pubKey = value; } } }
        private JObject PubKeyObject { get => _pubKeyObj; set { if (!Equals(_pubKeyObj, value)) { _pubKeyObj = value; } } }

        [Obsolete("WindowTitle is deprecated in lieu of newer WPF interfaces")]
        public string WindowTitle
        {
            get
            {
                if (LicenseChecked)
                {
                    // For Name Foo, Version 1.2, a trial lease and client C this gives "Foo v1.2
                    // TRIAL for C".
                    return $"{Name} v{Version}{(LeaseState == LeaseState.Trial ? " TRIAL" : "")} for {Client}";
                }
                return $"{Name} v{Version}";
            }
        }

        public override string ToString()
        {
            return Name + " v" + Version;
        }

        /// <summary>
        /// Starts with an empty version and no key. A status-200 lease then fails verification and
        /// ends as NoAuth unless SetupCommon is called again with a key.
        /// </summary>
        internal LeaseManager(string uuid, string name)
        {
            Uuid = uuid;
            SetupCommon(name, "", null);
        }

        /// <summary>
        /// May run again to re-seed the manager: it resets Client, LeaseState and Settings and
        /// rebuilds the generic help entries. Failures while building help entries are swallowed so
        /// the rest of the setup still runs.
        /// </summary>
        internal void SetupCommon(string name, string version, string pubKey)
        {
            // AppHelpEntries
            try
            {
                // The read-only wrapper is created once and kept across calls, so bindings to
                // AppHelpEntries stay valid.
                if (AppHelpEntries == null) AppHelpEntries = new ReadOnlyObservableCollection<AppHelpEntry>(MutableAppHelpEntries);
                GenericAppHelpEntries.Clear();
                // Each action reads Application and Name when clicked, not now, so it uses
                // whatever values are set later.
                GenericAppHelpEntries.Add(new AppHelpEntry
                {
                    Icon = PackIconKind.LifebuoyCircle,
                    ToolTip = Texts.NeedHelpToolTip,
                    Title = Texts.NeedHelp,
                    Action = () => UserStatus.Status.AppNeedHelpCommand.Execute(Application),
                });
                GenericAppHelpEntries.Add(new AppHelpEntry
                {
                    Icon = PackIconKind.DocTextOutline,
                    ToolTip = Texts.DocsToolTip,
                    Title = Texts.Docs,
                    Action = () =>
                    {
                        // Default docs path from language code and Name, e.g. /en/Foo/docs/ for
                        // code en and Name Foo; an application's own "docs" url replaces it.
                        string docsUrl = $"/{UserStatus.Status.APILangCode}/{Name}/docs/";
                        var app = Application;
                        if (app?.Urls != null && app.Urls.ContainsKey("docs"))
                        {
                            docsUrl = app.Urls["docs"];
                        }
                        UserStatus.Status.OpenSSOUrlCommand.Execute(docsUrl);
                    },
                });
                // Runs before Name is set on the first call; this works because entry actions read
                // Name only when invoked.
                ResetAppHelpEntries();
            }
            catch
            {
            }

            Name = name;
            Version = version;
            Client = "*Unregistered*";
            // Settings are keyed by product name, so the counters and InstalledVersion are kept
            // per product.
            Settings = new RegistryHelper(Name);
            LeaseState = LeaseState.NoAuth;
            // A new wrapper over the same dictionary, so capabilities loaded earlier stay visible.
            CapabilityChecks = new ReadOnlyDictionary<string, string>(MutableCapabilityChecks);

            PubKeyString = pubKey;
            // The key JSON must carry base64url "n" (modulus) and "e" (exponent) fields, as in a
            // JWK; a null key leaves PubKey as an earlier call set it.
            if (PubKeyString != null)
            {
                PubKeyObject = JObject.Parse(PubKeyString);
                PubKey = new RSACryptoServiceProvider();
                PubKey.ImportParameters(new RSAParameters
                {
                    Modulus = Jose.Base64Url.Decode((string)PubKeyObject["n"]),
                    Exponent = Jose.Base64Url.Decode((string)PubKeyObject["e"]),
                });
            }
        }

        /// <summary>
        /// Storage key under the licensing product, e.g. /U/Lease for Uuid U.
        /// </summary>
        private string RelativeLeasePath => $"/{Uuid}/Lease";

        private string _pubKeyString;
        private RSACryptoServiceProvider _pubKey;
        private JObject _pubKeyObj;

        /// <summary>
        /// Read from and written to the licensing product's settings on every access; the setter
        /// writes only when the value differs, and passes null through.
        /// </summary>
        internal string LeaseString { get => UserStatus.LicensingProduct.GetProductSetting(RelativeLeasePath); private set { if (!String.Equals(LeaseString, value, StringComparison.Ordinal)) { UserStatus.LicensingProduct.SetProductSetting(RelativeLeasePath, value); } } }

        /// <summary>
        /// Fetches a new lease using the stored one as proof and decides on HTTP errors whether to
        /// drop it. It falls back to the old lease if nothing new arrived, then verifies and reads
        /// the lease and refreshes user status. Finally it publishes LeaseState and LicenseChecked.
        /// The state comes from the lease JSON and its signed proof; a successful download alone
        /// grants nothing.
        /// </summary>
        public async Task<LeaseState> CheckLicense()
        {
            // Failures here are ignored so the licence check always goes on.
            try { GlobalInstaller.EnsureStartupTask(true, true); } catch { }
            Exception _ex = null;
            LeaseState state = LeaseState.NoAuth;
            // Kept so a failed download can fall back to the last stored lease.
            string old_leaseStr = LeaseString;
            try
            {
                using (var wc = new WebClient())
                {
                    // On success the new text overwrites the stored lease before it is validated.
                    LeaseString = await wc.DownloadStringTaskAsync(AuthURL(old_leaseStr));
                }
            }
            catch (WebException wex)
            {
                _ex = wex;
                try
                {
                    var resp = wex.Response as HttpWebResponse;
                    // Without an HTTP response, resp is null; the inner catch absorbs that,
                    // leaving _ex set and the stored lease in place.
                    switch (resp.StatusCode)
                    {
                        // These codes clear both the stored and the remembered lease and count as
                        // no error, so the check ends as NoAuth without reporting an exception.
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.NotFound:
                            old_leaseStr = null;
                            LeaseString = null;
                            _ex = null;
                            break;

                        // Conflict marks the app outdated but keeps the stored lease; if one
                        // exists, it is re-read below and its status field overwrites this state.
                        case HttpStatusCode.Conflict:
                            state = LeaseState.Outdated;
                            break;

                        default:
                            break;
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            // Restores only when the stored lease was cleared but the remembered one was not;
            // after the 401/403/404 case both are null, so nothing comes back.
            if (LeaseString == null && old_leaseStr != null) LeaseString = old_leaseStr;
            if (LeaseString != null)
            {
                try
                {
                    var lease = JObject.Parse(LeaseString);
                    // The lease's own status field decides the state, not the HTTP result; a
                    // missing or non-numeric status throws and ends as NoAuth.
                    switch ((int)lease["status"])
                    {
                        case 200:
                            string lease_proof = (string)lease["lease_proof"];
                            var settings = new JwtSettings();
                            // Checks the RS512 signature with PubKey and returns the payload JSON;
                            // a bad signature or missing key throws into the catch below.
                            string payload_str = JWT.Decode(lease_proof, PubKey, JwsAlgorithm.RS512, settings);
                            var payload = JObject.Parse(payload_str);
                            double _now = DateHelper.CurrentTimestamp();
                            // Timestamps may be off by up to 108000 either way: exp may lie that
                            // far in the past, and iat and nbf that far in the future. Example: at
                            // now 1000000, exp 900000 passes since 1000000 - 108000 = 892000 <=
                            // 900000, while exp 890000 fails. Issuer must equal the licensing host
                            // and audience this Uuid.
                            bool valid = _now - 108000d <= (double)payload["exp"]
                                && (double)payload["iat"] <= _now + 108000d
                                && (double)payload["nbf"] <= _now + 108000d
                                && (string)payload["iss"] == WebClient.LicensingHost
                                && (string)payload["aud"] == Uuid;
                            if (!valid) throw new FormatException("Invaild JWT");
                            var _product = (JObject)payload["product"];
                            string _uuid = (string)_product["uuid"];
                            // A second check that the product inside the payload matches, beyond
                            // the audience claim.
                            if (_uuid != Uuid) throw new FormatException("Got wrong UUID");
                            var _client = (JObject)payload["client"];
                            // A missing trial claim means a full licence.
                            bool trial = payload["trial"] != null && (bool)payload["trial"];
                            Client = (string)_client["name"];
                            // Cleared only after the payload passed every check, so a rejected
                            // lease keeps the previous capabilities.
                            MutableCapabilityChecks.Clear();
                            // A capabilities value that is not a string map is ignored and leaves
                            // the set empty.
                            try
                            {
                                if (payload["capabilities"] != null)
                                {
                                    foreach (var kp in payload["capabilities"].ToObject<Dictionary<string, string>>())
                                    {
                                        MutableCapabilityChecks[kp.Key] = kp.Value;
                                    }
                                }
                            }
                            catch
                            {
                            }
                            state = trial ? LeaseState.Trial : LeaseState.Licensed;
                            break;
                        case 409:
                            state = LeaseState.Outdated;
                            break;
                        case 401:
                        case 403:
                        // 401, 403 and any other status code are treated as NoAuth.
                        default:
                            state = LeaseState.NoAuth;
                            break;
                    }
                }
                catch (Exception xt)
                {
                    _ex = xt;
                    state = LeaseState.NoAuth;
                }
            }

            if (_ex != null)
            {
                SendException(_ex);
            }
            try
            {
                // User status is refreshed only if never initialised or still read from the
                // registry; failures are ignored so the lease result still applies.
                if (!UserStatus.Status.HasBeenInitialised || UserStatus.Status.ReadFromRegistry) await UserStatus.Status.Update();
            }
            catch { }
            // Set last, and the change events are raised by hand for both properties, so listeners
            // see the final state.
            LeaseState = state;
            LicenseChecked = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LeaseState"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LicenseChecked"));
            return LeaseState;
        }

        void SendException(Exception ex)
        {
        }

        /// <summary>
        /// Builds the auth request, adding the previous lease's proof when the stored lease parses.
        /// Example: Uuid U, Version 1.2 and a lease with proof P give
        /// {BaseApiURL}/get_auth/U/?v=1.2&amp;lease_proof=P. A lease that is not JSON is skipped
        /// and the plain URL is used.
        /// </summary>
        private string AuthURL(string old_lease = null)
        {
            string lease_extra = "";
            if (!string.IsNullOrWhiteSpace(old_lease))
            {
                try
                {
                    var leaseDict = JObject.Parse(old_lease);
                    lease_extra = $"&lease_proof={leaseDict["lease_proof"]}";
                }
                catch { }
            }
            return $"{UserStatus.BaseApiURL}/get_auth/{Uuid}/?v={Version}{lease_extra}";
        }

        public string InstalledVersion
        {
            get
            {
                // A non-blank value under "NORRALIN" + Name wins; otherwise the per-product
                // Settings value is returned. The setter writes only to Settings, so the getter
                // keeps preferring the other key while it holds a value.
                var singleSetting = new RegistryHelper("NORRALIN" + Name);
                var v = singleSetting.GetProductSetting("InstalledVersion");
                if (!string.IsNullOrWhiteSpace(v)) return v;
                return Settings.GetProductSetting("InstalledVersion");
            }
            set
            {
                if (!String.Equals(InstalledVersion, value, StringComparison.Ordinal))
                {
                    Settings.SetProductSetting("InstalledVersion", value);
                }
            }
        }

        /// <summary>
        /// Returns the beta or stable version according to the application's channel, or null when
        /// no application or version is known. Status is updated first if Application is unset, and
        /// errors are swallowed into the null result.
        /// </summary>
        public async Task<CandidateVersion> LatestVersion()
        {
            string lv = null;
            bool betaChannel = false;
            try
            {
                if (Application == null) await UserStatus.Status.Update();
                betaChannel = Application?.OnBetaChannel ?? false;
                lv = betaChannel ? Application.VersionBeta : Application.Version;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(lv)) return null;
            return new CandidateVersion { Version = lv, Beta = betaChannel };
        }

        /// <summary>
        /// Missing or non-numeric settings read as 0: "abc" or null give 0, "7" gives 7.
        /// </summary>
        int GetCounter(string name)
        {
            string val = Settings.GetProductSetting(name);
            int _v = 0;
            try { _v = int.Parse(val); } catch { }
            return _v;
        }

        /// <summary>
        /// The setter reads the stored value first and writes only on change, storing the number as
        /// text.
        /// </summary>
        public int LocalFilesProcessed { get => GetCounter(@"LocalFilesProcessed"); set { if (LocalFilesProcessed != value) { Settings.SetProductSetting(@"LocalFilesProcessed", value.ToString()); } } }

        public int LocalExecutions { get => GetCounter(@"LocalExecutions"); set { if (LocalExecutions != value) { Settings.SetProductSetting(@"LocalExecutions", value.ToString()); } } }

        private RegistryHelper _settings;
        public RegistryHelper Settings { get => _settings; private set { if (!Equals(_settings, value)) { _settings = value; } } }

        /// <summary>
        /// Plugin bundle folder under roaming application data, named Name.bundle.
        /// </summary>
        public string BundleDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Autodesk", @"ApplicationPlugins", $"{Name}.bundle");
    }

    /// <summary>
    /// The name under which the log footer below calls this renderer.
    /// </summary>
    [NLog.LayoutRenderers.LayoutRenderer("norralin-assembly-context")]
    public class NORRALINAssemblyContext : NLog.LayoutRenderers.LayoutRenderer
    {
        /// <summary>
        /// Appends a report of the host assembly, this assembly's referenced assemblies and all
        /// assemblies loaded in the current AppDomain, each list sorted by full name.
        /// </summary>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.AppendLine().AppendLine("--------------------").AppendLine();
            builder.AppendLine("[Host app Info]");
            builder.AppendLine(GetHostAppInfo());
            builder.AppendLine().AppendLine("--------------------").AppendLine();
            var thisAssem = Assembly.GetExecutingAssembly();
            builder.AppendLine("[Assembly Info]");
            builder.AppendLine().AppendLine("--------------------").AppendLine();

            builder.AppendLine("[Referenced Assemblies]").AppendLine();
            foreach (var assemName in thisAssem.GetReferencedAssemblies().OrderBy(a => a.FullName))
            {
                builder.AppendLine(FormatAssembly(assemName));
            }
            builder.AppendLine().AppendLine("--------------------").AppendLine();

            builder.AppendLine("[AppDomain loaded Assemblies]").AppendLine();
            foreach (var assemName in AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName()).OrderBy(a => a.FullName))
            {
                builder.AppendLine(FormatAssembly(assemName));
            }
            builder.AppendLine().AppendLine("------------------------------").AppendLine();
        }

        /// <summary>
        /// Uses the entry assembly when there is one, otherwise the assembly that defines
        /// ControlledApplication.
        /// </summary>
        internal static string GetHostAppInfo()
        {
            var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName();
            if (entryAssemblyName != null) return FormatAssembly(entryAssemblyName);
            return FormatAssembly(Assembly.GetAssembly(typeof(Autodesk.Revit.ApplicationServices.ControlledApplication))?.GetName());
        }

        internal static string FormatAssembly(AssemblyName assem)
        {
            // Null becomes "???" so a missing name still yields a line.
            return assem == null ? "???" : $"{assem.FullName}";
        }
    }

    /// <summary>
    /// Builds one NLog factory per process on first use. SetupLogger must set AppName before
    /// Instance is first read, because the target name, file path and header capture AppName when
    /// the factory is built.
    /// </summary>
    public class NORRALINLoggerManager
    {
        public static string AppName = "unknown";
        /// <summary>
        /// Lazy runs BuildLogFactory once, even with concurrent first reads.
        /// </summary>
        static readonly Lazy<LogFactory> _instance = new Lazy<LogFactory>(BuildLogFactory);

        public static LogFactory Instance => _instance.Value;

        static LogFactory BuildLogFactory()
        {
            var thisAssem = Assembly.GetExecutingAssembly();
            var assemblyInfo = NORRALINAssemblyContext.FormatAssembly(thisAssem.GetName());
            var logFac = LogManager.Setup().SetupExtensions(ext =>
                ext.RegisterLayoutRenderer<NORRALINAssemblyContext>()
            ).LoadConfiguration(builder =>
            {
                // The file name keeps NLog's shortdate token, giving one file per day. The header
                // is written only when a file starts empty, and the footer runs the
                // assembly-context renderer, so the full assembly report is written when a file is
                // closed.
                var fileTarget = new NLog.Targets.FileTarget(AppName)
                {
                    FileName = AppLogFileName,
                    WriteHeaderWhenInitialFileNotEmpty = false,
                    Header = $"**********************************************************************" +
                        $"${{newline}}Begin logging for {AppName}: {assemblyInfo} " +
                        $"${{newline}}**********************************************************************",
                    Footer = $"**********************************************************************" +
                         $"${{newline}}${{norralin-assembly-context}}" +
                         $"${{newline}}End logging for {AppName}: {assemblyInfo} " +
                         $"${{newline}}**********************************************************************",
                };
                builder.Configuration.AddTarget(AppName, fileTarget);
                // Every logger writes to this one file target.
                builder.ForLogger().WriteTo(fileTarget);
            }).SetupLogFactory(fac =>
            {
                fac.SetTimeSourcAccurateUtc();
            }).LogFactory;
            return logFac;
        }

        public static string AppLogDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brimeto", "Logs", AppName);
        /// <summary>
        /// The doubled braces in the interpolated string yield the literal ${shortdate} for NLog to
        /// expand.
        /// </summary>
        public static string AppLogFileName => Path.Combine(AppLogDir, $"{AppName}_${{shortdate}}.log");
        public static void SetupLogger(string appName)
        {
            AppName = appName;
        }

        public static Logger ClassLogger()
        {
            // Takes the method four frames up the call stack and names the logger after its
            // declaring type, so the result depends on the call depth to here.
            var method = new StackTrace().GetFrame(4).GetMethod();
            var className = method.DeclaringType.FullName;
            return Instance.GetLogger(className);
        }
    }

    /// <summary>
    /// Wraps a DialogHost so callers on any thread can read or set IsOpen; DialogHost must be
    /// assigned before any member is used.
    /// </summary>
    public class NORRALINDialogHost
    {
        internal DialogHost DialogHost { get; set; }

        /// <summary>
        /// The returned task completes when the dialog is closed.
        /// </summary>
        public async Task ShowDialog(object content)
        {
            await DialogHostEx.ShowDialog(DialogHost, content);
        }

        public bool IsOpen
        {
            get
            {
                // Off the UI thread, Invoke blocks until the dispatcher has read the value.
                if (!DialogHost.Dispatcher.CheckAccess())
                {
                    return DialogHost.Dispatcher.Invoke(() => DialogHost.IsOpen);
                }
                return DialogHost.IsOpen;
            }
            set
            {
                if (!DialogHost.Dispatcher.CheckAccess())
                {
                    DialogHost.Dispatcher.Invoke(() => DialogHost.IsOpen = value);
                    return;
                }
                DialogHost.IsOpen = value;
            }
        }
    }
}
