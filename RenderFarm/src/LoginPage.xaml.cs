/*
 * Runs the sign-in form, where the password can be typed into a plain text box or into the masked
 * securePasswordField, and handlers keep the two in step and switch between them. LoginUser sends
 * the login and whichever password is active through client. On success it stores both in settings
 * and hands control to the main window, and on failure it shows a warning. The public client and
 * settings fields must be assigned before the login button or the save-credentials box is used.
 */
using Ookii.Dialogs.Wpf;
using RestSharp;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RenderFarm;

namespace RenderFarm
{
    /// <summary>
    /// Логика взаимодействия для LoginPage.xaml
    /// </summary>
    public partial class LoginPage : UserControl
    {
        public APIHelper client;
        public SettingsHelper settings;
        /// <summary>
        /// Starts as a detached empty box, and SecurePasswordChange replaces it with the
        /// PasswordBox whose password changed; LoginUser, ChangeIsHidePassword and ClearFields use
        /// whatever it holds then.
        /// </summary>
        private PasswordBox secureBox = new PasswordBox();
        private bool isHidePassword = false;

        public LoginPage()
        {
            InitializeComponent();
        }

        public async void LoginUser(object sender, RoutedEventArgs e)
        {
            MainWindow main = (MainWindow)Application.Current.MainWindow;
            main.Preloader.Visibility = Visibility.Visible;
            Warning.Visibility = Visibility.Hidden;
            var password = passwordField.Text;
            if (isHidePassword)
            {
                password = secureBox.Password;
            }
            // Success is judged by client.isUserLogin after the call, not by the response status;
            // the response is read only to pick the failure message.
            IRestResponse response = await client.LoginClient(loginField.Text, password);
            if (client.isUserLogin)
            {
                settings.login = loginField.Text;
                settings.password = password;
                // Awaited before the views are swapped, so the preloader stays up until this step
                // finishes.
                await main.CreateTaskFromConsole();
                main.UpdateUserInfo();
                main.LoginPage.Visibility = Visibility.Hidden;
                main.TabControl.Visibility = Visibility.Visible;
                main.Preloader.Visibility = Visibility.Hidden;
                // Runs after the credentials were copied into settings, so clearing the form keeps
                // them.
                ClearFields();
            }
            else
            {
                dynamic data = JsonConvert.DeserializeObject(response.Content);
                Warning.Content = "Проверьте логин или пароль";
                // A body that parses to null, or any message other than no_access, leaves the
                // generic login-or-password warning.
                if (data != null && data.message == "no_access")
                {
                    Warning.Content = "Данный аккаунт не имеет доступа к модулю БАЗИС-Рендер";
                }
                Warning.Visibility = Visibility.Visible;
                main.Preloader.Visibility = Visibility.Hidden;
            }
            
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ChangeIsHidePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangeIsHidePassword();
        }

        private void ChangeIsHidePassword()
        {
            isHidePassword = !isHidePassword;
            if (isHidePassword)
            {
                changePasswordBtn.Content = "показать";
                securePasswordField.Visibility = Visibility.Visible;
            } else
            {
                // Going back to plain text copies the masked password into the text box so both
                // show the same value.
                passwordField.Text = secureBox.Password;
                changePasswordBtn.Content = "скрыть";
                securePasswordField.Visibility = Visibility.Hidden;
            }
        }

        private void PasswordChange(object sender, TextChangedEventArgs e)
        {
            securePasswordField.Password = (sender as TextBox).Text;
            var edit = e.Changes.GetEnumerator();
            edit.MoveNext();
            // Only the first change is checked; it counts as typing when it removed nothing.
            // Typing "a" into an empty box gives RemovedLength 0 and length 1, so input switches
            // to masked; deleting down to one character has RemovedLength 1 and does not switch.
            var isAddText = edit.Current.RemovedLength > 0 ? false : true;
            
            if (securePasswordField.Password.Length == 1 && !isHidePassword && isAddText)
            {
                ChangeIsHidePassword();
                changePasswordBtn.Visibility = Visibility.Visible;
                return;
            }

            if (securePasswordField.Password.Length == 0)
            {
                changePasswordBtn.Visibility = Visibility.Hidden;
            }
        }

        private void SecurePasswordChange(object sender, RoutedEventArgs e)
        {
            secureBox = sender as PasswordBox;
            // Emptying the masked box while masking is on returns to plain text and hides the
            // toggle.
            if (securePasswordField.Password.Length == 0 && isHidePassword)
            {
                ChangeIsHidePassword();
                changePasswordBtn.Visibility = Visibility.Hidden;
            }
        }

        private void ClearFields()
        {
            secureBox.Clear();
            passwordField.Clear();
            loginField.Clear();
            SaveCredentials.IsChecked = false;
        }

        private void RedirectToInstruction(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Инструкция находится в разработке");
        }

        private void ChangeSaveCredentials(object sender, RoutedEventArgs e)
        {
            // An indeterminate check box, with IsChecked null, is stored as false.
            settings.ChangeSaveCredentials((sender as CheckBox).IsChecked ?? false);
        }
    }
}
