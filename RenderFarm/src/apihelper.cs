/*
 * Wraps the render farm's HTTP API and a desktop update check. One shared RestClient serves every
 * call: each method points its BaseUrl at a full endpoint address, then CreateRequest builds a
 * request with no resource path, so the address alone picks the endpoint. LoginClient must run
 * first, because it stores the session cookie that CreateRequest attaches to every call made with
 * addCookie true. Most methods return the raw response for the caller to parse, and
 * ValidateResponse is the shared check that shows the server's error in a message box. Base
 * addresses come from the optional RENDERFARM_SERVER variable.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp.Authenticators;

namespace RenderFarm
{
    public class APIHelper
    {
        /// <summary>
        /// Reads the static baseUrlRender, which is already set because static fields are
        /// initialized before any instance exists; every method later overwrites BaseUrl anyway.
        /// </summary>
        private readonly RestClient restClient = new RestClient(baseUrlRender);
        public string username = "";
        /// <summary>
        /// Set only by LoginClient, from the first cookie in the login response; null until then.
        /// </summary>
        private string cookieName;
        private string cookieValue;
        private readonly string installationLink = (serverRoot ?? "https://downloads.renderhost.example/") + "installations/wibu/SetupRenderClient.zip";
        public bool isUserLogin;
        /// <summary>
        /// Cached by GetUserTimeLeft and kept between calls, so a scan with no matching record
        /// leaves the previous value (0 at first).
        /// </summary>
        public int minutes;

        public void CheckUpdate()
        {
            Uri URL = new Uri(installationLink);
            HttpWebResponse response = null;
            try
            {
                // A plain GET on the installer archive, made only to read its Last-Modified
                // header.
                response = (HttpWebResponse) HttpWebRequest.Create(URL).GetResponse();
                DateTime currentVersionDate = File.GetLastWriteTime(Process.GetCurrentProcess().MainModule.FileName);
                // Adds a one-day margin. If the executable was written at 10:00, a server file
                // modified before 10:00 the next day prompts nothing, and one modified after that
                // prompts an update.
                currentVersionDate = currentVersionDate.AddDays(1d);
               
                if (DateTime.Compare(response.LastModified, currentVersionDate) > 0)
                {
                    var result = MessageBox.Show("Вышла новая версия программы.\nСкачать ?",
                                                 "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Opens the archive address with the shell's default handler rather than
                        // downloading it in-process.
                        Process.Start(installationLink);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and a missing executable path both land here, so the check
                // reports and never throws to the caller.
                MessageBox.Show("Ошибка при проверке обновления: " + ex.Message);
            }
            finally
            {
                // response stays null when GetResponse threw, hence the null-conditional close.
                response?.Close();
            }
        }
        
        // создание запроса с headers
        private RestRequest CreateRequest(Method method, bool addCookie)
        {
            // No resource is given, so the request goes exactly to restClient.BaseUrl as the
            // calling method set it.
            RestRequest request = new RestRequest(method);
            if (addCookie) request.AddCookie(cookieName, cookieValue);
            return request;
        }

        // проверка успешности запроса
        public static bool ValidateResponse(dynamic response, string customMsg = "")
        {
            bool isResponseValid = false;
            // Codes 0 and 10 both count as success. Example: code 3 with message "x" and no prefix
            // shows "Сообщение: x" then "Код ошибки: 3" and returns false.
            if ((int)response.code == 0 || (int)response.code == 10) isResponseValid = true;
            if (!isResponseValid)
            {
                var costumeMsg = "";
                costumeMsg += customMsg;
                costumeMsg += "Сообщение: " + response.message + "\n";
                costumeMsg += "Код ошибки: " + response.code;
                MessageBox.Show(costumeMsg);
                return false;
            }
            return true;
        }

        public async Task<IRestResponse> LoginClient(string authLogin, string authPassword)
        {
            // The query key alone, with no value, selects the server action; the other endpoints
            // follow the same pattern.
            var baseUrl = baseUrlRender + $"auth?login";
            var stringifyBody = JsonConvert.SerializeObject(new AuthBody {login = authLogin, password = authPassword});
            restClient.BaseUrl = new Uri(baseUrl);
            // The timeout is set on the shared client, so it stays in force for every later
            // request, not just the login.
            restClient.Timeout = -1;
            var request = CreateRequest(Method.POST, addCookie: false);
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", stringifyBody, ParameterType.RequestBody);
            var response = await restClient.ExecuteAsync(request);
            dynamic validationBody = JsonConvert.DeserializeObject<dynamic>(response.Content);
            // Without a body (the server can't be reached) the login fails with nothing to validate.
            if (validationBody == null) return response;
            // The first response cookie, when there is one, is taken as the session cookie.
            if (response.Cookies.Count > 0)
            {
                cookieName = response.Cookies[0].Name;
                cookieValue = response.Cookies[0].Value;
            }
            // isUserLogin is set first and cleared only if validation fails, so username and the
            // cookie are stored even for a rejected login.
            isUserLogin = true;
            username = validationBody.username;
            if (!ValidateResponse(validationBody)) isUserLogin = false;
            return response;
        }

        public async void LogOutClient()
        {
            var baseUrl = baseUrlRender + $"auth?logout";
            restClient.BaseUrl = new Uri(baseUrl);
            // Sent with the session cookie; isUserLogin is cleared only after the request
            // completes, and as async void any failure cannot be awaited or caught by the caller.
            var request = CreateRequest(Method.POST, addCookie: true);
            await restClient.ExecuteAsync(request);
            isUserLogin = false;
        }
        
        public async Task<IRestResponse> UploadTexturesList(TexturesData texturesInfo, int taskId)
        {
            var stringifyBody = JsonConvert.SerializeObject(texturesInfo);
            // The task id travels in the query string while the serialized texture list is the
            // JSON body.
            var baseUrl = baseUrlRender + $"transmission?checkExistTextures&id_task={taskId}";
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.PUT, addCookie: true);
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", stringifyBody, ParameterType.RequestBody);
            return await restClient.ExecuteAsync(request);
        }
        
        
        

        // загрузить файл на сервер
        public async Task<IRestResponse> UploadFile(string path, FileType fileType)
        {
            var fileTypeParam = "";
            // Maps the enum to the server's isTask flag. A FileType value outside the two cases
            // leaves the flag empty.
            switch (fileType)
            {
                case FileType.Texture:
                    fileTypeParam = "0";
                    break;
                case FileType.VRScene:
                    fileTypeParam = "1";
                    break;
            }
            var baseUrl = baseUrlRender + $"transmission?send_to_s3&isTask=" + fileTypeParam;
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.POST, addCookie: true);
            // Sent as a multipart form field named "file", with the content read from path when
            // the request executes.
            request.AddFile("file", path);
            return await restClient.ExecuteAsync(request);

        }









        // получить задачи пользователя
        public async Task<IRestResponse> GetUserTasks(int pageNumber)
        {
            // User endpoints use the v1 base, unlike the v2 render base used for logins and
            // transfers.
            var baseUrl = baseUrlUser + $"rendering?getRenderTasks&page={pageNumber}";
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.GET, addCookie: true);
            return await restClient.ExecuteAsync(request);
        }

        // запустить/остановить/приостановить/продолжить задачу
        public async Task<IRestResponse> FetchTaskAction(string id, string action)
        {
            // action becomes the query key. Example: TaskActions.pauseTask with id "42" gives
            // ".../api/v1/user/rendering?pauseTask&id=42".
            var baseUrl = baseUrlUser + "rendering?" + action + "&id=" + id;
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.POST, addCookie: true);
            return await restClient.ExecuteAsync(request);
        }

        // количество минут, которые доступны польз.
        public async Task<int> GetUserTimeLeft()
        {
            var baseUrl = baseUrlUser + $"modules?getModules=";
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.GET, addCookie: true);
            var response = await restClient.ExecuteAsync(request);
            dynamic responseBody = JsonConvert.DeserializeObject<dynamic>(response.Content);
            // Scans every record, so if several match, the last one's purchased value wins.
            for (var i = 0; i < responseBody.records.Count; i++)
            {
                if (responseBody.records[i].id_mod == 65)
                {
                    minutes = responseBody.records[i].purchased;
                }
            }

            return minutes;
        }

        public async Task<IRestResponse> GetPerformanceSettings()
        {
            var baseUrl = baseUrlUser +"rendering?getPerformanceInfo";
            restClient.BaseUrl = new Uri(baseUrl);
            var request =  CreateRequest(Method.GET, addCookie: true);
            return await restClient.ExecuteAsync(request);

        }

        public async Task<IRestResponse> SetPerformanceSettings(int renderType, int renderRation)
        {
            var baseUrl = baseUrlUser + "rendering?setPerformanceInfo";
            // Serialized in property declaration order as {"render_type":…,"render_ratio":…};
            // renderRation feeds render_ratio.
            var stringifyBody = JsonConvert.SerializeObject(new PerformanceSettings
            {
                render_ratio = renderRation,
                render_type = renderType
            });
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.POST, addCookie: true);
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", stringifyBody, ParameterType.RequestBody);
            return await restClient.ExecuteAsync(request);
        }


        public async Task<IRestResponse> UploadPreview(int taskId, string path)
        {
            var baseUrl = baseUrlRender + $"transmission?uploadPreview&id_task={taskId}";
            restClient.BaseUrl = new Uri(baseUrl);
            var request = CreateRequest(Method.POST, addCookie: true);
            // The preview image goes in the form field "preview", tied to the task through id_task
            // in the query.
            request.AddFile("preview", path);
            return await restClient.ExecuteAsync(request);
        }

        public async Task<IRestResponse> DownloadPreview(string url)
        {
            // url must be absolute, since new Uri throws UriFormatException on a relative string.
            // The request carries no session cookie.
            restClient.BaseUrl = new Uri(url);
            var request = CreateRequest(Method.GET, addCookie: false);
            return await restClient.ExecuteAsync(request);
        }

        // RENDERFARM_SERVER (such as http://127.0.0.1:8080/) points the client at another server.
        private static readonly string serverRoot = Environment.GetEnvironmentVariable("RENDERFARM_SERVER");
        /// <summary>
        /// Static initializers run in textual order, so this relies on serverRoot being declared
        /// above it; with no variable set, the built-in host is used.
        /// </summary>
        private static readonly string baseUrlRender = (serverRoot ?? "https://online.renderhost.example/") + "api/v2/render/";
        private static readonly string baseUrlUser = (serverRoot ?? "https://online.renderhost.example/") + "api/v1/user/";

        /// <summary>
        /// Lower-case property names are used directly as the JSON keys of the login body, since no
        /// attributes rename them.
        /// </summary>
        private class AuthBody
        {
            public string login { get; set; }
            public string password { get; set; }
        }

        public class TextureInfo
        {
            public string path { get; set; }
            public string hash { get; set; }
            public string ext { get; set; }
        }

        /// <summary>
        /// Property names mirror the JSON field names so Newtonsoft can bind a deserialized
        /// response to them.
        /// </summary>
        public class FilesResponse
        {
            public List<TextureInfo> need_textures { get; set; }
            public int code { get; set; }
            public string message { get; set; }
            public int task_id { get; set; }
        }
        /// <summary>
        /// The strings passed as the action argument of FetchTaskAction, where each becomes the
        /// query key.
        /// </summary>
        public static class TaskActions
        {
            public const string stopTask = "stopTask";
            public const string resumeTask = "resumeTask";
            public const string pauseTask = "pauseTask";
            public const string downloadResult = "downloadResult";
        }

        public class Record
        {
            public int id { get; set; }
            public string date_created { get; set; }
            public string date_task_finish { get; set; }
            public string name { get; set; }
            public int state { get; set; }
            public string result { get; set; }
            public int rt { get; set; }
            public string url_preview { get; set; }
        }

        /// <summary>
        /// One page of user tasks with the total record count; a page's records bind to Record by
        /// matching field names.
        /// </summary>
        public class TasksResponse
        {
            public List<Record> records { get; set; }
            public int code { get; set; }
            public string message { get; set; }
            public int totalRecords { get; set; }
        }

        /// <summary>
        /// UploadFile turns Texture into isTask=0 and VRScene into isTask=1.
        /// </summary>
        public enum FileType
        {
            Texture,
            VRScene
        }

        public class PerformanceSettings
        {
            public int render_type { get; set; }
            public int render_ratio { get; set; }
        }

    }
}
