/*
 * Binds the settings panel to settings and client, writing result-folder and viewer choices to
 * settings; logging out clears settings and returns to the login page. UpdateUserInfo fills the
 * controls from settings, then polls the server's performance settings every eight seconds while
 * client.isUserLogin holds. ratio and isGPU hold the render mode, SetPerformanceSettings mirrors
 * them into the controls, and the change handlers send them to the server. isChange marks a change
 * in flight, so polling does not overwrite it and further changes are ignored until the send
 * finishes.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using RestSharp;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenderFarm
{
    /// <summary>
    /// Логика взаимодействия для SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsHelper settings;
        public APIHelper client;
        /// <summary>
        /// Time multiplier: 1, 2, 4 or 6 for the CPU levels, baseGPURatio for GPU.
        /// </summary>
        private int ratio = 1;
        private const int baseCPURatio = 1;
        private const int baseGPURatio = 6;
        private bool isGPU = false;
        private bool isChange = false;

        public SettingsPage()
        {
            InitializeComponent();
        }

        private void ChangeResultPath(object sender, RoutedEventArgs e)
        {
            var openDirectory = new VistaFolderBrowserDialog();
            if (openDirectory.ShowDialog() == true)
            {
                resultPath.Text = openDirectory.SelectedPath;
            }
        }

        private void EditResultPath(object sender, RoutedEventArgs e)
        {
            // ChangeResultPath only fills resultPath.Text and calls nothing on settings; the path
            // reaches settings here, from whatever text the box holds.
            settings.ChangeResultPath((sender as TextBox).Text);
        }

        private void ChangeExeForResultPath(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = "c:\\";
            openFileDialog.Filter = "Приложение (*.exe)|*.exe";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == true)
            {
                pathToExe.Text = openFileDialog.FileName;
            }
        }

        private void EditExeForResultPath(object sender, RoutedEventArgs e)
        {
            settings.ChangeExeForResultPath((sender as TextBox).Text);
        }

        private void ChangeAppForResult(object sender, RoutedEventArgs e)
        {
            if (PathToExePanel == null) return; // затычка

            if (ThisApp.IsChecked == true)
            {
                settings.isOpenResultThis = true;
                PathToExePanel.IsEnabled = false;
                return;
            }
            if (OtherApp.IsChecked == true)
            {
                settings.isOpenResultThis = false;
                PathToExePanel.IsEnabled = true;
            }
        }

        private void LogOut(object sender, RoutedEventArgs e)
        {
            client.LogOutClient();
            settings.ClearUserInfo();
            ((MainWindow)Application.Current.MainWindow).LoginUserPage();
        }

        public async void UpdateUserInfo()
        {
            AuthLabel.Content = client.username;
            pathToExe.Text = settings.GetExeForResultPath();
            resultPath.Text = settings.GetResultPath();
            if (settings.isOpenResultThis)
            {
                ThisApp.IsChecked = true;
                PathToExePanel.IsEnabled = false;
            } else
            {
                OtherApp.IsChecked = true;
                PathToExePanel.IsEnabled = true;
            }
            // The polling loop is awaited, so this method stays pending until client.isUserLogin
            // reads false at the top of an iteration.
            await UpdatePerformanceSettings();
        }

        private async Task<int> UpdatePerformanceSettings()
        {
            while (client.isUserLogin)
            {
                // The delay starts before the request, so iterations begin about 8 s apart unless
                // a request itself takes longer.
                var delayTask = Task.Delay(8000);
                IRestResponse response = await client.GetPerformanceSettings();
                dynamic data = JsonConvert.DeserializeObject(response.Content);

                // While isChange is set, server values are dropped for this round so they cannot
                // overwrite a local change not yet sent.
                if (data != null && !isChange)
                {
                    isGPU = data.render_type;
                    ratio = data.render_ratio;
                    SetPerformanceSettings();
                }
                await delayTask;
            }
            return 0;
        }

        public void SetPerformanceSettings()
        {
            // Ratios 1, 2, 4 and 6 select Base, Medium, High and Ultra; other values leave the
            // level buttons unchanged. In GPU mode the ratio is 6, equal to baseCPURatio*6, so
            // Ultra is checked too.
            switch (ratio)
            {
                case baseCPURatio: Base.IsChecked = true; break;
                case baseCPURatio*2: Medium.IsChecked = true; break;
                case baseCPURatio*4: High.IsChecked = true; break;
                case baseCPURatio*6: Ultra.IsChecked = true; break;
            }
            RatioLabel.Content = $"Коэффициент списания времени: {ratio}";
            if (isGPU)
            {
                GPU.IsChecked = true;
                CPUSetting.IsEnabled = false;
                RatioLabel.Content = $"Коэффициент списания времени: {baseGPURatio}";
            }
            else
            {
                CPU.IsChecked = true;
                CPUSetting.IsEnabled = true;
                // Eight cores per unit of ratio: Medium gives 2*8 = 16, Ultra 48.
                Cores.Content = (baseCPURatio * ratio * 8).ToString();
                RatioLabel.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        public async void ChangePerformance(object sender, RoutedEventArgs e)
        {
            if (isChange)
            {
                return;
            }
            isChange = true;
            RadioButton btn = sender as RadioButton;
            // A caption matching none of the four keeps the previous ratio.
            if (btn.Content.ToString() == "Базовая")
            {
                ratio = baseCPURatio;
            }
            if (btn.Content.ToString() == "Средняя")
            {
                ratio = baseCPURatio * 2;
            }
            if (btn.Content.ToString() == "Высокая")
            {
                ratio = baseCPURatio * 4;
            }
            if (btn.Content.ToString() == "Ультра")
            {
                ratio = baseCPURatio * 6;
            }
            SetPerformanceSettings();


            // isGPU is sent as 0 or 1; isChange clears only after the send completes, and polling
            // then applies server values again.
            await client.SetPerformanceSettings(Convert.ToInt32(isGPU), ratio);
            isChange = false;
        }

        public async void ChangeRenderType(object sender, RoutedEventArgs e)
        {
            if (isChange)
            {
                return;
            }
            isChange = true;
            RadioButton btn = sender as RadioButton;
            if (btn.Content.ToString() == "CPU")
            {
                isGPU = false;
                // Switching to CPU resets the level to Base instead of keeping the earlier CPU
                // ratio.
                ratio = baseCPURatio;
            }
            if (btn.Content.ToString() == "GPU")
            {
                isGPU = true;
                ratio = baseGPURatio;
            }
            SetPerformanceSettings();

            await client.SetPerformanceSettings(Convert.ToInt32(isGPU), ratio);
            isChange = false;
        }
    }
}
