/*
 * Models one catalogue application as a bindable object. UpdateFromJson copies a JSON record into
 * change-notifying properties, and computed properties (DaysLeft, Progress, GUIStatus,
 * GUIStatusIcon and the tooltips) derive a license display state from the trial, subscription and
 * may-use fields. Each setter skips equal values, then raises PropertyChanged for itself and for
 * the derived properties that read it, so bound views refresh together. SyncConfigs reconciles
 * per-application configuration packages: it fetches a name-to-version list, deletes local folders
 * whose version no longer matches, downloads and unzips new or changed ones, and records each
 * version in a sibling .version file.
 */
#nullable enable
using Brimeto.AuthAPI.Models;
using Brimeto.Utils;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Instances can only be created inside the assembly, from a uuid; the UI reads the public
    /// properties and listens to PropertyChanged.
    /// </summary>
    public class NORRALINApplication : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy defers creating the class logger until Logger is first read; the constructor
        /// argument serves as the value factory.
        /// </summary>
        private static Lazy<Logger> _logger = new(NORRALINLoggerManager.ClassLogger);
        public static Logger Logger => _logger.Value;
        /// <summary>
        /// Starts true, so a new instance counts as matching until code inside the assembly clears
        /// it.
        /// </summary>
        public bool MatchesFilter
        {
            get => matchesFilter; internal set
            {
                if (matchesFilter == value)
                    return;
                matchesFilter = value;
                NotifyPropertyChanged(nameof(MatchesFilter));
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool matchesFilter = true;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private JObject jsonApp = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string description;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string uuid;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string mainCategory;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string state;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string version;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string versionBeta;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string fullName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isFree;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isAvailable;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<string, string> mutableUrls = new();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReadOnlyDictionary<string, string> urls;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string installerUrl = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isLicensed;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool mayBuy;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool subscriptionIsOpenEnd;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime? subscriptionEnd = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool mayUse;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isTrialAvailable;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isTrial;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime? trialExpiry = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AppInstallInformation installInformation = null;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Urls is a read-only view that wraps MutableUrls, so the in-place edits UpdateFromJson
        /// makes to MutableUrls show through Urls without assigning Urls again. InstallInformation
        /// starts with the uuid as both uuid and name because no name is known yet; UpdateFromJson
        /// replaces it once the name differs.
        /// </summary>
        internal NORRALINApplication(string uuid)
        {
            Uuid = uuid;
            Urls = new ReadOnlyDictionary<string, string>(MutableUrls);
            InstallInformation = new AppInstallInformation(uuid: this.Uuid, name: this.Uuid);
        }
        /// <summary>
        /// Holds the raw record last passed to UpdateFromJson, including the minimal one that Clean
        /// builds.
        /// </summary>
        internal JObject JsonApp
        {
            get => jsonApp; set
            {
                if (Equals(jsonApp, value))
                    return;
                jsonApp = value;
                NotifyPropertyChanged(nameof(JsonApp));
            }
        }
        /// <summary>
        /// Name also keys the registry lookup behind OnBetaChannel and the fallback icon path in
        /// LogoUrl, so a change notifies those derived properties before Name itself.
        /// </summary>
        public string Name
        {
            get => name; protected set
            {
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                NotifyPropertyChanged(nameof(OnBetaChannel));
                NotifyPropertyChanged(nameof(UpdateChannelToolTip));
                NotifyPropertyChanged(nameof(LogoUrl));
                NotifyPropertyChanged(nameof(Name));
            }
        }
        public string Description
        {
            get => description; protected set
            {
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;
                description = value;
                NotifyPropertyChanged(nameof(Description));
            }
        }
        /// <summary>
        /// Uuid feeds both the config server path and the local config folder, hence the extra
        /// notifications for BaseConfigsURL and AppConfigFolder.
        /// </summary>
        public string Uuid
        {
            get => uuid; protected set
            {
                if (string.Equals(uuid, value, StringComparison.Ordinal))
                    return;
                uuid = value;
                NotifyPropertyChanged(nameof(BaseConfigsURL));
                NotifyPropertyChanged(nameof(AppConfigFolder));
                NotifyPropertyChanged(nameof(Uuid));
            }
        }
        public string MainCategory
        {
            get => mainCategory; protected set
            {
                if (string.Equals(mainCategory, value, StringComparison.Ordinal))
                    return;
                mainCategory = value;
                NotifyPropertyChanged(nameof(MainCategory));
            }
        }
        public string State
        {
            get => state; protected set
            {
                if (string.Equals(state, value, StringComparison.Ordinal))
                    return;
                state = value;
                NotifyPropertyChanged(nameof(State));
            }
        }
        public string Version
        {
            get => version; protected set
            {
                if (string.Equals(version, value, StringComparison.Ordinal))
                    return;
                version = value;
                NotifyPropertyChanged(nameof(Version));
            }
        }
        public string VersionBeta
        {
            get => versionBeta; protected set
            {
                if (string.Equals(versionBeta, value, StringComparison.Ordinal))
                    return;
                versionBeta = value;
                NotifyPropertyChanged(nameof(VersionBeta));
            }
        }
        /// <summary>
        /// Not backed by a field: each read creates a RegistryHelper for Name and compares its
        /// UpdateChannel product setting with "beta", so the value is fetched afresh on every
        /// access. A blank Name always reads as false.
        /// </summary>
        public bool OnBetaChannel
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Name))
                    return false;
                return "beta" == new RegistryHelper(Name).GetProductSetting("UpdateChannel");
            }
            // Writing false passes null as the setting value rather than another channel name.
            // With a blank Name nothing is written, but both notifications still fire.
            set
            {
                if (OnBetaChannel == value)
                    return;
                if (!string.IsNullOrWhiteSpace(Name))
                    new RegistryHelper(Name).SetProductSetting("UpdateChannel", value ? "beta" : null);
                NotifyPropertyChanged(nameof(UpdateChannelToolTip));
                NotifyPropertyChanged(nameof(OnBetaChannel));
            }
        }
        public string UpdateChannelToolTip => OnBetaChannel ? View.Texts.OnBetaChannel : View.Texts.OnStableChannel;
        public string FullName
        {
            get => fullName; protected set
            {
                if (string.Equals(fullName, value, StringComparison.Ordinal))
                    return;
                fullName = value;
                NotifyPropertyChanged(nameof(FullName));
            }
        }
        /// <summary>
        /// Takes precedence over every other case in GUIStatus. UpdateFromJson resets it to false,
        /// so it has to be set again after each refresh if an update is still pending.
        /// </summary>
        public bool AppNeedsUpdate
        {
            get => appNeedsUpdate; internal set
            {
                if (appNeedsUpdate == value)
                    return;
                appNeedsUpdate = value;
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(AppNeedsUpdate));
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool appNeedsUpdate = false;
        /// <summary>
        /// Besides GUIStatus, IsFree also gates MayBuy in UpdateFromJson, which reads it right
        /// after assigning it.
        /// </summary>
        public bool IsFree
        {
            get => isFree; protected set
            {
                if (isFree == value)
                    return;
                isFree = value;
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(IsFree));
            }
        }
        public bool IsAvailable
        {
            get => isAvailable; protected set
            {
                if (isAvailable == value)
                    return;
                isAvailable = value;
                NotifyPropertyChanged(nameof(IsAvailable));
            }
        }
        /// <summary>
        /// Backing store exposed read-only through Urls. UpdateFromJson clears and refills it in
        /// place rather than assigning a new dictionary, which keeps the wrapper made in the
        /// constructor current.
        /// </summary>
        public Dictionary<string, string> MutableUrls
        {
            get => mutableUrls;
            protected set
            {
                if (Equals(mutableUrls, value))
                    return;
                mutableUrls = value;
                NotifyPropertyChanged(nameof(MutableUrls));
            }
        }
        public ReadOnlyDictionary<string, string> Urls
        {
            get => urls;
            protected set
            {
                if (Equals(urls, value))
                    return;
                urls = value;
                NotifyPropertyChanged(nameof(LogoUrl));
                NotifyPropertyChanged(nameof(Urls));
            }
        }
        public string LogoUrl
        {
            get
            {
                if (Urls.ContainsKey("icon") && !string.IsNullOrWhiteSpace(Urls["icon"]))
                {
                    if (Urls["icon"].StartsWith("/"))
                    {
                        return "https://" + WebClient.LicensingHost + Urls["icon"];
                    }
                    return Urls["icon"];
                }
                else
                    return $"https://{WebClient.LicensingHost}/static/icons/{Name}.png";
            }
        }
        /// <summary>
        /// The setter is private; only UpdateFromJson assigns it, from installer_url.
        /// </summary>
        public string InstallerUrl
        {
            get => installerUrl; private set
            {
                if (string.Equals(installerUrl, value, StringComparison.Ordinal))
                    return;
                installerUrl = value;
                NotifyPropertyChanged(nameof(InstallerUrl));
            }
        }
        public bool IsLicensed
        {
            get => isLicensed; protected set
            {
                if (isLicensed == value)
                    return;
                isLicensed = value;
                NotifyPropertyChanged(nameof(IsLicensed));
            }
        }
        public bool MayBuy
        {
            get => mayBuy; protected set
            {
                if (mayBuy == value)
                    return;
                mayBuy = value;
                NotifyPropertyChanged(nameof(MayBuy));
            }
        }
        /// <summary>
        /// An open-ended subscription makes DaysLeft return OpenEndDaysDefault (999), so every
        /// property derived from DaysLeft is notified here.
        /// </summary>
        public bool SubscriptionIsOpenEnd
        {
            get => subscriptionIsOpenEnd; protected set
            {
                if (subscriptionIsOpenEnd == value)
                    return;
                subscriptionIsOpenEnd = value;
                NotifyPropertyChanged(nameof(DaysLeft));
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(LicenseStateTrialToolTip));
                NotifyPropertyChanged(nameof(Progress));
                NotifyPropertyChanged(nameof(GUIStatusIcon));
                NotifyPropertyChanged(nameof(LicenseStateLicensedToolTip));
                NotifyPropertyChanged(nameof(SubscriptionIsOpenEnd));
            }
        }
        /// <summary>
        /// Holds the latest end date among the subscriptions read by UpdateFromJson. MayUseEnd uses
        /// it whenever IsTrial is false.
        /// </summary>
        public DateTime? SubscriptionEnd
        {
            get => subscriptionEnd; protected set
            {
                if (Nullable.Equals(subscriptionEnd, value))
                    return;
                subscriptionEnd = value;
                NotifyPropertyChanged(nameof(MayUseEnd));
                NotifyPropertyChanged(nameof(DaysLeft));
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(LicenseStateTrialToolTip));
                NotifyPropertyChanged(nameof(Progress));
                NotifyPropertyChanged(nameof(GUIStatusIcon));
                NotifyPropertyChanged(nameof(LicenseStateLicensedToolTip));
                NotifyPropertyChanged(nameof(SubscriptionEnd));
            }
        }
        /// <summary>
        /// When false, DaysLeft is -1 unless the subscription is open-ended. That makes GUIStatus
        /// report Unlicensed for apps that are neither free nor awaiting an update.
        /// </summary>
        public bool MayUse
        {
            get => mayUse; protected set
            {
                if (mayUse == value)
                    return;
                mayUse = value;
                NotifyPropertyChanged(nameof(DaysLeft));
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(LicenseStateTrialToolTip));
                NotifyPropertyChanged(nameof(Progress));
                NotifyPropertyChanged(nameof(GUIStatusIcon));
                NotifyPropertyChanged(nameof(LicenseStateLicensedToolTip));
                NotifyPropertyChanged(nameof(MayUse));
            }
        }
        public bool IsTrialAvailable
        {
            get => isTrialAvailable; protected set
            {
                if (isTrialAvailable == value)
                    return;
                isTrialAvailable = value;
                NotifyPropertyChanged(nameof(IsTrialAvailable));
            }
        }
        /// <summary>
        /// Switches MayUseEnd between TrialExpiry and SubscriptionEnd, which is why every
        /// date-derived property is notified.
        /// </summary>
        public bool IsTrial
        {
            get => isTrial; protected set
            {
                if (isTrial == value)
                    return;
                isTrial = value;
                NotifyPropertyChanged(nameof(MayUseEnd));
                NotifyPropertyChanged(nameof(DaysLeft));
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(LicenseStateTrialToolTip));
                NotifyPropertyChanged(nameof(Progress));
                NotifyPropertyChanged(nameof(GUIStatusIcon));
                NotifyPropertyChanged(nameof(LicenseStateLicensedToolTip));
                NotifyPropertyChanged(nameof(IsTrial));
            }
        }
        public DateTime? TrialExpiry
        {
            get => trialExpiry; protected set
            {
                if (Nullable.Equals(trialExpiry, value))
                    return;
                trialExpiry = value;
                NotifyPropertyChanged(nameof(MayUseEnd));
                NotifyPropertyChanged(nameof(DaysLeft));
                NotifyPropertyChanged(nameof(GUIStatus));
                NotifyPropertyChanged(nameof(LicenseStateTrialToolTip));
                NotifyPropertyChanged(nameof(Progress));
                NotifyPropertyChanged(nameof(GUIStatusIcon));
                NotifyPropertyChanged(nameof(LicenseStateLicensedToolTip));
                NotifyPropertyChanged(nameof(TrialExpiry));
            }
        }

        /// <summary>
        /// Either source may be null; DaysLeft then returns -1, the same value it uses for no
        /// permission.
        /// </summary>
        public DateTime? MayUseEnd => IsTrial ? TrialExpiry : SubscriptionEnd;
        public AppInstallInformation InstallInformation
        {
            get => installInformation;
            protected set
            {
                if (Equals(installInformation, value))
                    return;
                installInformation = value;
                NotifyPropertyChanged(nameof(InstallInformation));
            }
        }

        /// <summary>
        /// Checks run in priority order and the first match wins: pending update, free app,
        /// negative DaysLeft, three or fewer days left (through Progress), trial, then licensed. A
        /// trial with 2 days left yields GetInTouch rather than Trial because the Progress check
        /// comes first; with 10 days left it yields Trial.
        /// </summary>
        public ApplicationGUIStatus GUIStatus
        {
            get
            {
                if (AppNeedsUpdate)
                    return ApplicationGUIStatus.AppNeedsUpdate;
                if (IsFree)
                    return ApplicationGUIStatus.FreeApp;
                if (DaysLeft < 0)
                {
                    return ApplicationGUIStatus.Unlicensed;
                }
                if (Progress == LicenseProgressStatus.GetInTouch)
                    return ApplicationGUIStatus.GetInTouch;
                if (IsTrial)
                    return ApplicationGUIStatus.Trial;
                return ApplicationGUIStatus.Licensed;
            }
        }
        /// <summary>
        /// Returns 999 for open-ended subscriptions and -1 when use is not allowed or no end date
        /// is known. Otherwise TimeSpan.Days truncates toward zero: an end 36 hours away gives 1,
        /// and one 20 hours away gives 0. An end that passed 20 hours ago also gives 0 rather than
        /// a negative number.
        /// </summary>
        public int DaysLeft
        {
            get
            {
                if (SubscriptionIsOpenEnd)
                    return OpenEndDaysDefault;
                if (!MayUse || MayUseEnd == null)
                    return -1;
                return (MayUseEnd.Value - DateTime.Now).Days;
            }
        }
        /// <summary>
        /// Fills the licensed tooltip's placeholder with one of three phrases: open-ended, a
        /// concrete end date formatted yyyy-MM-dd, or unknown time when use is not allowed or no
        /// end is known.
        /// </summary>
        public string LicenseStateLicensedToolTip
        {
            get
            {
                string tt = View.Texts.LicenseStateLicensedToolTip;
                if (SubscriptionIsOpenEnd)
                    return string.Format(tt, View.Texts.LicenseStateLicensedToolTipOpenEnd);
                if (MayUse && MayUseEnd != null)
                    return string.Format(tt, string.Format(View.Texts.LicenseStateLicensedToolTipConcreteDate, MayUseEnd.Value.ToString("yyyy-MM-dd")));
                return string.Format(tt, View.Texts.LicenseStateLicensedToolTipUnknownTime);
            }
        }
        /// <summary>
        /// Maps DaysLeft to expired (below 0), today (0), tomorrow (1) or a formatted count. An
        /// open-ended subscription passes 999 into the count text.
        /// </summary>
        public string LicenseStateTrialToolTip
        {
            get
            {
                int daysLeft = DaysLeft;
                if (daysLeft < 0)
                    return View.Texts.LicenseStateTrialToolTipExpired;
                if (daysLeft == 0)
                    return View.Texts.LicenseStateTrialToolTipToday;
                if (daysLeft == 1)
                    return View.Texts.LicenseStateTrialToolTipTomorrow;
                return string.Format(View.Texts.LicenseStateTrialToolTip, daysLeft);
            }
        }
        /// <summary>
        /// Buckets DaysLeft. Three or fewer days, including the -1 for no permission, is
        /// GetInTouch; 4 to 15 is UseNumber; anything above 15 is Slice. For example, 10 gives
        /// UseNumber and 999 gives Slice.
        /// </summary>
        public LicenseProgressStatus Progress
        {
            get
            {
                int daysLeft = DaysLeft;
                if (daysLeft <= 3)
                    return LicenseProgressStatus.GetInTouch;
                if (daysLeft <= 15)
                    return LicenseProgressStatus.UseNumber;
                return LicenseProgressStatus.Slice;
            }
        }
        public PackIconKind GUIStatusIcon
        {
            get
            {
                int daysLeft = DaysLeft;
                switch (Progress)
                {
                    case LicenseProgressStatus.GetInTouch:
                        return PackIconKind.ExclamationCircleOutline;
                    case LicenseProgressStatus.UseNumber:
                        // Within UseNumber, DaysLeft is between 4 and 15. Values from 10 to 15 get
                        // a plain circle; smaller values are looked up by enum name, so 7 gives
                        // Number7Circle.
                        if (daysLeft > 9)
                        {
                            return PackIconKind.CircleOutline;
                        }
                        if (daysLeft < 0)
                        {
                            return PackIconKind.Counter;
                        }
                        // Enum.Parse throws for a name the enum does not define; the catch falls
                        // back to the Flash icon instead of letting the getter fail.
                        try
                        {
                            return (PackIconKind)Enum.Parse(typeof(PackIconKind), $"Number{daysLeft}Circle");
                        }
                        catch
                        {
                            return PackIconKind.Flash;
                        }
                    default:
                        {
                            // Open-ended subscriptions (DaysLeft 999) land in this branch and get
                            // the infinity icon before any slice arithmetic.
                            if (SubscriptionIsOpenEnd)
                                return PackIconKind.InfinityCircle;
                            int maxDays = 180;
                            // Maps days left onto slice numbers over a 180-day span: 8 + round(-8
                            // * days / 180). For example, 90 days gives 8 - 4 = 4, so
                            // CircleSlice4; 16 days gives 8 + round(-0.71) = 7, so CircleSlice7;
                            // 170 days gives 8 + round(-7.56) = 0, which is below 1, so TimerSand.
                            int circleChangeValue = 8 + (int)Math.Round(-8 * daysLeft / (double)maxDays);
                            if (circleChangeValue < 1)
                            {
                                return PackIconKind.TimerSand;
                            }
                            if (circleChangeValue > 7)
                            {
                                return PackIconKind.TimerSandEmpty;
                            }
                            try
                            {
                                return (PackIconKind)Enum.Parse(typeof(PackIconKind), $"CircleSlice{circleChangeValue}");
                            }
                            catch
                            {
                                return PackIconKind.Flash;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Resets the parsed state by feeding UpdateFromJson a record that holds only name and
        /// uuid. Every other key is then absent, so the other properties take whatever
        /// UpdateFromJson derives for missing keys, and JsonApp becomes this minimal record.
        /// </summary>
        public void Clean()
        {
            this.UpdateFromJson(JObject.FromObject(new Dictionary<string, string>
            {
                { "name", this.Name },
                { "uuid", this.Uuid },
            }));
        }
        /// <summary>
        /// Copies one application record into the properties in a fixed order, and each setter
        /// raises its own notifications. Expected keys are name, uuid, meta.description,
        /// main_category, state, version, version_beta, full_name, pricing.scheme, available,
        /// installer_url, urls, licensed, may_buy, a trial object, may_use and a
        /// subscriptions.subscriptions array.
        /// </summary>
        public void UpdateFromJson(Newtonsoft.Json.Linq.JObject jo)
        {
            // Stored before any setter raises an event, so handlers that read JsonApp already see
            // the new record.
            JsonApp = jo;


            // Cleared on every refresh; GUIStatus checks it before anything else.
            this.AppNeedsUpdate = false;
            this.Name = (string)jo["name"];
            this.Description = (string)jo["meta"]?["description"];
            // Overwrites the constructor's uuid with the record's value, which the
            // InstallInformation check at the end compares against.
            this.Uuid = (string)jo["uuid"];
            this.MainCategory = (string)jo["main_category"];
            this.State = (string)jo["state"];
            this.Version = (string)jo["version"];
            this.VersionBeta = (string)jo["version_beta"];
            // A blank beta version falls back to the stable one, so VersionBeta is non-blank
            // whenever Version is.
            if (string.IsNullOrWhiteSpace(this.VersionBeta))
                this.VersionBeta = this.Version;
            this.FullName = (string)jo["full_name"];
            // An app counts as free only when pricing.scheme is exactly "free", compared with
            // case-sensitive string equality.
            this.IsFree = !jo["pricing"].IsNullOrEmpty() && (string)jo["pricing"]["scheme"] == "free";
            this.IsAvailable = !jo["available"].IsNullOrEmpty() && (bool)jo["available"];
            this.InstallerUrl = (string)jo["installer_url"];

            // Refilled in place so the Urls wrapper keeps seeing the current entries; keys missing
            // from the new record disappear.
            MutableUrls.Clear();
            if (!jo["urls"].IsNullOrEmpty())
            {
                var urls = jo["urls"].ToObject<Dictionary<string, string>>();
                foreach (var url in urls)
                    MutableUrls[url.Key] = url.Value;
            }


            this.IsLicensed = !jo["licensed"].IsNullOrEmpty() && (bool)jo["licensed"];
            // MayBuy is forced to false for free apps, which is why IsFree must be assigned before
            // this line.
            this.MayBuy = !IsFree && !jo["may_buy"].IsNullOrEmpty() && (bool)jo["may_buy"];


            // Cleared before parsing so a record without trial data, or with an unreadable expiry,
            // leaves no earlier date behind. IsTrial and IsTrialAvailable are assigned only when a
            // trial object exists; otherwise they keep their previous values.
            this.TrialExpiry = null;
            if (!jo["trial"].IsNullOrEmpty())
            {
                this.IsTrial = !jo["trial"]["active"].IsNullOrEmpty() && (bool)jo["trial"]["active"];
                this.IsTrialAvailable = !jo["trial"]["available"].IsNullOrEmpty() && (bool)jo["trial"]["available"];
                if (!jo["trial"]["expiry"].IsNullOrEmpty())
                {
                    try
                    {
                        // Any exception from reading the date is swallowed, leaving TrialExpiry
                        // null.
                        DateTime date = jo["trial"]["expiry"].GetDateTime();
                        TrialExpiry = date;
                    }
                    catch { }
                }
            }
            this.MayUse = !jo["may_use"].IsNullOrEmpty() && (bool)jo["may_use"];
            // Both are reset before the scan so the loop can keep the latest end date by
            // comparison and start with no open-ended flag.
            this.SubscriptionEnd = null;
            this.SubscriptionIsOpenEnd = false;
            // Each subscription entry's "last" value is either a date string or boolean false.
            if (!jo["subscriptions"].IsNullOrEmpty() && !jo["subscriptions"]["subscriptions"].IsNullOrEmpty())
            {
                try
                {
                    // If the cast fails, for example because the value is an object rather than an
                    // array, the outer catch leaves no subscription data.
                    Newtonsoft.Json.Linq.JArray subs = (Newtonsoft.Json.Linq.JArray)jo["subscriptions"]["subscriptions"];
                    foreach (Newtonsoft.Json.Linq.JToken token in subs)
                    {
                        try
                        {
                            Newtonsoft.Json.Linq.JObject sub = (Newtonsoft.Json.Linq.JObject)token;
                            try
                            {
                                //subscription end value is valid datetime string
                                DateTime last = sub["last"].GetDateTime();
                                // Keeps the latest end date across all entries, whatever order
                                // they arrive in.
                                if (this.SubscriptionEnd == null || this.SubscriptionEnd.Value < last)
                                    this.SubscriptionEnd = last;
                            }
                            catch
                            {
                                // When "last" is not a date, it is read as a boolean, where false
                                // means open-ended. The loop stops at the first open-ended entry
                                // because no end date matters after that.
                                try
                                {
                                    //subscription never ends value is boolean false
                                    bool isOpenEnd = !(bool)sub["last"];
                                    this.SubscriptionIsOpenEnd = isOpenEnd;
                                    if (isOpenEnd)
                                        break;
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // Replaced only when uuid or name changed, so the existing object survives repeated
            // refreshes of the same app. The constructor's placeholder, which used the uuid as its
            // name, is replaced on the first refresh that supplies a different name.
            if (this.InstallInformation == null || this.Uuid != this.InstallInformation.Uuid || this.Name != this.InstallInformation.Name)
                this.InstallInformation = new AppInstallInformation(uuid: this.Uuid, name: this.Name);

            // Raised directly because MutableUrls was changed in place and the Urls setter never
            // ran.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NORRALINApplication.Urls)));
        }
        /// <summary>
        /// Both config URL helpers append ?beta=true while OnBetaChannel is set, so switching
        /// channel changes which config versions the server lists and serves.
        /// </summary>
        private string BaseConfigsURL => UserStatus.Status.FormURL("/configs/" + Uuid, true);
        private string ListConfigsURL()
        {
            string beta = this.OnBetaChannel ? "?beta=true" : "";
            return BaseConfigsURL + beta;
        }
        /// <summary>
        /// For example, config "x" on the beta channel gives BaseConfigsURL + "/x?beta=true".
        /// </summary>
        private string GetConfigURL(string configName)
        {
            string beta = this.OnBetaChannel ? "?beta=true" : "";
            return BaseConfigsURL + "/" + configName + beta;
        }
        /// <summary>
        /// Sentinel DaysLeft for open-ended subscriptions, large enough to fall into the Slice
        /// bucket of Progress.
        /// </summary>
        private static readonly int OpenEndDaysDefault = 999;
        /// <summary>
        /// Suffix of the version marker file, which sits next to each config folder rather than
        /// inside it.
        /// </summary>
        private static readonly string ConfigVersionExtension = ".version";
        /// <summary>
        /// Returns the name-to-version map of configs on disk after syncing. If the server list is
        /// null, local state is returned untouched; an empty list (from a 401, 403 or 404) deletes
        /// every local config instead. Removals run before downloads, and downloads run one at a
        /// time; a download exception propagates and skips the rest.
        /// </summary>
        public async Task<Dictionary<string, string>> SyncConfigs()
        {
            Dictionary<string, string> configs = await GetAvailableConfigs();

            // Read once before any change, so both comparison loops work from the same snapshot.
            Dictionary<string, string> localConfigs = ReadLocalConfigs();
            if (configs == null)
                return localConfigs; //no internet connection

            foreach (KeyValuePair<string, string> localConfig in localConfigs)
            {
                // Versions are compared as exact strings, so any difference, not only a newer
                // server version, triggers removal.
                if (!configs.ContainsKey(localConfig.Key) || localConfig.Value != configs[localConfig.Key])
                {
                    Logger.Debug("Removing local config {LocalConfig}", localConfig.Key);
                    // Both the folder and its sibling .version file are deleted; each deletion is
                    // skipped if that part is already missing.
                    string dir = SpecificAppConfigFolder(localConfig.Key);
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
                    string verFile = SpecificAppConfigVersionFile(localConfig.Key);
                    if (File.Exists(verFile))
                        File.Delete(verFile);
                    Logger.Debug("Removed local config {LocalConfig}", localConfig.Key);
                }
            }
            foreach (KeyValuePair<string, string> config in configs)
            {
                // Uses the same mismatch test as the removal loop. Removed entries are still in
                // localConfigs, so a changed config is downloaded again here.
                if (!localConfigs.ContainsKey(config.Key) || config.Value != localConfigs[config.Key])
                {
                    await DownloadAndInstallConfig(config.Key, config.Value);
                }
            }

            // Re-reads the disk rather than returning the server list, so a config whose version
            // file was never written is not reported.
            return ReadLocalConfigs();
        }
        /// <summary>
        /// Downloads the zip to a temp file, replaces the destination (removing a folder or a plain
        /// file of that name), extracts into it, and only then writes the version file. A failed
        /// extract therefore leaves no version marker, and the config counts as absent next time.
        /// The temp file is deleted in every case.
        /// </summary>
        private async Task DownloadAndInstallConfig(string name, string version)
        {
            using (WebClient wc = new WebClient())
            {
                string configUrl = GetConfigURL(name);
                // GetTempFileName creates an empty file on disk; the download then overwrites it.
                string tempDownloadPath = Path.GetTempFileName();
                try
                {
                    Logger.Debug("Downloading Config {ConfigName} [{ConfigVersion}]", name, version);
                    await wc.DownloadFileTaskAsync(configUrl, tempDownloadPath);
                    Logger.Debug("Downloaded Config {ConfigName} [{ConfigVersion}]", name, version);
                    string destinationFolder = SpecificAppConfigFolder(name);
                    if (Directory.Exists(destinationFolder))
                        Directory.Delete(destinationFolder, true);
                    // Removes a file that occupies the folder name so CreateDirectory does not
                    // fail.
                    if (File.Exists(destinationFolder))
                        File.Delete(destinationFolder);
                    Directory.CreateDirectory(destinationFolder);
                    Logger.Debug("Extracting Config {ConfigName} [{ConfigVersion}]", name, version);
                    ZipFile.ExtractToDirectory(tempDownloadPath, destinationFolder);
                    Logger.Debug("Extracted Config {ConfigName} [{ConfigVersion}]", name, version);
                    // Written last, because the presence of this file is what ReadLocalConfigs
                    // uses to treat the folder as installed.
                    File.WriteAllText(SpecificAppConfigVersionFile(name), version);
                    Logger.Debug("Wrote Config Version{ConfigName} [{ConfigVersion}]", name, version);
                }
                finally
                {
                    File.Delete(tempDownloadPath);
                }
            }
        }
        /// <summary>
        /// Returns the server's name-to-version map, an empty map for a 401, 403 or 404 response,
        /// or null for any other failure, such as a network error or malformed JSON. SyncConfigs
        /// treats null as offline.
        /// </summary>
        private async Task<Dictionary<string, string>> GetAvailableConfigs()
        {
            Dictionary<string, string> availableConfigs = new Dictionary<string, string>();
            using (WebClient wc = new WebClient())
            {
                try
                {
                    string result = await wc.DownloadStringTaskAsync(ListConfigsURL());
                    JArray configs = (JArray)JObject.Parse(result)["configs"];
                    // Each entry must be a JSON object; any other token throws an invalid cast,
                    // which the general catch turns into a null result.
                    foreach (JObject config in configs)
                    {
                        string configName = (string)config["name"];
                        // Rejects names that are blank or that would resolve outside this app's
                        // config folder, such as "..\\other" or an absolute path, because the name
                        // is later used as a folder to delete and extract into.
                        if (!IsWithinAppConfigFolder(configName))
                        {
                            Logger.Warn("Ignoring Config with invalid name {ConfigName}", configName);
                            continue;
                        }
                        // Add throws on a duplicate name, which the general catch also turns into
                        // a null result.
                        availableConfigs.Add(configName, (string)config["version"]);
                    }
                }
                catch (WebException wex)
                {
                    Logger.Error(wex, "WebException fetching Configs");
                    HttpWebResponse response = wex.Response as HttpWebResponse;
                    // A WebException without an HTTP response, such as a DNS or connection
                    // failure, has a null status code and falls through to default.
                    switch (response?.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.NotFound:
                            availableConfigs = new Dictionary<string, string>();
                            break;
                        default:
                            availableConfigs = null;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Exception fetching Configs");
                    availableConfigs = null;
                }
            }
            Logger.Debug("Fetched available Configs {@AvailableConfigs}", availableConfigs);
            return availableConfigs;
        }
        /// <summary>
        /// Lists each immediate subfolder of AppConfigFolder that has a sibling .version file,
        /// mapping the folder name to the file's full text without trimming. A missing app folder
        /// yields an empty map.
        /// </summary>
        public Dictionary<string, string> ReadLocalConfigs()
        {
            Dictionary<string, string> availableConfigs = new Dictionary<string, string>();
            Logger.Trace("Reading LocalConfigs");
            if (Directory.Exists(AppConfigFolder))
            {
                string[] configDirs = Directory.GetDirectories(
                AppConfigFolder, "*",
                SearchOption.TopDirectoryOnly);
                foreach (string configDir in configDirs)
                {
                    string configName = Path.GetFileName(configDir);
                    string configVersionFile = SpecificAppConfigVersionFile(configName);
                    if (File.Exists(configVersionFile))
                    {
                        string configVersion = File.ReadAllText(configVersionFile);
                        availableConfigs.Add(configName, configVersion);
                    }
                }
            }
            Logger.Debug("Read LocalConfigs {@LocalConfigs}", availableConfigs);
            return availableConfigs;
        }
        /// <summary>
        /// Per-user roaming application-data folder plus two fixed subfolders; the configs of each
        /// app sit below it in a folder named by uuid.
        /// </summary>
        private static string LocalConfigFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        @"Brimeto",
                        @"Configs");
        public string AppConfigFolder => Path.Combine(LocalConfigFolder, this.Uuid);
        public string SpecificAppConfigFolder(string configName)
        {
            return Path.Combine(this.AppConfigFolder, configName);
        }
        /// <summary>
        /// The base path is normalized to end in exactly one separator, so the prefix test cannot
        /// match a sibling such as "{uuid}x", and the comparison ignores case. The length test
        /// rejects a name that resolves to the base folder itself. For example, "a\\b" passes,
        /// while "..\\x" resolves to the parent and fails.
        /// </summary>
        private bool IsWithinAppConfigFolder(string configName)
        {
            if (string.IsNullOrWhiteSpace(configName))
                return false;
            string baseFolder = Path.GetFullPath(this.AppConfigFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(baseFolder, configName));
            return target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase) && target.Length > baseFolder.Length;
        }
        /// <summary>
        /// For example, config "x" maps to "{AppConfigFolder}\\x.version", next to the folder
        /// "{AppConfigFolder}\\x".
        /// </summary>
        public string SpecificAppConfigVersionFile(string configName)
        {
            return this.SpecificAppConfigFolder(configName) + NORRALINApplication.ConfigVersionExtension;
        }
        /// <summary>
        /// Invokes handlers synchronously on the calling thread; it is protected so derived classes
        /// can raise notifications too.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
