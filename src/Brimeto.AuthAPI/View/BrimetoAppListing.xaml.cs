/*
 * User control that merges the shared theme into its resources before InitializeComponent, so its
 * XAML can resolve theme keys.
 */
namespace Brimeto.AuthAPI.View
{
  using System.Windows.Controls;

  public partial class BrimetoAppListing : UserControl
  {
    /// <summary> Instantiates the <see cref="BrimetoAppListing"/> </summary>
    public BrimetoAppListing()
    {
      NORRALINResources.InitialiseResources(Resources);
      InitializeComponent();
    }
  }
}
