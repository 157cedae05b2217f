namespace Brimeto.AuthAPI.View
{
  using System.Windows;

  /// <summary> NORRALIN design implementation of <seealso cref="ICMLView{T}"/> </summary>
  /// <typeparam name="T"> The View Model for the View </typeparam>
  public class NORRALINDummyModalView<T> : ICMLView<T>
  {
    /// <summary> The View's model </summary>
    public T Model { get; set; }

    /// <summary> Display the dialog using Show() intended for modeless views. </summary>
    public void Show()
    {
    }

    /// <summary> Display the dialog using ShowDialog() intended for modal views. </summary>
    public bool? ShowDialog()
    {
      // Always reports a dialog result of true, as if the dialog were accepted, without showing
      // anything.
      return true;
    }

    /// <summary>Sets the keyboard focus on this element.</summary> 
    public bool Focus()
    {
      // Always reports that focus was taken, although no element exists.
      return true;
    }

    /// <summary> Gets or sets window state </summary>
    public WindowState WindowState { get; set; }

    /// <summary> The View's DataContext </summary>
    public object DataContext { get; set; }

    /// <summary> Returns <c>true</c> if the actual view is of modal type. </summary>
    public virtual bool IsModal => true;

    /// <summary>
    /// Intentionally does nothing. IsClosed stays false and ContinueExecution stays true unless a
    /// caller changes them.
    /// </summary>
    public void ExecuteOnClick()
    {

    }

    /// <summary> Gets or sets a value indicating whether View is closed </summary>
    public bool IsClosed { get; set; } = false;

    /// <summary> Gets or sets a value indicating whether signal to continue execution of the parent method </summary>
    public bool ContinueExecution { get; set; } = true;
  }


  /// <summary> NORRALIN design implementation of <seealso cref="ICMLView{T}"/> </summary>
  public class NORRALINDummyModelessView<T> : NORRALINDummyModalView<T>
  {
    /// <summary> Returns <c>true</c> if the actual view is of modal type. </summary>
    public override bool IsModal => false;
  }
}
