using System;
using MaterialDesignThemes.Wpf;

namespace Brimeto.AuthAPI
{
    public enum LeaseState
    {
        NoAuth,
        Trial,
        Licensed,
        Outdated,
    }

    public enum ApplicationGUIStatus
    {
        AppNeedsUpdate,
        FreeApp,
        Unlicensed,
        GetInTouch,
        Trial,
        Licensed,
    }

    public enum LicenseProgressStatus
    {
        GetInTouch,
        UseNumber,
        Slice,
    }

    /// <summary> The newest version of an app on the user's update channel </summary>
    public class CandidateVersion
    {
        public string Version { get; set; }
        public bool Beta { get; set; }
    }

    /// <summary> An entry of an app's help menu </summary>
    public class AppHelpEntry
    {
        public PackIconKind Icon { get; set; }
        public string Title { get; set; }
        public string ToolTip { get; set; }
        public Action Action { get; set; }
    }
}
