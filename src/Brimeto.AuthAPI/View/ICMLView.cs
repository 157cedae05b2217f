namespace Brimeto.AuthAPI.View
{
    using System.Windows;

    /// <summary> A view of a model, shown modal or modeless </summary>
    /// <typeparam name="T"> The View Model for the View </typeparam>
    public interface ICMLView<T>
    {
        /// <summary> The View's model </summary>
        T Model { get; set; }

        /// <summary> Display the dialog using Show() intended for modeless views. </summary>
        void Show();

        /// <summary> Display the dialog using ShowDialog() intended for modal views. </summary>
        bool? ShowDialog();

        /// <summary>Sets the keyboard focus on this element.</summary>
        bool Focus();

        /// <summary> Gets or sets window state </summary>
        WindowState WindowState { get; set; }

        /// <summary> The View's DataContext </summary>
        object DataContext { get; set; }

        /// <summary> Returns <c>true</c> if the actual view is of modal type. </summary>
        bool IsModal { get; }

        void ExecuteOnClick();

        /// <summary> Gets or sets a value indicating whether View is closed </summary>
        bool IsClosed { get; set; }

        /// <summary> Gets or sets a value indicating whether signal to continue execution of the parent method </summary>
        bool ContinueExecution { get; set; }
    }
}
