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

    internal static List<Tuple<string, string, string>> GetZwCADVersions()
    {
      var result = new List<Tuple<string, string, string>>();
      var cadKey = "Software/ZWSOFT/ZWCAD";
      var regKey = RegistryHelper.GetRegistryKey(cadKey, false);
      if (regKey != null)
      {
        string[] subKeyNames = regKey.GetSubKeyNames();
        foreach (var subKeyName in subKeyNames)
        {
          var zwSolKey = regKey.OpenSubKey(subKeyName);
          if (zwSolKey == null) continue;
          string[] cadVerNames = zwSolKey.GetSubKeyNames();
          foreach (var cadVerName in cadVerNames)
          {
            var cadVerKey = zwSolKey.OpenSubKey(cadVerName);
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
        JObject zwpjo = jt as JObject;
        if (zwpjo == null) continue;
        // Check JSON structure validity
        var attribs = new string[] { "name", "dll" };
        if (attribs.Any(x => !zwpjo.ContainsKey(x))) continue;
        string zwpname = (string)zwpjo["name"];
        string zwpdll = (string)zwpjo["dll"];
        foreach (var cadver in zwCadVers)
        {
          var zwpkey = String.Format("{0}/Applications/{1}", cadver.Item3, zwpname);
          var zwpRegKey = RegistryHelper.GetRegistryKey(zwpkey, true);
          // Dll IS present in bundle for this CAD version?
          var zwpdlllocation = Path.Combine(bundleDir, "Contents", "Windows", String.Format("zwcad{0}", cadver.Item1), zwpdll);
          if (!File.Exists(zwpdlllocation)) continue;
          // Write values into Registry
          const int LOAD_WHENIDLE = 2;
          const int MANAGED_DOT_NET = 1;
          zwpRegKey.SetValue("LOADCTRLS", LOAD_WHENIDLE, RegistryValueKind.DWord);
          zwpRegKey.SetValue("MANAGED", MANAGED_DOT_NET, RegistryValueKind.DWord);
          zwpRegKey.SetValue("DESCRIPTION", description, RegistryValueKind.String);
          zwpRegKey.SetValue("LOADER", zwpdlllocation, RegistryValueKind.String);
        }
      }
    }


  }
}
