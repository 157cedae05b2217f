/*
 * Finds ZWCAD installations in the registry and registers bundle plugin DLLs with them.
 * GetZwCADVersions walks two levels of subkeys under the ZWCAD key, opened through RegistryHelper,
 * and returns their names with the combined key path. RegisterZwCADCommands reads plugin entries
 * from the app JSON and, for each plugin and found version whose DLL exists in the bundle, writes
 * load settings under that version's Applications key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Brimeto.Utils;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;


namespace Brimeto.AuthAPI
{
  internal class ZwCADUpdater
  {

    /// <summary>
    /// Item1 is the first-level subkey name, Item2 the second-level name and Item3 the slash-joined
    /// path; subkeys that fail to open are skipped, and a missing root key yields an empty list.
    /// </summary>
    internal static List<Tuple<string, string, string>> GetZwCADVersions()
    {
      var result = new List<Tuple<string, string, string>>();
      var cadKey = "Software/ZWSOFT/ZWCAD";
      using var regKey = RegistryHelper.GetRegistryKey(cadKey, false);
      if (regKey != null)
      {
        string[] subKeyNames = regKey.GetSubKeyNames();
        foreach (var subKeyName in subKeyNames)
        {
          using var zwSolKey = regKey.OpenSubKey(subKeyName);
          if (zwSolKey == null) continue;
          string[] cadVerNames = zwSolKey.GetSubKeyNames();
          foreach (var cadVerName in cadVerNames)
          {
            using var cadVerKey = zwSolKey.OpenSubKey(cadVerName);
            if (cadVerKey == null) continue;
            result.Add(new Tuple<string, string, string>(
              subKeyName,
              cadVerName,
              String.Format("{0}/{1}/{2}", cadKey, subKeyName, cadVerName)
            ));
          }
        }
      }
      return result;
    }


    /// <summary>
    /// Description is the app's full_name, or empty when absent; plugin entries that are not
    /// objects or lack name or dll are skipped.
    /// </summary>
    internal static void RegisterZwCADCommands(JObject jsonApp, string bundleDir)
    {
      // Get all ZwCAD versions in the registry
      var zwCadVers = GetZwCADVersions();
      // Cummulate Description information from Model
      var description = "";
      if (jsonApp.ContainsKey("full_name"))
        description = (string)jsonApp["full_name"];
      // Iterate through all ZwCAD Plugins specified in Model
      foreach (JToken jt in (JArray)jsonApp["zwcad_plugins"])
      {
        JObject pluginJson = jt as JObject;
        if (pluginJson == null) continue;
        // Check JSON structure validity
        var attribs = new string[] { "name", "dll" };
        if (attribs.Any(x => !pluginJson.ContainsKey(x))) continue;
        string pluginName = (string)pluginJson["name"];
        string pluginDll = (string)pluginJson["dll"];
        foreach (var cadver in zwCadVers)
        {
          var pluginKey = String.Format("{0}/Applications/{1}", cadver.Item3, pluginName);
          using var pluginRegKey = RegistryHelper.GetRegistryKey(pluginKey, true);
          // Dll IS present in bundle for this CAD version?
          var pluginDllLocation = Path.Combine(bundleDir, "Contents", "Windows", String.Format("zwcad{0}", cadver.Item1), pluginDll);
          // The DLL is looked up per first-level key, e.g. Item1 "2024" and dll "p.dll" give
          // bundleDir\Contents\Windows\zwcad2024\p.dll; versions without it get no values written.
          if (!File.Exists(pluginDllLocation)) continue;
          // Write values into Registry
          const int LOAD_WHENIDLE = 2;
          const int MANAGED_DOT_NET = 1;
          pluginRegKey.SetValue("LOADCTRLS", LOAD_WHENIDLE, RegistryValueKind.DWord);
          pluginRegKey.SetValue("MANAGED", MANAGED_DOT_NET, RegistryValueKind.DWord);
          pluginRegKey.SetValue("DESCRIPTION", description, RegistryValueKind.String);
          pluginRegKey.SetValue("LOADER", pluginDllLocation, RegistryValueKind.String);
        }
      }
    }


  }
}
