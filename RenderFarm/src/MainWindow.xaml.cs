using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace RenderFarm
{
    public partial class MainWindow : Window
    {
        public uint messageId;
        private readonly APIHelper client = new APIHelper();
        private readonly SettingsHelper settings = new SettingsHelper();

        public MainWindow()
        {
            InitializeComponent();
            // All three pages share this one client and this one settings object, so a login or a
            // changed setting on one page is seen by the others.
            LoginPage.client = FilesPage.client = SettingsPage.client = client;
            LoginPage.settings = FilesPage.settings = SettingsPage.settings = settings;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from OnSourceInitialized on. The hook must be added
            // here to receive WM_COPYDATA from a second start.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            client.CheckUpdate();
            // Remembered credentials log the user in at once.
            if (settings.login != "")
            {
                LoginPage.loginField.Text = settings.login;
                LoginPage.passwordField.Text = settings.password;
                LoginPage.LoginUser(this, e);
            }
        }

        // A second start of the program sends "scene||=||preview||=||name" (SingletoneEntryPoint.ShowRunningApp).
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == SingletoneEntryPoint.WM_COPYDATA)
            {
                var data = (SingletoneEntryPoint.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(SingletoneEntryPoint.COPYDATASTRUCT));
                // Parts are taken in the sender's order: [0] scene path, [1] preview path, [2]
                // scene name. An empty scene path means the second start carried no task.
                string[] taskInfo = data.lpData.Split(new[] { "||=||" }, StringSplitOptions.None);
                if (taskInfo[0] != "")
                {
                    FilesPage.reOpenPreview = taskInfo[1];
                    // The upload is discarded rather than awaited, so the message returns at once.
                    _ = FilesPage.UploadInfoFromSceneVray(taskInfo[0], File.OpenRead(taskInfo[0]), taskInfo[2]);
                }
                handled = true;
            }
            return IntPtr.Zero;
        }

        public async Task CreateTaskFromConsole()
        {
            string path = TasksHelper.GetInfoFromConsole("sceneFile");
            // GetInfoFromConsole gives "" when there is no sceneFile= argument, so then no task is
            // created.
            if (path != "")
            {
                await FilesPage.UploadInfoFromSceneVray(path, File.OpenRead(path), TasksHelper.GetInfoFromConsole("sceneName"));
            }
        }

        public void UpdateUserInfo()
        {
            FilesPage.UpdateUserInfo();
            SettingsPage.UpdateUserInfo();
        }

        public void LoginUserPage()
        {
            TabControl.Visibility = Visibility.Hidden;
            LoginPage.Visibility = Visibility.Visible;
        }
    }
}
