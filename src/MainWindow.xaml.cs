/*
 * A setup window that runs either an install or an uninstall through Installer, depending on the
 * flag passed to the constructor. The constructor sets the heading, intro and button for that mode
 * and hides the fields the mode doesn't use. In install mode it also pre-fills the folder and
 * options from Installer.FindExisting. Go_Click locks the form and runs the chosen Installer call
 * on a worker thread, while a Progress reports back to the bar and status text. A successful
 * install stores the folder for Launch_Click, and Snapshot renders the laid-out content to a PNG.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OopsSetup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed at construction; it picks both the constructor's layout and which Installer call
        /// Go_Click makes.
        /// </summary>
        readonly bool uninstall;
        // Only shown here; an earlier install's hotkey is carried over as it was.
        string hotkey = "^+Space";
        /// <summary>
        /// Set only after Install returns without throwing, and the Launch button only appears
        /// then, so Launch_Click never sees it unset.
        /// </summary>
        string folder;

        /// <summary>
        /// Set by App before Show for /shot. The window does nothing by itself at load that a
        /// snapshot must not trigger, so nothing reads it yet.
        /// </summary>
        public bool SnapshotMode { get; set; }

        public MainWindow(bool uninstall)
        {
            InitializeComponent();
            this.uninstall = uninstall;
            if (uninstall)
            {
                Heading.Text = "הסרת אופס, אנגלית";
                Intro.Text = "נסגור את הכלי ונמחק את הקבצים שלו, את קיצורי הדרך שלו ואת הרישום שלו ב-Windows. "
                           + "קבצים אחרים בתיקייה נשארים במקומם.";
                InstallFields.Visibility = Visibility.Collapsed;
                GoButton.Content = "הסרה";
                // Uninstall mode skips FindExisting and all pre-filling.
                return;
            }
            Heading.Text = "התקנת אופס, אנגלית";
            Intro.Text = "הכלי מזהה הקלדה בשפה הלא נכונה ומציע תיקון. ההתקנה היא למשתמש הזה בלבד, בלי הרשאות מנהל.";
            KeepBox.Visibility = Visibility.Collapsed;
            GoButton.Content = "התקנה";
            var ex = Installer.FindExisting();
            // The earlier installation's folder takes precedence over the default.
            FolderBox.Text = ex?.Folder ?? Installer.DefaultFolder;
            if (ex != null)
                Intro.Text += "\nמצאנו התקנה קודמת או את ההגדרות שלה: הן יישמרו ויעברו לגרסה החדשה.";
            // The "== true" comparison also covers a null ex; otherwise the checkboxes keep their
            // XAML state and hotkey keeps "^+Space".
            if (ex?.HasSettings == true)
            {
                AutoFixBox.IsChecked = ex.AutoFix; StickyBox.IsChecked = ex.Sticky; MuteBox.IsChecked = ex.Mute;
                hotkey = ex.FixHotkey;
            }
            // For example, "^+Space" is shown as "Ctrl+Shift+Space".
            HotkeyText.Text = "תיקון ידני: " + Installer.HotkeyLabel(hotkey);
        }

        async void Go_Click(object sender, RoutedEventArgs e)
        {
            // Disabling both stops a second click while a run is in progress.
            Form.IsEnabled = GoButton.IsEnabled = false;
            Bar.Visibility = Visibility.Visible;
            // Progress is built here on the UI thread, so reports from the worker thread are
            // posted back to it and can touch Bar and Status.
            var progress = new Progress<(double f, string s)>(p => { Bar.Value = p.f; Status.Text = p.s; });
            try
            {
                if (uninstall)
                {
                    // The checkbox is read before Task.Run, because WPF controls can't be read
                    // from the worker thread; the Options below are built here for the same
                    // reason.
                    bool keep = KeepBox.IsChecked == true;
                    await Task.Run(() => Installer.Uninstall(keep, progress));
                }
                else
                {
                    var o = new Installer.Options
                    {
                        Folder = FolderBox.Text.Trim(), FixHotkey = hotkey,
                        AutoFix = AutoFixBox.IsChecked == true, Sticky = StickyBox.IsChecked == true,
                        Mute = MuteBox.IsChecked == true, Startup = StartupBox.IsChecked == true,
                        StartMenu = StartMenuBox.IsChecked == true, Desktop = DesktopBox.IsChecked == true,
                    };
                    await Task.Run(() => Installer.Install(o, progress));
                    folder = o.Folder;
                    LaunchButton.Visibility = Visibility.Visible;
                }
                // Go is hidden only on success; the catch block brings it back instead.
                GoButton.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // The form opens again, so another folder can be tried.
                Bar.Visibility = Visibility.Collapsed;
                Status.Text = "משהו השתבש: " + ex.Message + "\nאפשר לתקן ולנסות שוב.";
                Form.IsEnabled = GoButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts the installed tool from the recorded folder, then closes setup.
        /// </summary>
        void Launch_Click(object sender, RoutedEventArgs e) { Installer.Launch(folder); Close(); }

        void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Saves the window's content as a PNG once it has laid out and rendered.</summary>
        public async Task Snapshot(string file)
        {
            // Awaiting an empty callback at ApplicationIdle lets the pending layout and render
            // work, which has higher priority, run first; without it ActualWidth and ActualHeight
            // can still be 0.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            var root = (FrameworkElement)Content;
            var dpi = VisualTreeHelper.GetDpi(root);
            // Pixel size is DIPs times the scale, so 480 DIPs at 150% gives 720 px; Ceiling keeps
            // a fractional last pixel.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file.
            using (var f = File.Create(file)) png.Save(f);
        }
    }
}
