namespace Brimeto.AuthAPI.View
{
  using System;
  using System.Windows;
  using System.Collections.Generic;

  /// <summary> Provide static methods to handle resource dictionaries within Brimeto assembly. </summary>
  public static class NORRALINResources
  {
    /// <summary> Gets the current assembly name </summary>
    public static string Assembly
    {
      get
      {
        // Resolved on first use and then reused. A null or blank cached value triggers the lookup
        // again.
        if (string.IsNullOrWhiteSpace(_assemblyName))
          _assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        return _assemblyName;
      }
    }

    /// <summary> ResourceDict of THIS assembly to act as the
    /// main Brimeto Theme. </summary>
    public static void InitialiseResources(ResourceDictionary resources)
    {
      // The same cached theme instance is added on every call. Calling this twice on one
      // dictionary adds it twice.
      resources.MergedDictionaries.Add(GetTheme());
    }

    /// <summary> Add ResourceDictionaries contained within this assembly
    /// to the provided input ResourceDictionary </summary>
    /// <param name="resourceDictionary"> Name of ResourceDict to add
    /// (do not specify assembly path) </param>
    public static void AddResourceDictionaries(ResourceDictionary resources, string resourceDictionary)
    {
      resources.MergedDictionaries.Add(GetResourceDictionary(resourceDictionary));
    }

    /// <summary>
    /// Dictionaries are added in array order, so on duplicate keys a later entry wins over an
    /// earlier one. A null array throws before anything is added.
    /// </summary>
    public static void AddResourceDictionaries(ResourceDictionary resources, string[] resourceDictionaries)
    {
      foreach (var dict in resourceDictionaries)
        resources.MergedDictionaries.Add(GetResourceDictionary(dict));
    }

    /// <summary> Get a composite theme ResourceDictionary including
    /// base, brushes and styles. </summary>
    public static ResourceDictionary GetTheme()
    {
      // The composite is built only once. Later callers get the same instance, including any
      // changes made to it.
      if (_theme == null)
      {
        _theme = GetResourceDictionary("View/BrimetoTheme.xaml");
        // Order matters: later merged dictionaries override earlier keys, so the styles come last
        // and can use the converters and colours.
        var paths = new string[] {
          "View/WPFConverters.xaml",
          "View/BrimetoThemeColours.xaml",
          "View/BrimetoThemeStyles.xaml",
        };
        foreach (var p in paths)
          _theme.MergedDictionaries.Add(GetResourceDictionary(p));
      }
      return _theme;
    }

    /// <summary> Get a new ResourceDictionary from the input name. The 
    /// method will cache the Dictionaries after the first call. </summary>
    public static ResourceDictionary GetResourceDictionary(string name)
    {
      if (!_cache.ContainsKey(name))
        _cache[name] = new ResourceDictionary
        {
          Source = new Uri("pack://application:,,,/" + Assembly + ";component/" + name, UriKind.Absolute)
        };
      return _cache[name];
    }


    private static ResourceDictionary _theme = null;
    private static string _assemblyName = null;
    private static Dictionary<string, ResourceDictionary> _cache = new Dictionary<string, ResourceDictionary>();
  }
}
