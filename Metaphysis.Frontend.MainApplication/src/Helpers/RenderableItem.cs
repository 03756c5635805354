/*
 * Wraps one flame as a render job whose state lives in dependency properties for data binding.
 * Render builds an AsyncLayerRenderingHelper and wires its begin, progress and complete events to
 * those properties. On completion it resets the state, saves the output to Target() (asking first
 * if the user stopped the run) and raises Rendered. Setting IsPaused or WantsToStop runs static
 * change callbacks that act on the helper made by the latest Render call. Width, height and
 * metadata properties read and write the flame directly.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Metaphysis.Core.Data;
using System.Windows.Media.Imaging;
using Metaphysis.Core.Renderer;

namespace Metaphysis.Frontend.MainApplication.Helpers {
  public sealed class RenderableItem : FrameworkElement {
    /// <summary>
    /// Helper from the latest Render call; each call replaces it.
    /// </summary>
    private AsyncLayerRenderingHelper _renderer;
    /// <summary>
    /// Set when a stop is confirmed; OnComplete reads it to choose between saving outright and
    /// asking first, then clears it.
    /// </summary>
    private bool _wasCancelled;

    #region Dependency properties

    /// <summary>
    /// Registered read-only, so ProgressText can only be set through this key, which
    /// OnProgressChanged uses.
    /// </summary>
    private static readonly DependencyPropertyKey ProgressTextPropertyKey = DependencyProperty.RegisterReadOnly("ProgressText", typeof(string), typeof(RenderableItem), new UIPropertyMetadata(""));

    public static readonly DependencyProperty FlameProperty = DependencyProperty.Register("Flame", typeof(MetaphysisFlame), typeof(RenderableItem), new UIPropertyMetadata(null));
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(RenderableItem), new UIPropertyMetadata((double)0, OnProgressChanged));
    public static readonly DependencyProperty IsRenderingProperty = DependencyProperty.Register("IsRendering", typeof(bool), typeof(RenderableItem), new UIPropertyMetadata(false));
    public static readonly DependencyProperty IsPausedProperty = DependencyProperty.Register("IsPaused", typeof(bool), typeof(RenderableItem), new UIPropertyMetadata(false, OnIsPausedChanged));
    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(string), typeof(RenderableItem), new UIPropertyMetadata(""));

    public static readonly DependencyProperty ProgressTextProperty = ProgressTextPropertyKey.DependencyProperty;
    public static readonly DependencyProperty ThumbnailProperty = DependencyProperty.Register("Thumbnail", typeof(BitmapSource), typeof(RenderableItem), new UIPropertyMetadata(null));
    public static readonly DependencyProperty TargetFileNameProperty = DependencyProperty.Register("TargetFileName", typeof(string), typeof(RenderableItem), new UIPropertyMetadata(""));
    public static readonly DependencyProperty WantsToStopProperty = DependencyProperty.Register("WantsToStop", typeof(bool), typeof(RenderableItem), new UIPropertyMetadata(false, OnWantsToStopChanged));

    private static void OnProgressChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      // Progress is a fraction: 0.456 becomes 45.6, rounds to 46 and shows as "46%".
      sender.SetValue(ProgressTextPropertyKey, Math.Round((double)e.NewValue * 100, 0) + "%");
    }

    private static void OnWantsToStopChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      var batchItemVM = sender as RenderableItem;

      // Only a change to true prompts; the resets to false here and in OnComplete return early.
      if (!((bool)e.NewValue))
        return;

      if (MessageBox.Show("Do you really want to stop the current render?", "Metaphysis",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
        batchItemVM._wasCancelled = true;
        batchItemVM._renderer.Stop();
      } else {
        // Put back to false so that a later request is a real change and fires this callback
        // again.
        batchItemVM.WantsToStop = false;
      }
    }

    private static void OnIsPausedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      var batchItemVM = sender as RenderableItem;
      bool isPaused = (bool)e.NewValue;

      // Outside a render only the flag changes. OnComplete clears IsRendering before IsPaused, so
      // its reset does not call Resume.
      if (!batchItemVM.IsRendering)
        return;

      if (isPaused) {
        batchItemVM._renderer.Pause();
        batchItemVM.StatusText = "Paused";
      } else {
        batchItemVM._renderer.Resume();
        batchItemVM.StatusText = "Rendering...";
      }
    }

    #endregion

    public RenderableItem(MetaphysisFlame correspondingFlame) {
      // Null is rejected because the wrapper properties below dereference Flame.
      if (correspondingFlame == null)
        throw new ArgumentException("The flame must not be null", "correspondingFlame");

      Flame = correspondingFlame;

      // Thumbnail mirrors the flame's own Thumbnail through a binding with the flame as source.
      SetBinding(ThumbnailProperty, new Binding("Thumbnail") { Source = Flame });
    }

    #region Properties 
    public MetaphysisFlame Flame {
      get { return (MetaphysisFlame)GetValue(FlameProperty); }
      set { SetValue(FlameProperty, value); }
    }

    /// <summary>
    /// The flame keeps its size as a Point of doubles; the getter truncates, and each setter keeps
    /// the other dimension.
    /// </summary>
    public int RenderWidth {
      get { return (int)Flame.Size.X; }
      set { Flame.Size = new Point(value, Flame.Size.Y); }
    }

    public int RenderHeight {
      get { return (int)Flame.Size.Y; }
      set { Flame.Size = new Point(Flame.Size.X, value); }
    }

    /// <summary>
    /// Plain wrappers over the flame; they raise no change notification of their own.
    /// </summary>
    public string DisplayName {
      get { return Flame.Name; }
      set { Flame.Name = value; }
    }

    public string Author {
      get { return Flame.Author; }
      set { Flame.Author = value; }
    }

    public string Description {
      get { return Flame.Description; }
      set { Flame.Description = value; }
    }

    public double Progress {
      get { return (double)GetValue(ProgressProperty); }
      set { SetValue(ProgressProperty, value); }
    }

    public bool IsRendering {
      get { return (bool)GetValue(IsRenderingProperty); }
      set { SetValue(IsRenderingProperty, value); }
    }

    public bool IsPaused {
      get { return (bool)GetValue(IsPausedProperty); }
      set { SetValue(IsPausedProperty, value); }
    }

    public string StatusText {
      get { return (string)GetValue(StatusTextProperty); }
      set { SetValue(StatusTextProperty, value); }
    }

    public Color PivotBackground {
      get { return Flame.PivotBackground; }
    }

    public BitmapSource Thumbnail {
      get { return (BitmapSource)GetValue(ThumbnailProperty); }
      set { SetValue(ThumbnailProperty, value); }
    }

    public string ProgressText {
      get { return (string)GetValue(ProgressTextProperty); }
      private set { SetValue(ProgressTextPropertyKey, value); }
    }

    public string TargetFileName {
      get { return (string)GetValue(TargetFileNameProperty); }
      set { SetValue(TargetFileNameProperty, value); }
    }

    public bool WantsToStop {
      get { return (bool)GetValue(WantsToStopProperty); }
      set { SetValue(WantsToStopProperty, value); }
    }
    #endregion

    public string Target() {
      // An explicit file name wins; null or empty falls back to the flame's DesiredTarget.
      if (string.IsNullOrEmpty(TargetFileName))
        return Flame.DesiredTarget;

      return TargetFileName;
    }

    /// <summary>
    /// Raised once a render has completed and its image has been saved or declined.
    /// </summary>
    public event EventHandler Rendered;

    public void Render() {
      // A new helper is made on every call; events are raised on the item's own dispatcher.
      _renderer = new AsyncLayerRenderingHelper(Flame, RenderWidth, RenderHeight, Flame.Quality, Dispatcher);

      _renderer.OnBegin += (s, e) => {
        // Setting IsRendering here lets later IsPaused changes reach the helper.
        StatusText = "Rendering...";
        IsRendering = true;
      };
      _renderer.OnProgress += (s, progress) => {
        // Reports that arrive once IsRendering is cleared are dropped, so they cannot overwrite
        // the zero set on completion.
        if (IsRendering) Progress = progress;
      };
      _renderer.OnComplete += (s, e) => {
        // The WantsToStop reset below prompts nothing because its callback ignores false.
        IsRendering = false;
        IsPaused = false;
        WantsToStop = false;
        StatusText = "";
        Progress = 0;

        // A normal finish saves straight to Target(); a confirmed stop asks whether to keep the
        // partial image.
        if (_wasCancelled == false) {
          _renderer.SaveLastRenderOutputToFile(Target());
        } else {
          if (MessageBox.Show("Do you want to save the incomplete render?", "Metaphysis", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
            _renderer.SaveLastRenderOutputToFile(Target());
          }

          // Cleared so the next Render of this item starts as not cancelled.
          _wasCancelled = false;
        }

        // Raised on every completion, after saving or declining.
        if (Rendered != null)
          Rendered(this, EventArgs.Empty);
      };

      _renderer.Start();
    }
  }
}
