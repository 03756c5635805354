/*
 * Runs the main window: it loads a flame at start-up, routes toolbar commands (open, save, copy,
 * paste, undo, redo) to the flame browser and editor, and lets tabs be undocked into separate
 * section windows. When the Aero glass check passes, SetupChrome in the constructor replaces the
 * standard frame with a WindowChrome and a custom minimize/maximize/close panel. ApplyChrome then
 * runs from OnSourceInitialized, once a window handle exists, to extend the glass and hook
 * OnMessageHandle, which answers hit tests for the custom caption. When the check fails, the
 * chrome steps are skipped and the first two toolbar items are removed. A status bar shows
 * progress between StatusBeginProgress and StatusEndProgress.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using Metaphysis.Core.Data;
using Metaphysis.Core.Renderer;
using Metaphysis.Frontend.MainApplication.Helpers;
using System.Windows.Extensions;
using System.Windows.Media;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;

namespace Metaphysis.Frontend.MainApplication
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private members
        public string AppTitle = "";
        /// <summary>
        /// Window button panel built by SetupChrome; it is set only on the glass path, which is
        /// also the only path that registers the handlers using it (OnMessageHandle,
        /// OnWindowSizeChanged).
        /// </summary>
        private StackPanel _windowMenu;
        /// <summary>
        /// Starts at -1 so the first selection never matches it and always passes the guard in
        /// OnSelectedTab.
        /// </summary>
        private int _prevTabIndex = -1;
        /// <summary>
        /// Section windows opened by undocking; each is added in OnUndockButtonClick and removed
        /// through UnregisterWindow.
        /// </summary>
        private List<SectionWindow> _sectionWindows = new List<SectionWindow>();
        #endregion

        public MainWindow()
        {
            // AppTitle must be set before SetTitle("") below copies it into Title.
            AppTitle = "Metaphysis Technical Preview [" + Global.VersionString() + "]";
            this.InitializeComponent();

            // SetupChrome reads RootControl's row heights, so it has to run after
            // InitializeComponent.
            SetupChrome();
            SetTitle("");

            this.FlameBrowser.FlameSelected += new EventHandler(this.OnSelectedFlame);
        }

        /// <summary>
        /// An empty title shows AppTitle alone; "Spiral" shows AppTitle followed by " - Spiral".
        /// </summary>
        public void SetTitle(string title)
        {
            if (title == "")
            {
                this.Title = AppTitle;
                return;
            }
            this.Title = AppTitle + " - " + title;
        }

        /// <summary>
        /// Picks the tab to select after undockedItem is hidden. It prefers the tab to the right,
        /// or the one to the left when undockedItem is last. With 4 tabs and undockedItem at index
        /// 3, nextIndex becomes 4, which is out of range, so it falls back to 2. An item not found
        /// in the list starts the search at 0.
        /// </summary>
        internal TabItem FindNextTabItem(TabItem undockedItem)
        {
            int undockedIndex = -1;
            int nextIndex = 0;

            for (int t = 0; t < this.tbModes.Items.Count; t++)
            {
                if ((TabItem)this.tbModes.Items[t] == undockedItem)
                {
                    undockedIndex = t;
                    break;
                }
            }
            if (undockedIndex < 0)
            {
                nextIndex = 0;
            }
            else
            {
                nextIndex = undockedIndex + 1;
                if (nextIndex >= this.tbModes.Items.Count)
                {
                    if (undockedIndex > 0)
                    {
                        nextIndex = undockedIndex - 1;
                    }
                    else
                    {
                        nextIndex = 0;
                    }
                }
            }
            // If the chosen tab is hidden (such as an undocked one), it scans right from it for a
            // visible tab, then left from it. It returns null when no tab is visible.
            if (((TabItem)this.tbModes.Items[nextIndex]).Visibility != Visibility.Visible)
            {
                bool found = false;

                for (int t = nextIndex; t < this.tbModes.Items.Count; t++)
                {
                    if (((TabItem)this.tbModes.Items[t]).Visibility == Visibility.Visible)
                    {
                        nextIndex = t;
                        found = true;
                        break;
                    }
                }
                if (found == false)
                {
                    for (int t = nextIndex; t >= 0; t--)
                    {
                        if (((TabItem)this.tbModes.Items[t]).Visibility == Visibility.Visible)
                        {
                            nextIndex = t;
                            found = true;
                            break;
                        }
                    }
                    if (found == false) nextIndex = -1;
                }
            }

            if (nextIndex >= 0 && nextIndex < this.tbModes.Items.Count)
            {
                return (TabItem)this.tbModes.Items[nextIndex];
            }
            return null;
        }

        internal void UnregisterWindow(SectionWindow w)
        {
            // Called by a section window so the list no longer holds it.
            _sectionWindows.Remove(w);
        }

        internal void OnFlamePropertyChanged(object sender, object root, FlamePropertyChangedEventArgs args)
        {
        }

        /// <summary>
        /// Showing the bar before the first report matters, because StatusReportProgress ignores
        /// calls while the bar is Hidden.
        /// </summary>
        internal void StatusBeginProgress(string statusMessage)
        {
            this.StatusProgress.Visibility = Visibility.Visible;
            this.StatusReportProgress(0, statusMessage);
        }

        internal void StatusReportProgress(double progress, string statusMessage)
        {
            // Reports made outside a Begin/End pair are dropped, so neither the value nor the text
            // changes.
            if (this.StatusProgress.Visibility == Visibility.Hidden) return;
            this.StatusProgress.Value = progress;
            this.StatusText.Text = statusMessage;
        }

        internal void StatusEndProgress()
        {
            this.StatusProgress.Visibility = Visibility.Hidden;
            // Hides the bar first; later reports are ignored until StatusBeginProgress runs again.
            this.StatusText.Text = "Ready.";
        }

        /// <summary>
        /// WndProc hook added in ApplyChrome. It answers WM_NCHITTEST with 2 (HTCAPTION) over the
        /// empty caption strip, so dragging there moves the window. Over the window button panel it
        /// answers 1 (HTCLIENT), so those buttons still get clicks. Anything else returns zero with
        /// Handled false, leaving the default handling in place.
        /// </summary>
        protected IntPtr OnMessageHandle(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam, ref bool Handled)
        {
            bool ret = false;
            if (message == 0x0084) // WM_NCHITTEST
            {
                // WM_NCHITTEST packs screen coordinates into lParam as two signed 16-bit halves;
                // shifting left then right by 16 sign-extends the low half, so negative X on a
                // monitor left of the primary still comes out negative. Only the low 32 bits are
                // read, since a 64-bit lParam need not fit an int.
                int relX = (unchecked((int)lParam.ToInt64()) << 16) >> 16;
                int relY = unchecked((int)lParam.ToInt64()) >> 16;
                Point point = new Point(relX, relY);
                // The coordinates are device pixels; Left, Top and the widths below are
                // device-independent units, so the point is converted first.
                point = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(point);

                // After this step the point is relative to the window's top-left corner, matching
                // the margins and widths compared below.
                point.X -= (int)this.Left;
                point.Y -= (int)this.Top;

                // The caption strip lies below the top margin and above CaptionHeight plus that
                // margin. Horizontally it runs from just right of the toolbar to just left of the
                // tab headers and window buttons. With ActualWidth 1000, right margin 8, buttons
                // 104 and tabs 300, X must be under 588.
                ret = (point.Y < (int)(((WindowChrome)GetValue(WindowChrome.WindowChromeProperty)).CaptionHeight + RootControl.Margin.Top) && 
                       point.Y > (int)(RootControl.Margin.Top) && 
                       point.X > (int)(RootControl.Margin.Left + GetToolBandWidth(ToolBar)) &&
                       point.X < (int)(this.ActualWidth - GetToolBandWidth(_windowMenu) - GetTabBandWidth() - RootControl.Margin.Right));

                // Region covered by the window buttons at the top right. It is checked after the
                // caption test so it overrides it and keeps the buttons clickable.
                if (point.X > (int)(this.ActualWidth - GetToolBandWidth(_windowMenu) - RootControl.Margin.Right - _windowMenu.Margin.Right))
                {
                    if (point.X < this.ActualWidth - RootControl.Margin.Right)
                    {
                        if (point.Y < (int)(((WindowChrome)GetValue(WindowChrome.WindowChromeProperty)).CaptionHeight + RootControl.Margin.Top))
                        {
                            Handled = true;
                            return new IntPtr(1);
                        }
                    }
                }
            }
            Handled = ret;
            if (!ret) return System.IntPtr.Zero;
            return new IntPtr(2);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs here because ApplyChrome needs the window handle and the tab control's applied
            // template, neither of which exists in the constructor.
            ApplyChrome();
        }

        protected void SetupChrome()
        {
            // On failure the window keeps its normal frame, and _windowMenu stays null.
            if (!WindowsVistaOrHigher) return;

            WindowChrome chrome = new WindowChrome();
            chrome.UseGlassFrame = true;
            chrome.ClientBorderThickness = new Thickness(8);
            // The caption covers the first two grid rows, less 7, plus the top border. Rows of 30
            // and 24 with a border of 8 give 30 + 24 - 7 + 8 = 55.
            chrome.CaptionHeight = RootControl.RowDefinitions[0].Height.Value + RootControl.RowDefinitions[1].Height.Value - 7 + chrome.ClientBorderThickness.Top;
            chrome.RoundCorners = true;
            chrome.RoundCornersRadius = 4;

            // Insets the content by the glass border so it does not draw over the resize edges.
            RootControl.Margin = chrome.ClientBorderThickness;
            WindowStyle = WindowStyle.None;

            SetValue(WindowChrome.WindowChromeProperty, chrome);
            SetValue(WindowChrome.HitTestableProperty, true);
            this.SizeChanged += new SizeChangedEventHandler(OnWindowSizeChanged);

            // Sits in grid row 1 with a raised Z-index so it stays above other content placed
            // there. Its 104 width is counted again in GetToolBandWidth and reserved by the tab
            // header margin in ApplyChrome.
            _windowMenu = new StackPanel();
            _windowMenu.Orientation = Orientation.Horizontal;
            _windowMenu.Height = 26;
            _windowMenu.VerticalAlignment = VerticalAlignment.Top;
            _windowMenu.Width = 104;
            _windowMenu.HorizontalAlignment = HorizontalAlignment.Right;
            _windowMenu.Margin = new Thickness(0, -11, 0, 0);
            _windowMenu.SetValue(Grid.RowProperty, 1);
            _windowMenu.SetValue(Panel.ZIndexProperty, 101);

            // Children are added in the order minimize, maximize, close; OnWindowSizeChanged
            // relies on the maximize button being at index 1.
            Button minButton = new Button();
            minButton.Style = (Style)Application.Current.FindResource("ChromeMinButton");
            minButton.Click += new RoutedEventHandler(OnChromeMinButtonClick);
            _windowMenu.Children.Add(minButton);

            Button maxButton = new Button();
            maxButton.Style = (Style)Application.Current.FindResource("ChromeMaxButton");
            maxButton.Click += new RoutedEventHandler(OnChromeMaxButtonClick);
            _windowMenu.Children.Add(maxButton);

            Button closeButton = new Button();
            closeButton.Style = (Style)Application.Current.FindResource("ChromeCloseButton");
            closeButton.Click += new RoutedEventHandler(OnChromeCloseButtonClick);
            _windowMenu.Children.Add(closeButton);

            RootControl.Children.Add(_windowMenu);
        }

        protected void ApplyChrome()
        {
            Global.HandleFirstStart();
            // The header panel exists only after the template is applied, so this lookup depends
            // on running after OnSourceInitialized. The tab headers sit at the right, clear of the
            // toolbar at the left.
            TabPanel t = (TabPanel)tbModes.Template.FindName("HeaderPanel", tbModes);
            t.HorizontalAlignment = HorizontalAlignment.Right;
            // Without glass, the layout is adjusted and the method returns before the message hook
            // is added.
            if (!WindowsVistaOrHigher)
            {
                this.tbModes.Margin = new Thickness(0, 6, 0, 0);
                this.Placeholder.Background = (Brush)this.FindResource("ToolbarBackground");

                // Index 1 is removed before index 0 so the first removal does not shift the second
                // target.
                ToolBar.Children.RemoveAt(1);
                ToolBar.Children.RemoveAt(0);
                return;
            }
            var wih = new WindowInteropHelper(this);
            var hwndSource = HwndSource.FromHwnd(wih.Handle);
            hwndSource.AddHook(OnMessageHandle);
            // The glass reaches one unit below the caption height at the top and matches the
            // 8-unit client border on the other sides.
            GlassHelper.ExtendGlassFrame(this, new Thickness(8, ((WindowChrome)GetValue(WindowChrome.WindowChromeProperty)).CaptionHeight + 1, 8, 8));
            
            // Keeps the right-aligned tab headers clear of the 104-wide window button panel.
            t.Margin = new Thickness(0, 0, 113, 0);

            ControlRow.Height = new GridLength(24);
            
            tbModes.Margin = new Thickness(0, 0, 0, 0);
            ToolBar.Margin = new Thickness(0, -4, 0, 0);

            tbModes.BorderThickness = new Thickness(0);
            Placeholder.Margin = new Thickness(0, -8, 0, 0);
            Placeholder.Background = (Brush)this.FindResource("TitlebarWhiteFade");
            Placeholder.OpacityMask = (Brush)this.FindResource("TitlebarWhiteFadeOpacity");

            Placeholder.Margin = new Thickness(0, 0, 0, 1);

            Style s = (Style)this.FindResource("TabRowButtonRoot");
            // Tabs are restyled here, after the template is applied, on the glass path only.
            foreach (TabItem tab in tbModes.Items)
            {
                tab.Style = s;
            }
            
        }

        /// <summary>
        /// Sums the widths of a panel's children: Borders by their declared Width, other elements
        /// by ActualWidth. A Control child is read as a Button, and anything that is neither a
        /// Border nor a Control is cast to Panel.
        /// </summary>
        protected double GetToolBandWidth(StackPanel toolbar)
        {
            double result = 0;
            foreach (UIElement e in toolbar.Children)
            {
                if (e is System.Windows.Controls.Border)
                {
                    result += ((System.Windows.Controls.Border)e).Width;
                }
                else
                {
                    double newWidth = (e is System.Windows.Controls.Control) ?
                                      (e as System.Windows.Controls.Button).ActualWidth :
                                      ((System.Windows.Controls.Panel)e).ActualWidth;
                    result += newWidth;
                }
            }
            return result;
        }

        /// <summary>
        /// Total rendered width of the tab headers, read from the same HeaderPanel template part
        /// that ApplyChrome aligns.
        /// </summary>
        protected double GetTabBandWidth()
        {
            TabPanel t = (TabPanel)tbModes.Template.FindName("HeaderPanel", tbModes);
            double result = 0;
            foreach (UIElement c in t.Children)
            {
                result += ((TabItem)c).ActualWidth;
            }
            return result;
        }

        protected void NewFlame()
        {
            // Index 0 must be assigned before AssignedFlame is read and handed to the editor.
            // CurrentOpenFile becomes null, so a remembered path is cleared on close.
            FlameBrowser.Library = new MetaphysisFlameLibrary();
            FlameBrowser.AssignedFlameIndex = 0;
            this.Editor.AssignedFlame = FlameBrowser.AssignedFlame;
            Global.CurrentOpenFile = null;
            FlameBrowser.GenerateThumbnails();
        }

        /// <summary>
        /// Follows the same order as NewFlame. It also records the path both as the current file
        /// and as the last-opened flame.
        /// </summary>
        protected void OpenFlame(string fileName)
        {
            FlameBrowser.FlameDocumentPath = fileName;
            FlameBrowser.AssignedFlameIndex = 0;
            this.Editor.AssignedFlame = FlameBrowser.AssignedFlame;
            Global.CurrentOpenFile = fileName;
            Global.Settings.LastOpenedFlame = fileName;
            FlameBrowser.GenerateThumbnails();
        }

        protected bool WindowsVistaOrHigher
        {
            get
            {
                // True only when the detected theme is Aero and the glass test passes; the OS
                // version is not checked directly.
                return (Global.DetectedTheme == GlobalTheme.Aero) &&
                       (Helpers.GlassHelper.TestForGlassAbility());
            }
        }

        private void OnSelectedFlame(object sender, EventArgs e)
        {
            // Wired to FlameBrowser.FlameSelected in the constructor.
            Editor.ForceFlameUpdateAnnounceOnSubcontrols(FlameBrowser.AssignedFlame);
        }

        // ==================================================

        private void OnUndockButtonClick(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must hold the TabItem to undock.
            TabItem tab = (TabItem)(((Button)sender).Tag);
            TabItem nextTab =  null;
            SectionWindow sectionWindow = new SectionWindow();
            UIElement content = tab.Content as UIElement;

            // A tab with no content has already been undocked, so the click does nothing.
            if (tab.Content == null) return;
            // The content is detached from the tab before being placed in the section window,
            // because a WPF element can have only one logical parent.
            tab.Content = null;
            // The tab is collapsed before FindNextTabItem runs, so its visibility check skips this
            // tab.
            tab.Visibility = Visibility.Collapsed;

            nextTab = FindNextTabItem(tab);
            if (nextTab != null) nextTab.IsSelected = true;

            sectionWindow.SourceTab = tab;
            sectionWindow.Icon = UndockHelper.GetUndockedWindowIcon(tab);
            // Expects the tab header to be a Label whose content is a string; otherwise the title
            // is null.
            sectionWindow.Title = ((Label)tab.Header).Content as string;
            sectionWindow.ContentContainer.Child = content;
            sectionWindow.ParentWindow = this;
            sectionWindow.Show();

            _sectionWindows.Add(sectionWindow);
        }

        private void OnSelectedBrowseTab(object sender, RoutedEventArgs e)
        {
            // Renders a new preview only when the flame has changed since the last render.
            if (FlameBrowser.AssignedFlame != null && FlameBrowser.AssignedFlame.HasChanged) FlameBrowser.RenderPreview(FlameBrowser.AssignedFlame);
        }

        private void OnUnselectedBrowseTab(object sender, RoutedEventArgs e)
        {
            ;
        }


        private void OnSelectedTab(object sender, SelectionChangedEventArgs e)
        {
            // Repeated events that keep the same index are ignored.
            if (_prevTabIndex == this.tbModes.SelectedIndex) return;

            // The browse tab is taken to be the last tab. With 3 tabs, moving to index 2 calls
            // OnSelectedBrowseTab, and leaving index 2 for 0 calls OnUnselectedBrowseTab.
            if (this.tbModes.SelectedIndex == (this.tbModes.Items.Count - 1))
            {
                OnSelectedBrowseTab(this, null);
            }
            else if (this.tbModes.SelectedIndex != (this.tbModes.Items.Count - 1) && _prevTabIndex == (this.tbModes.Items.Count - 1))
            {
                OnUnselectedBrowseTab(this, null);
            }
            _prevTabIndex = this.tbModes.SelectedIndex;
        }

        private void OnToolbarAboutClick(object sender, RoutedEventArgs e)
        {
            AboutWindow w = new AboutWindow();
            w.Show();
        }

        private void OnToolbarOpenClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "Metaphysis Parameters (*.metaphysis)|*.metaphysis|Apophysis Parameters (*.flame;*.flam3;*.flam4)|*.flame;*.flam3;*.flam4|All files (*.*)|*.*";
            dialog.Title = "Open parameters...";
            // The dialog's result is not checked; a cancelled dialog leaves FileName empty, so
            // nothing opens.
            dialog.ShowDialog();

            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                OpenFlame(dialog.FileName);
            }
        }

        private void OnToolbarSaveClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Filter = "Metaphysis Parameters (*.metaphysis)|*.metaphysis|Apophysis Parameters (*.flame;*.flam3;*.flam4)|*.flame;*.flam3;*.flam4|All files (*.*)|*.*";
            dialog.Title = "Save parameters...";
            dialog.ShowDialog();

            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                // The save format comes from Global.GetTypeFromFileName applied to the chosen
                // name.
                FlameBrowser.SaveOpenDocument(dialog.FileName, Global.GetTypeFromFileName(dialog.FileName));
            }
        }

        private void OnToolbarCopyClick(object sender, RoutedEventArgs e)
        {
            if (FlameBrowser.AssignedFlame != null)
            {
                FlameBrowser.AssignedFlame.CopyToClipboard();
            }
        }

        private void OnToolbarPasteClick(object sender, RoutedEventArgs e)
        {
            if (FlameBrowser.AssignedFlame == null) return;
            FlameBrowser.AssignedFlame.PasteFromClipboard();
            // Paste, undo and redo replace the flame's layers, so the editor is handed the flame again.
            Editor.ForceFlameUpdateAnnounceOnSubcontrols(FlameBrowser.AssignedFlame);
            // After the editor, the preview, the flame thumbnail and each layer's thumbnail are
            // rebuilt from the pasted data.
            FlameBrowser.RenderPreview(FlameBrowser.AssignedFlame);
            FlameBrowser.AssignedFlame.Thumbnail = ManagedRenderer.CreateThumbnailOf(FlameBrowser.AssignedFlame, Global.RootWindow.Dispatcher);
            foreach (var layer in FlameBrowser.AssignedFlame.Layers)
                Global.UpdateThumbnailOfLayer(layer);
        }

        private void OnToolbarUndoClick(object sender, RoutedEventArgs e)
        {
            if (FlameBrowser.AssignedFlame != null) 
            {
                FlameBrowser.AssignedFlame.Undo();
                // The editor is reannounced before the previews update, matching the order used
                // after a paste.
                Editor.ForceFlameUpdateAnnounceOnSubcontrols(FlameBrowser.AssignedFlame);
                Global.UpdateAllPreviews(FlameBrowser.AssignedFlame);
            }
        }

        private void OnToolbarRedoClick(object sender, RoutedEventArgs e)
        {
            if (FlameBrowser.AssignedFlame != null) 
            {
                FlameBrowser.AssignedFlame.Redo();
                Editor.ForceFlameUpdateAnnounceOnSubcontrols(FlameBrowser.AssignedFlame);
                Global.UpdateAllPreviews(FlameBrowser.AssignedFlame);
            }
        }

        private void OnCloseSignalReceived(object sender, EventArgs e)
        {
            // Reads the setting from Properties.Settings.Default, while start-up reads
            // Global.Settings.RememberLastOpened.
            bool isRememberLastFlame = Properties.Settings.Default.RememberLastOpened;
            if (isRememberLastFlame)
            {
                Global.Settings.LastOpenedFlame = Global.CurrentOpenFile;
            }
            Global.Settings.Save();
            // Settings are saved first, because Environment.Exit ends the process immediately,
            // section windows included.
            Environment.Exit(0);
        }

        private void OnCompletedLoading(object sender, RoutedEventArgs e)
        {
            // Start-up picks the first that applies: the command-line file, then the remembered
            // last flame, then the default flame, and otherwise a new empty library.
            if (!string.IsNullOrEmpty(Global.CommandLineArguments.FileName))
            {
                OpenFlame(Global.CommandLineArguments.FileName);
                return;
            }

            bool rememberLastOpened = Global.Settings.RememberLastOpened;
            string lastOpenedFlamePath = Global.Settings.LastOpenedFlame;
            
            if (rememberLastOpened && !string.IsNullOrEmpty(lastOpenedFlamePath))
            {
                OpenFlame(lastOpenedFlamePath);
                return;
            }

            if (!string.IsNullOrEmpty(Global.Settings.DefaultFlame))
            {
                OpenFlame(Global.Settings.DefaultFlame);
                return;
            }

            NewFlame();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Maximized windows lose part of the frame at the top, so the panel is moved up only 7
            // instead of 11.
            _windowMenu.Margin = new Thickness(0, WindowState == WindowState.Maximized ? -7 : -11, 0, 0);
            // Index 1 is the maximize button, by SetupChrome's order; its style switches to a
            // restore look while maximized.
            Button maxButton = ((Button)_windowMenu.Children[1]);
            maxButton.Style = (Style)Application.Current.FindResource(WindowState == WindowState.Maximized ? "ChromeRestoreButton" : "ChromeMaxButton");
        }

        private void OnChromeMinButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized; 
        }

        private void OnChromeMaxButtonClick(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window becomes maximized.
            this.WindowState = (this.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnChromeCloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnToolbarLogClick(object sender, RoutedEventArgs e)
        {
            LogWindow w = new LogWindow();
            w.Show();
        }

    }
}
