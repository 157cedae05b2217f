namespace Brimeto.AuthAPI.View
{
  using System;

  /// <summary> Brimeto-Licensing major model to communicate progress </summary>
  /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
  public class ProgressModel : System.ComponentModel.INotifyPropertyChanged
  {
    #region MEMBERS
    /// <summary> INotifyPropertyChanged contract </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary> The window's title </summary>
    public string WindowTitle { get; set; }

    /// <summary> The primary model being processed </summary>
    public ProgressProcessModel MainProcess { get; private set; } = new ProgressProcessModel();

    /// <summary> The secondary model being processed </summary>
    public ProgressProcessModel Subprocess { get; private set; } = new ProgressProcessModel() { IsVisible = false };

    /// <summary> The parental <see cref="LeaseManager"/> </summary>
    public LeaseManager AppLeaseManager { get; private set; }

    /// <summary> A minor event to signal that processing is to end </summary>
    public event EventHandler FlowEnding;
    #endregion

    #region CTOR

    /// <summary>
    /// Delegates with a null lease manager, so AppLeaseManager can be null for windows created this
    /// way.
    /// </summary>
    public ProgressModel() : this(null) { }
    /// <summary>
    /// A new model starts with an indeterminate main process over 0–100 and a hidden subprocess.
    /// </summary>
    public ProgressModel(LeaseManager leaseManager)
    {
      // The title defaults to Texts.LongProcess until a caller assigns its own.
      WindowTitle = Texts.LongProcess;
      // Stored as given, with no null check. Consumers must handle a missing lease manager.
      AppLeaseManager = leaseManager;
    }
    #endregion
  }

  /// <summary> A process model for <see cref="ProgressModel"/> </summary>
  /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
  public class ProgressProcessModel : System.ComponentModel.INotifyPropertyChanged
  {
    /// <summary> INotifyPropertyChanged contract </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary> Gets or sets the UI description prompt </summary>
    public string Description { get; set; }

    /// <summary> Gets or sets the UI detail text </summary>
    public string Detail { get; set; }

    /// <summary> Gets or sets the value of the progress indicator </summary>
    public long Value { get; set; } = 0L;

    /// <summary> Gets or sets the minimum value of the progress indicator </summary>
    public long Minimum { get; set; } = 0L;

    /// <summary> Gets or sets the maximum value of the progress indicator </summary>
    public long Maximum { get; set; } = 100L;

    /// <summary> Gets or sets a value indicating whether progress is indeterminate </summary>
    public bool IsIndeterminate { get; set; } = true;

    /// <summary> Gets or sets a value indicating whether this progress model is being displayed </summary>
    public bool IsVisible { get; set; } = true;

  }
}
