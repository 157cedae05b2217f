namespace Brimeto.AuthAPI.View
{
  using System.Windows;
  using System.Windows.Controls;

  public partial class BrimetoAppCard : UserControl
  {
    /// <summary> Attached Property key used by <see cref="BrimetoAppCard"/> to determine
    /// whether the factory app is being used. The parent container should handle dragging
    /// itself. </summary>
    public static readonly DependencyProperty ShownFromAppProperty =
        DependencyProperty.RegisterAttached("ShownFromApp", typeof(bool), typeof(BrimetoAppCard), new PropertyMetadata(false));

    /// <summary> Updates the <see cref="ShownFromAppProperty"/> on input element </summary>
    public static void SetShownFromApp(UIElement element, bool value) =>
        element.SetValue(ShownFromAppProperty, value);

    /// <summary> Returns the <see cref="ShownFromAppProperty"/> of input element </summary>
    public static bool GetShownFromApp(UIElement element) =>
        (bool)element.GetValue(ShownFromAppProperty);


    /// <summary> Instantiates the <see cref="BrimetoAppCard"/> </summary>
    public BrimetoAppCard()
    {
      // Merge the theme before InitializeComponent so that resources referenced from the XAML can
      // already be found while it loads. Every card shares the one cached theme instance.
      NORRALINResources.InitialiseResources(Resources);
      InitializeComponent();
    }
  }
}
