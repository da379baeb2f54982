/*
 * Toolbar control whose button clicks hand work to the main window it was built with. Each panel
 * button calls SwitchButtonActiveStyle with the clicked button, a string key, a new view, true,
 * the window's right dock container, 400 and Dock.Left. The viewpoint button sends an engine
 * script to the embedded browser, and the last button opens a web page.
 */
using ModularEngineer.Command;
using ModularEngineer.Views;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CefSharp;

namespace ModularEngineer.Controls
{
    /// <summary>
    /// MainToolBar.xaml 的交互逻辑
    /// </summary>
    public partial class MainToolBar : UserControl
    {
        private MainWindow _mainWindow;
        /// <summary>
        /// The window must be passed in here, because every handler dereferences _mainWindow
        /// without a null check.
        /// </summary>
        public MainToolBar(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
        }

        private void ShowObjectModelScheduleBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new view object is built on every click and handed to the window with this button
            // as sender.
            _mainWindow.SwitchButtonActiveStyle(sender, "objectModelSchedule", new ModelSchedule(_mainWindow), true,
                _mainWindow.RightDockContainer, 400, Dock.Left);

        }

        private void ShowObjectTreeBtn_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.SwitchButtonActiveStyle(sender, "objectTree", new ProfessionalStructure(_mainWindow, false), true, _mainWindow.RightDockContainer, 400, Dock.Left);
        }

        private void BtnAttribute_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.SwitchButtonActiveStyle(sender, "FeatureAttribute",
               new ModelAttribute(_mainWindow), true,
              _mainWindow.RightDockContainer, 400, Dock.Left);
        }

        private void BtnPartExport_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.SwitchButtonActiveStyle(sender,
                "exportTree", new ExportTree(_mainWindow), true,
                _mainWindow.RightDockContainer, 400, Dock.Left);
        }

        private void BtnDefaultViewpoint_Click(object sender, RoutedEventArgs e)
        {
            // The camera is reset to the first scene tag only; with no scene loaded there is
            // nothing to locate, so the click does nothing.
            if (GlobalSettings.Instance.SceneModelTag.Count == 0) return;
            var sceneId = GlobalSettings.Instance.SceneModelTag[0];
            // The script runs asynchronously; the handler neither waits for it nor reads a result.
            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.LocationModel(sceneId));
        }
        private void BtnDownloadOptLoader_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true on .NET Core and later so the URL opens in the default
            // browser instead of being run as an executable.
            Process.Start(new ProcessStartInfo { FileName = "https://www.npmjs.com/package/opt-rapid3d-loader", UseShellExecute = true });
        }
    }
}
