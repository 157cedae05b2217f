/*
 * Holds an app's uuid and name, fixed at construction; neither is checked for null.
 */
namespace Brimeto.AuthAPI.Models
{
    public class AppInstallInformation
    {
        public AppInstallInformation(string uuid, string name)
        {
            Uuid = uuid;
            Name = name;
        }

        public string Uuid { get; }
        public string Name { get; }
    }
}
