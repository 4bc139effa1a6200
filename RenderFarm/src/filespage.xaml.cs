/*
 * Lets a signed-in user send a V-Ray scene to the render service and then watch, control and fetch
 * the results of their tasks. A chosen scene is parsed for texture paths and rewritten into a
 * temporary copy with local paths. That copy is uploaded, and the server's list of needed textures
 * drives further uploads, with progress shown on the matching task row. UpdateUserInfo polls
 * GetAllTasks every two seconds while the client reports a login; each poll reloads the current
 * page, caches previews, refreshes the remaining minutes and opens results for tasks sent in this
 * session. The context-menu actions use CurrentTaskId, which is set only when a row's action
 * button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RestSharp;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using RenderFarm.Pages;

namespace RenderFarm
{
    public partial class FilesPage : UserControl
    {
        /// <summary>
        /// Used for every server call; it is public and is not assigned in this class, so it must
        /// be set before any handler or the polling loop runs.
        /// </summary>
        public APIHelper client;
        /// <summary>
        /// Supplies the preview folder, the result file paths and the choice of viewer used by
        /// ShowImage.
        /// </summary>
        public SettingsHelper settings;
        private readonly TasksHelper tasksHelper = new TasksHelper();
        /// <summary>
        /// Rows bound to tasksList; GetAllTasks clears and refills it on every load.
        /// </summary>
        public ObservableCollection<TasksHelper.Tasks> tasks = new ObservableCollection<TasksHelper.Tasks>();
        /// <summary>
        /// Ids of tasks created in this session. A finished result is opened automatically only for
        /// ids listed here, each id is removed once that attempt is made, and the list is cleared
        /// when polling stops after logout.
        /// </summary>
        private readonly List<string> addedTasks = new List<string>();
        /// <summary>
        /// Path of the chosen scene; vrayPathTemp is the rewritten copy that gets uploaded and is
        /// deleted after a valid server answer.
        /// </summary>
        public string vrayPathOriginal;
        public string vrayPathTemp;
        /// <summary>
        /// Set by ActionButton_Click; Stop, Resume, Pause and Download act on whichever task was
        /// last clicked.
        /// </summary>
        private string CurrentTaskId;
        /// <summary>
        /// One-based for the page label, while the API receives currentPage - 1.
        /// </summary>
        private int currentPage = 1;
        private int pagesCount = 0;
        /// <summary>
        /// Remaining balance in minutes from the last UpdateTimeLeft; zero or less triggers the
        /// balance warning and blocks resuming.
        /// </summary>
        private int AllMinutes;
        /// <summary>
        /// True only while a scene chosen through the dialog is being uploaded; in that mode
        /// CheckNeedFilesAndUpload sends no preview image.
        /// </summary>
        private bool ManualMode = false;
        /// <summary>
        /// Fallback preview used once when the console gives none; it is reset to empty after that
        /// upload.
        /// </summary>
        public string reOpenPreview = "";

        public FilesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the preloader around the whole upload. Any exception, including the one thrown for
        /// a failed scene upload, resets ManualMode, hides the preloader and shows the message.
        /// </summary>
        private async void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            MainWindow main = (MainWindow)Application.Current.MainWindow;
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    InitialDirectory = "c:\\",
                    Filter = "VRay Files (*.vrscene)|*.vrscene|Blender Files (*.blend)|*.blend|Cinema 4D Files (*.c4d)|*.c4d|Maya Files (*.ma)|*.ma|3ds Max Files (*.max)|*.max",
                    FilterIndex = 1,
                    RestoreDirectory = true
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    main.Preloader.Visibility = Visibility.Visible;
                    ManualMode = true;
                    // The empty scene name is handed to CreateTempPath.
                    await UploadInfoFromSceneVray(openFileDialog.FileName, openFileDialog.OpenFile(), "");
                    ManualMode = false;
                    main.Preloader.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception er)
            {
                ManualMode = false;
                main.Preloader.Visibility = Visibility.Hidden;
                MessageBox.Show(er.Message);
            }
        }

        //vrscene

        public async Task UploadInfoFromSceneVray(string path, Stream file, string sceneName)
        {
            // Reads the whole scene and collects its texture paths. If any texture is reported
            // missing, the list is shown and nothing is written or sent. Otherwise the paths are
            // rewritten, the temp copy is uploaded, and on a valid answer the texture list is
            // sent, the id is recorded and the balance is refreshed.
            string sceneText;
            FileHelper fileHelper = new FileHelper();
            vrayPathOriginal = path;
            vrayPathTemp = fileHelper.CreateTempPath(vrayPathOriginal, sceneName);
            List<string> errors = new List<string>();
            TexturesData texturesInfo;
            // Disposing the reader also closes the stream that was passed in.
            using (StreamReader sr = new StreamReader(file))
            {
                sceneText = sr.ReadToEnd();
                texturesInfo = fileHelper.ParsePathsFromFile(sceneText, errors);
            }
            if (errors.Count > 0)
            {
                string msg = "Задача не будет создана. Не найдены следующие текстуры:\n";
                ShowErrors(msg, errors);
                return;
            }
            var newVrayText = fileHelper.ChangePathToLocal(sceneText, texturesInfo);
            // The temp file must exist before CheckNeedFilesAndUpload runs, because that method
            // uploads vrayPathTemp.
            File.WriteAllText(vrayPathTemp, newVrayText);
            IRestResponse checkResponse = await CheckNeedFilesAndUpload(texturesInfo);
            if (checkResponse.StatusCode == HttpStatusCode.OK)
            {
                APIHelper.FilesResponse taskResponse = JsonConvert.DeserializeObject<APIHelper.FilesResponse>(checkResponse.Content);
                if (APIHelper.ValidateResponse(taskResponse, ""))
                {
                    await client.UploadTexturesList(texturesInfo, taskResponse.task_id);
                    // Recording the id lets a later GetAllTasks open this task's result once it is
                    // marked as a result.
                    addedTasks.Add(taskResponse.task_id.ToString());
                    File.Delete(vrayPathTemp);
                    await UpdateTimeLeft();
                    ShowZeroBalanceWarning();
                }
            }
        }

        /// <summary>
        /// Joins all missing items into one message box, one per line, after the given header.
        /// </summary>
        private void ShowErrors(string msg, List<string> errors)
        {
            foreach (string error in errors)
            {
                msg += error + "\n";
            }
            MessageBox.Show(msg);
        }

        private void ShowZeroBalanceWarning()
        {
            if (AllMinutes <= 0)
            {
                MessageBox.Show("Для возобновления рендера необходимо пополнить баланс");
            }
        }

        /// <summary>
        /// Loads one page of tasks and refreshes the balance whatever the status. On success it
        /// rebuilds the rows, caches previews, recomputes the page count and opens results for
        /// session tasks.
        /// </summary>
        private async Task<IRestResponse> GetAllTasks()
        {
            var response = await client.GetUserTasks(currentPage - 1);
            await UpdateTimeLeft();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var tasksResponse = JsonConvert.DeserializeObject<APIHelper.TasksResponse>(response.Content);
                var tasksCount = tasksResponse.totalRecords;
                if (tasksCount > 0)
                {
                    warningLabel.Visibility = Visibility.Hidden;
                    tasks.Clear();
                    foreach (APIHelper.Record task in tasksResponse.records)
                    {
                        var newTask = tasksHelper.GetNewTask(task);
                        tasks.Add(newTask);
                        if (task.url_preview != null)
                        {
                            // The cache name is the preview folder plus the task id and ".jpg";
                            // GetNewTaskId builds the same path to display it.
                            string path = settings.GetPreviewFolderPath() + string.Format("{0}.jpg", task.id);
                            await GetTaskPreview(path, task.url_preview);
                        }
                    }
                    UpdateTaskList();
                    // The page count rounds up at ten records per page; for example, 23 records
                    // gives 2, the remainder of 3 makes it 3 pages.
                    var intPart = tasksResponse.totalRecords / 10;
                    if (tasksResponse.totalRecords % 10 != 0) intPart++;
                    pagesCount = intPart;
                    UpdatePagination();
                    // Runs after the list and pagination are updated. ShowResultImage is not
                    // awaited, so the downloads overlap with the rest of this method.
                    foreach (TasksHelper.Tasks task in tasks)
                    {
                        if (task.IsResult)
                        {
                            ShowResultImage(task);
                        }
                    }
                }
                else
                {
                    tasks.Clear();
                    UpdateTaskList();
                    ShowWarning("Задачи для рендера не найдены");
                }
            }
            else
            {
                ShowWarning("Произошла ошибка при получении задач");
            }
            // The preloader is hidden on every status path, but an exception thrown by an awaited
            // call skips this line.
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.Preloader.Visibility = Visibility.Hidden;
            return response;
        }

        private void ShowWarning(string message)
        {
            warningLabel.Content = message;
            warningLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Acts only on tasks sent in this session. The id is removed after one attempt, successful
        /// or not, so each result opens at most once automatically.
        /// </summary>
        private async void ShowResultImage(TasksHelper.Tasks task)
        {
            string currentTaskId = TasksHelper.GetTaskId(task);
            var resultPath = settings.GetResultPath(currentTaskId);
            var index = addedTasks.IndexOf(currentTaskId);
            if (index == -1)
            {
                return;
            }
            var exists = await DownloadResult(currentTaskId, resultPath);

            if (exists)
            {
                ShowImage(resultPath);
            }

            addedTasks.Remove(currentTaskId);
        }

        /// <summary>
        /// A result file already on disk counts as success with no request. A response body
        /// containing the text "code" is treated as an error answer and passed to ValidateResponse;
        /// any other body is saved as raw bytes. Exceptions show a message and return false.
        /// </summary>
        private async Task<bool> DownloadResult(string currentTaskId, string resultPath)
        {
            if (File.Exists(resultPath))
            {
                return true;
            }

            try
            {
                IRestResponse result = await client.FetchTaskAction(currentTaskId, APIHelper.TaskActions.downloadResult);
                if (!result.Content.Contains("code"))
                {
                    using (FileStream file = new FileStream(resultPath, FileMode.Create))
                    {
                        file.Write(result.RawBytes, 0, result.RawBytes.Length);
                    }
                    return true;
                }

                string msg = $"Ошибка при получении результата для задачи: {currentTaskId}\n";
                APIHelper.ValidateResponse(JsonConvert.DeserializeObject(result.Content), msg);
                return false;
            }
            catch
            {
                MessageBox.Show("Не удалось получить результат задачи");
                return false;
            }
        }

        /// <summary>
        /// Always returns 0; it downloads only when no cached file exists at the path.
        /// </summary>
        private async Task<int> GetTaskPreview(string path, string url)
        {
            var exists = File.Exists(path);
            if (!exists)
            {
                var preview = await client.DownloadPreview(url);
                // An error answer is not cached, so the preview is asked for again later.
                if (preview.StatusCode != HttpStatusCode.OK) return 0;
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    file.Write(preview.RawBytes, 0, preview.RawBytes.Length);
                }
            }

            return 0;
        }



        /// <summary>
        /// Does nothing on the last page; Prev_Page likewise does nothing on page 1.
        /// </summary>
        private async void Next_Page(object sender, RoutedEventArgs e)
        {
            if (currentPage + 1 <= pagesCount)
            {
                currentPage++;
                await GetAllTasks();
            };
        }
        private async void Prev_Page(object sender, RoutedEventArgs e)
        {
            if (currentPage - 1 > 0)
            {
                currentPage--;
                await GetAllTasks();
            };
        }
        private async void First_Page(object sender, RoutedEventArgs e)
        {
            currentPage = 1;
            await GetAllTasks();
        }
        private async void Last_Page(object sender, RoutedEventArgs e)
        {
            // Jumps to the page count from the most recent load.
            currentPage = pagesCount;
            await GetAllTasks();
        }

        /// <summary>
        /// The label reads "current из total", and each navigation button takes this control's own
        /// Visibility value.
        /// </summary>
        private void UpdatePagination()
        {
            pageLabel.Content = $"{currentPage} из {pagesCount}";
            btnFirst.Visibility = Visibility;
            btnPrev.Visibility = Visibility;
            btnNext.Visibility = Visibility;
            btnLast.Visibility = Visibility;
        }

        /// <summary>
        /// Runs in order: the scene is uploaded and the server answers with a task id, then the
        /// texture list is checked against that id. A preview is uploaded when not in manual mode,
        /// and when the check answer has code 10 each texture in need_textures is uploaded. Returns
        /// the scene upload response, which the caller parses again.
        /// </summary>
        private async Task<IRestResponse> CheckNeedFilesAndUpload(TexturesData texturesInfo)
        {
            var sceneResponce = await client.UploadFile(vrayPathTemp, APIHelper.FileType.VRScene);
            if (sceneResponce.StatusCode != HttpStatusCode.OK)
            {
                // The exception propagates to the caller, so OpenFile_Click's catch shows it.
                throw new Exception($"Код ошибки при загрузке задачи: {(int)sceneResponce.StatusCode}");
            }
            var taskResponse = JsonConvert.DeserializeObject<APIHelper.FilesResponse>(sceneResponce.Content);
            var checkResult = await client.UploadTexturesList(texturesInfo, taskResponse.task_id);
            var checkResponse = JsonConvert.DeserializeObject<APIHelper.FilesResponse>(checkResult.Content);


            if (!ManualMode)
            {
                // An empty string means no preview was given on the console, and only then is
                // reOpenPreview tried.
                var previewPath = TasksHelper.GetInfoFromConsole("scenePreview");

                if (previewPath != "")
                {
                    await client.UploadPreview(taskResponse.task_id, previewPath);
                }
                else if (reOpenPreview != "")
                {
                    await client.UploadPreview(taskResponse.task_id, reOpenPreview);
                    reOpenPreview = "";
                }
            }

            if (APIHelper.ValidateResponse(checkResponse, ""))
            {
                if (checkResponse.code == 10)
                {
                    await GetAllTasks();
                    // Reloads the current page; the newly created task is in the list only when that
                    // page shows it, and only then is its progress shown. The lookup matches the
                    // display text "Id: " plus the id, so it depends on the format TasksHelper gives TaskId.
                    var task = tasks.Where(item => item.TaskId == $"Id: {taskResponse.task_id}").FirstOrDefault();
                    // For example, three needed textures give a step of 33, and the row shows 33,
                    // 66, then 99 as each upload finishes.
                    int progressStep = 100 / checkResponse.need_textures.Count;
                    int uploadedFile = progressStep;
                    foreach (APIHelper.TextureInfo texture in checkResponse.need_textures)
                    {
                        await client.UploadFile(texture.path, APIHelper.FileType.Texture);
                        if (task != null) TasksHelper.SetTaskProgress(task, uploadedFile);
                        uploadedFile += progressStep;
                        UpdateTaskList();
                    }
                }
            }

            return sceneResponce;
        }

        /// <summary>
        /// Binds the source the first time the list is empty; Refresh makes the control re-read
        /// rows whose properties were changed in place.
        /// </summary>
        private void UpdateTaskList()
        {
            if (tasksList.Items.Count == 0)
            {
                tasksList.ItemsSource = tasks;
            }
            tasksList.Items.Refresh();
        }

        /// <summary>
        /// For example, 135 minutes shows " 2 ч. 15 мин.", while 45 shows only the minutes, since
        /// hours appear only when greater than zero.
        /// </summary>
        private async Task UpdateTimeLeft()
        {
            AllMinutes = await client.GetUserTimeLeft();
            int Hours = AllMinutes / 60;
            int Minutes = AllMinutes - (Hours * 60);
            string result = "Осталось времени:";
            if (Hours > 0)
            {
                result += $" {Hours} ч.";
            }
            result += $" {Minutes} мин.";
            TimeLeft.Content = result;
        }

        /// <summary>
        /// Opens the button's menu and enables items by the row's status. The menu items are
        /// assumed to be in the order pause, resume, stop, download. Completed enables download,
        /// Suspended enables resume and stop, Wait or Performed enables pause and stop, and any
        /// other status leaves all disabled.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement menu = sender as FrameworkElement;
            if (menu != null)
            {
                menu.ContextMenu.IsOpen = true;
                MenuItem pause = (MenuItem)menu.ContextMenu.Items[0];
                MenuItem resume = (MenuItem)menu.ContextMenu.Items[1];
                MenuItem stop = (MenuItem)menu.ContextMenu.Items[2];
                MenuItem download = (MenuItem)menu.ContextMenu.Items[3];
                var parent = menu.Parent as Grid;
                // The row object is the DataContext of the Grid that holds the button.
                TasksHelper.Tasks task = parent.DataContext as TasksHelper.Tasks;
                if (task == null)
                {
                    return;
                }
                CurrentTaskId = TasksHelper.GetTaskId(task);

                pause.IsEnabled = false;
                resume.IsEnabled = false;
                stop.IsEnabled = false;
                download.IsEnabled = false;

                var status = task.ResultStatus;
                if (status == TasksHelper.TaskStatus.Completed)
                {
                    download.IsEnabled = true;
                }
                if (status == TasksHelper.TaskStatus.Suspended)
                {
                    resume.IsEnabled = true;
                    stop.IsEnabled = true;
                }
                if (status == TasksHelper.TaskStatus.Wait || status == TasksHelper.TaskStatus.Performed)
                {
                    pause.IsEnabled = true;
                    stop.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Only rows marked as results respond; the file is taken from disk or downloaded, then
        /// shown.
        /// </summary>
        private async void OpenResultImage(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            TasksHelper.Tasks task = element.DataContext as TasksHelper.Tasks;
            if (task == null)
            {
                return;
            }

            if (!task.IsResult) {
                return;
            }

            string currentTaskId = TasksHelper.GetTaskId(task);
            var resultPath = settings.GetResultPath(currentTaskId);
            var exists = await DownloadResult(currentTaskId, resultPath);
            if (exists)
            {
                ShowImage(resultPath);
            }
        }

        /// <summary>
        /// Opens either an in-app window owned by this page's window or the external program from
        /// settings, with the result path as its argument.
        /// </summary>
        private void ShowImage(string resultPath)
        {
            if (settings.isOpenResultThis)
            {
                var img = new ImagePage();
                img.SetImagePath(resultPath);
                img.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                img.Owner = Window.GetWindow(this);
                img.Show();
            }
            else
            {
                Process.Start(settings.GetExeForResultPath(), resultPath);
            }
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            await client.FetchTaskAction(CurrentTaskId, APIHelper.TaskActions.stopTask);
        }

        private async void Resume_Click(object sender, RoutedEventArgs e)
        {
            // Resuming is refused while the balance is zero or less.
            if (AllMinutes > 0) { 
                await client.FetchTaskAction(CurrentTaskId, APIHelper.TaskActions.resumeTask);
            } else
            {
                ShowZeroBalanceWarning();
            }
        }

        private async void Pause_Click(object sender, RoutedEventArgs e)
        {
            await client.FetchTaskAction(CurrentTaskId, APIHelper.TaskActions.pauseTask);
        }

        /// <summary>
        /// Downloads the bytes before asking where to save them, so cancelling the dialog discards
        /// them; unlike DownloadResult, no cached file is used.
        /// </summary>
        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            var result = await client.FetchTaskAction(CurrentTaskId, APIHelper.TaskActions.downloadResult);
            if (!result.Content.Contains("code"))
            {
                var dialog = new SaveFileDialog()
                {
                    Filter = "Изображение (*.jpg)|*.jpg",
                    FilterIndex = 1,
                    RestoreDirectory = true,
                };

                var saveResult = dialog.ShowDialog();
                if (saveResult == true)
                {
                    using (FileStream file = new FileStream(dialog.FileName, FileMode.Create))
                    {
                        file.Write(result.RawBytes, 0, result.RawBytes.Length);
                    }
                }
            }
            else
            {
                APIHelper.ValidateResponse(JsonConvert.DeserializeObject(result.Content), "");
            }
        }

        public void LogOut(object sender, RoutedEventArgs e)
        {
            client.LogOutClient();
            settings.ClearUserInfo();
            tasks.Clear();
            // Empties the bound list before the main window switches to the login page.
            UpdateTaskList();
            ((MainWindow)Application.Current.MainWindow).LoginUserPage();
        }

        /// <summary>
        /// Shows the preview of the row under the mouse, falling back to the relative NoPreviewPath
        /// when no cached file exists.
        /// </summary>
        private void GetNewTaskId(object sender, MouseEventArgs e)
        {
            var element = sender as StackPanel;
            TasksHelper.Tasks task = element.DataContext as TasksHelper.Tasks;
            var id = TasksHelper.GetTaskId(task);
            var path = settings.GetPreviewFolderPath() + id + ".jpg";
            // This is built before the existence check, so the path must form a valid absolute URI
            // even when the file is missing.
            Uri preview = new Uri(path);
            var exists = File.Exists(path);
            if (!exists)
            {
                preview = new Uri(settings.NoPreviewPath, UriKind.Relative);
            }
            try { 
                TaskPreview.Source = new BitmapImage(preview);
            } 
            catch { 
                MessageBox.Show("Невозможно открыть изображение"); 
            }
        }

        /// <summary>
        /// Runs for as long as the client reports a login. The delay starts before the load, so
        /// polls begin every two seconds when a load takes 500 ms, and immediately after a load
        /// that took three seconds.
        /// </summary>
        public async void UpdateUserInfo()
        {
            AuthLabel.Content = client.username;
            while (true)
            {
                if (!client.isUserLogin)
                {
                    addedTasks.Clear();
                    break;
                }
                var delay = Task.Delay(2000);
                await GetAllTasks();
                await delay;
            }
        }
    }
}
