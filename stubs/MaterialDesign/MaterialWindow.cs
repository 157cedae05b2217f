// Stand-in for MaterialDesignExtensions.Controls.MaterialWindow: a plain WPF Window (ProgressDialog's base).
namespace MaterialDesignExtensions.Controls
{
    public class MaterialWindow : System.Windows.Window
    {
    }
}
