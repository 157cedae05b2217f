namespace Brimeto.AuthAPI
{
    /// <summary> The start-up work of the installed apps </summary>
    public static class GlobalInstaller
    {
        private static bool _startupTaskDone = false;

        /// <summary> Runs the start-up work once per process, unless forced: with registerZwCAD, registers the
        /// ZwCAD plug-ins of each app registered with <see cref="UserStatus"/>. </summary>
        public static void EnsureStartupTask(bool registerZwCAD, bool force)
        {
            if (_startupTaskDone && !force)
                return;
            _startupTaskDone = true;
            if (!registerZwCAD)
                return;
            foreach (var leaseManager in UserStatus.Status.LeaseManagers)
            {
                var jsonApp = leaseManager.Application?.JsonApp;
                if (jsonApp != null && !jsonApp["zwcad_plugins"].IsNullOrEmpty())
                    ZwCADUpdater.RegisterZwCADCommands(jsonApp, leaseManager.BundleDirectory);
            }
        }
    }
}
