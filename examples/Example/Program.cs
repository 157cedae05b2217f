// What a CAD plug-in does at start, through Brimeto.AuthAPI: sign in by e-mail token, list the user's apps with
// their licence state, check the licence of one and sync its config packs.
//   mono Example.exe http://127.0.0.1:8080 you@example.com
using System;
using System.Linq;
using System.Threading.Tasks;
using Brimeto.AuthAPI;

namespace Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string serviceUrl = args[0];
            string email = args[1];
            UserStatus.LicensingProduct.SetProductSetting("LicensingURL", serviceUrl);
            NORRALINLoggerManager.SetupLogger("Example");

            await UserStatus.Status.RequestToken(email);
            Console.Write($"Token mailed to {email}: ");
            string token = Console.ReadLine()?.Trim();
            var login = await UserStatus.Status.AttemptLogin(email, token);
            if (login == null || !login["invalid_token"].IsNullOrEmpty())
            {
                Console.WriteLine("The sign-in was refused.");
                return 1;
            }
            Console.WriteLine("Signed in. Your apps:");
            foreach (var app in UserStatus.Status.Apps)
                Console.WriteLine($"  {app.FullName}: {app.GUIStatus}, {app.DaysLeft} days left, {app.LicenseStateLicensedToolTip}");

            var paidApp = UserStatus.Status.Apps.First(app => !app.IsFree);
            var leaseManager = UserStatus.Status.RegisterApp(paidApp.Uuid, paidApp.Name, paidApp.Version, null);
            Console.WriteLine($"Licence check of {paidApp.Name}: {await leaseManager.CheckLicense()}");

            foreach (var config in await leaseManager.Application.SyncConfigs())
                Console.WriteLine($"Config {config.Key}, version {config.Value}");
            Console.WriteLine($"Configs are in {leaseManager.Application.AppConfigFolder}");
            return 0;
        }
    }
}
