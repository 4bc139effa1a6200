using System;

namespace RenderFarm
{
    public class TasksHelper
    {
        public class Tasks
        {
            public string TaskId { get; set; }
            public string ResultStatus { get; set; }
            public bool IsResult { get; set; }
        }

        public static class TaskStatus
        {
            public const string Wait = "В очереди";
            public const string Performed = "Выполняется";
            public const string Suspended = "Приостановлена";
            public const string Completed = "Завершена";
            public const string Stopped = "Остановлена";
        }

        private const string taskIdPrefix = "Id: ";
        // Indexed by Record.state.
        private static readonly string[] statuses = { TaskStatus.Wait, TaskStatus.Performed, TaskStatus.Suspended, TaskStatus.Completed, TaskStatus.Stopped };

        // Arguments are written key=value: sceneFile=, scenePreview=, sceneName=.
        public static string GetInfoFromConsole(string key)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Starts at 1 because args[0] is the program itself.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith(key + "="))
                {
                    // Everything after the first "=" is kept, so "sceneFile=C:\a=b.max" gives
                    // "C:\a=b.max".
                    return args[i].Substring(key.Length + 1);
                }
            }
            return "";
        }

        public Tasks GetNewTask(APIHelper.Record record)
        {
            return new Tasks
            {
                TaskId = taskIdPrefix + record.id,
                ResultStatus = statuses[record.state],
                IsResult = record.state == 3
            };
        }

        public static string GetTaskId(Tasks task)
        {
            // Undoes GetNewTask's prefix: "Id: 42" gives "42". A TaskId without the prefix gives a
            // wrong id or throws.
            return task.TaskId.Substring(taskIdPrefix.Length);
        }

        public static void SetTaskProgress(Tasks task, int percent)
        {
            // Replaces the status text, so the task no longer shows one of the TaskStatus values.
            task.ResultStatus = $"Загрузка текстур: {percent}%";
        }
    }
}
