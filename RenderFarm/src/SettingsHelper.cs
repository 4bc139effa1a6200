using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using RenderFarm.ZCrypt;

namespace RenderFarm
{
    /// <summary>
    /// Settings kept across starts in one file under the user's application data folder, as JSON
    /// encrypted with ZCrypter.
    /// </summary>
    public class SettingsHelper
    {
        private class UserSettings
        {
            public string login { get; set; } = "";
            public string password { get; set; } = "";
            public bool saveCredentials { get; set; }
            public bool isOpenResultThis { get; set; } = true;
            /// <summary>
            /// The default is Documents\RenderFarm. It is created only when GetResultPath(taskId)
            /// is called.
            /// </summary>
            public string resultPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RenderFarm");
            public string exeForResultPath { get; set; } = "";

            // Login and password reach the file only while the user asks to remember them.
            public bool ShouldSerializelogin() => saveCredentials;
            /// <summary>
            /// Newtonsoft finds these by the name ShouldSerialize plus the exact property name, so
            /// they must keep the lowercase spelling. When left out, login and password load back
            /// as their "" defaults.
            /// </summary>
            public bool ShouldSerializepassword() => saveCredentials;
        }

        private static readonly string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenderFarm");
        private static readonly string settingsFile = Path.Combine(appFolder, "settings.dat");
        /// <summary>
        /// Ends with a separator, so a file name can be appended directly.
        /// </summary>
        private static readonly string previewFolder = Path.Combine(appFolder, "Previews") + Path.DirectorySeparatorChar;
        private readonly UserSettings data = new UserSettings();
        public readonly string NoPreviewPath = "Resources/NoPreview.png";

        public SettingsHelper()
        {
            // Creating the preview folder also creates appFolder, before any settings are read.
            Directory.CreateDirectory(previewFolder);
            if (!File.Exists(settingsFile))
            {
                return;
            }
            var stream = new MemoryStream();
            byte[] bytes = File.ReadAllBytes(settingsFile);
            stream.Write(bytes, 0, bytes.Length);
            new ZCrypter().Decrypt(stream);
            try
            {
                // A file holding JSON null gives null, and then the defaults stay. Properties
                // missing from the file keep their initializers.
                data = JsonConvert.DeserializeObject<UserSettings>(Encoding.UTF8.GetString(stream.ToArray())) ?? data;
            }
            catch (JsonException)
            {
                // Decrypt has already told the user; the defaults stay.
            }
        }

        public string login
        {
            get { return data.login; }
            // Every setter rewrites the whole file at once.
            set { data.login = value; Save(); }
        }

        public string password
        {
            get { return data.password; }
            set { data.password = value; Save(); }
        }

        public bool isOpenResultThis
        {
            get { return data.isOpenResultThis; }
            set { data.isOpenResultThis = value; Save(); }
        }

        public void ChangeSaveCredentials(bool save)
        {
            data.saveCredentials = save;
            Save();
        }

        public void ChangeResultPath(string path)
        {
            data.resultPath = path;
            Save();
        }

        public void ChangeExeForResultPath(string path)
        {
            data.exeForResultPath = path;
            Save();
        }

        public string GetExeForResultPath()
        {
            return data.exeForResultPath;
        }

        public string GetResultPath()
        {
            return data.resultPath;
        }

        public string GetResultPath(string taskId)
        {
            Directory.CreateDirectory(data.resultPath);
            // "42" gives <resultPath>\42.jpg. The folder is created on each call, so a result path
            // changed since start is made too.
            return Path.Combine(data.resultPath, taskId + ".jpg");
        }

        public string GetPreviewFolderPath()
        {
            return previewFolder;
        }

        public void ClearUserInfo()
        {
            data.login = "";
            data.password = "";
            // Turning saveCredentials off makes this and later saves leave login and password out
            // of the file.
            data.saveCredentials = false;
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(appFolder);
            var json = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
            // Relies on Encrypt returning a MemoryStream; the cast throws otherwise.
            var encrypted = (MemoryStream)new ZCrypter().Encrypt(json);
            File.WriteAllBytes(settingsFile, encrypted.ToArray());
        }
    }
}
