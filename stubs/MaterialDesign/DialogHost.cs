// Stand-in for MaterialDesignThemes.Wpf.DialogHost and DialogHostEx: a ContentControl that, while IsOpen,
// shows its dialog content over its own content; ShowDialog completes when the host is closed.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((DialogHost)d).OnIsOpenChanged((bool)e.NewValue)));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost));

        private TaskCompletionSource<object> _closed;

        public DialogHost()
        {
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dialog.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            dialog.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });
            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            overlay.SetBinding(VisibilityProperty, new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            overlay.AppendChild(dialog);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(overlay);
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        /// <summary>
        /// Opening while already open replaces the pending task, where MaterialDesign's DialogHost
        /// throws InvalidOperationException.
        /// </summary>
        internal Task Show(object content)
        {
            _closed = new TaskCompletionSource<object>();
            DialogContent = content;
            IsOpen = true;
            return _closed.Task;
        }

        private void OnIsOpenChanged(bool isOpen)
        {
            if (isOpen) return;
            DialogContent = null;
            _closed?.TrySetResult(null);
            _closed = null;
        }
    }

    public static class DialogHostEx
    {
        /// <summary>
        /// Takes the host itself and its task gives no result, unlike MaterialDesign's extension
        /// method, which finds the enclosing host and returns the value the dialog was closed with.
        /// </summary>
        public static Task ShowDialog(DialogHost dialogHost, object content) => dialogHost.Show(content);
    }
}
