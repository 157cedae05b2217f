namespace Brimeto.AuthAPI.View
{
  using System.Windows;
  using System.Windows.Controls;

  public partial class BrimetoWindowDecorators : UserControl
  {
    /// <summary> Attached property key used by the <seealso cref="BrimetoWindowDecorators"/> to 
    /// determine if license status hyperlink should be displayed. </summary>
    public static readonly DependencyProperty ShowLicenseStatusProperty = DependencyProperty.RegisterAttached(
        "ShowLicenseStatus", typeof(bool), typeof(BrimetoWindowDecorators), new PropertyMetadata(true));

    /// <summary> Updates the <see cref="ShowLicenseStatusProperty"/> for input element </summary>
    public static void SetShowLicenseStatus(UIElement element, bool value) =>
        element.SetValue(ShowLicenseStatusProperty, value);

    /// <summary> Returns the <see cref="ShowLicenseStatusProperty"/> of input element </summary>
    public static bool GetShowLicenseStatus(UIElement element) =>
        (bool)element.GetValue(ShowLicenseStatusProperty);


    /// <summary> Instantiates the <see cref="BrimetoWindowDecorators"/> </summary>
    public BrimetoWindowDecorators()
    {
      // The theme is merged before InitializeComponent so the XAML resolves theme resources while
      // loading. ShowLicenseStatus defaults to true unless it is set on an element.
      NORRALINResources.InitialiseResources(Resources);
      InitializeComponent();
    }
  }
}
