using System;
using Microsoft.Win32;

namespace Brimeto.Utils
{
    /// <summary> The settings of one product, under HKCU\Software\Brimeto\{product} </summary>
    public class RegistryHelper
    {
        public RegistryHelper(string product)
        {
            Product = product;
        }

        public string Product { get; }

        /// <summary> Reads a setting; a name may carry a sub-key path: "/{uuid}/Lease" is value "Lease" of sub-key "{uuid}".
        /// A missing setting reads null. </summary>
        public string GetProductSetting(string name)
        {
            SplitSettingName(name, out string keyPath, out string valueName);
            using (var key = GetRegistryKey(keyPath, false))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary> Writes a setting; null deletes it. </summary>
        public void SetProductSetting(string name, string value)
        {
            SplitSettingName(name, out string keyPath, out string valueName);
            using (var key = GetRegistryKey(keyPath, true))
            {
                if (value != null)
                    key.SetValue(valueName, value);
                else
                    key.DeleteValue(valueName, false);
            }
        }

        private void SplitSettingName(string name, out string keyPath, out string valueName)
        {
            int slash = name.LastIndexOf('/');
            keyPath = $"Software/Brimeto/{Product}/{name.Substring(0, slash + 1)}";
            valueName = name.Substring(slash + 1);
        }

        /// <summary> The HKCU key at a '/'-separated path: created when writable, else null when missing. </summary>
        public static RegistryKey GetRegistryKey(string path, bool writable)
        {
            string keyPath = string.Join(@"\", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            return writable ? Registry.CurrentUser.CreateSubKey(keyPath) : Registry.CurrentUser.OpenSubKey(keyPath);
        }
    }
}
