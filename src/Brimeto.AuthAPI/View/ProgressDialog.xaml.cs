namespace Brimeto.AuthAPI.View
{
  using MaterialDesignExtensions.Controls;

  /// <summary> Brimeto composite ProgressDialog </summary>
  public partial class ProgressDialog : MaterialWindow
  {
    /// <summary> Gets the window's <see cref="DataContext"/> </summary>
    public ProgressModel Model => DataContext as ProgressModel;

    /// <summary> Instantiates the <see cref="ProgressDialog"/> </summary>
    public ProgressDialog()
    {
      NORRALINResources.InitialiseResources(Resources);
      InitializeComponent();
      // This runs after InitializeComponent, so it replaces any DataContext set in XAML. Model
      // returns null if DataContext is later set to anything that is not a ProgressModel.
      DataContext = new ProgressModel();
    }
  }
}
