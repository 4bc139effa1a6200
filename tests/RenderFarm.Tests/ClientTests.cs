using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RenderFarm.Tests
{
    public class ClientTests
    {
        [Fact]
        public void MissingTexturesAreEachReportedOnceAndLeftOutOfTheUpload()
        {
            // A non-ASCII folder name with spaces; neither path exists.
            string first = "C:\\Нет такой папки\\old wood.png";
            string second = "C:\\missing\\metal.jpg";
            string scene = "BitmapBuffer bitmap_1 {\n  file=\"" + first + "\";\n}\n"
                + "BitmapBuffer bitmap_2 {\n  file=\"" + second + "\";\n}\n"
                + "BitmapBuffer bitmap_3 {\n  file=\"" + first + "\";\n}\n";
            var errors = new List<string>();

            TexturesData textures = new FileHelper().ParsePathsFromFile(scene, errors);

            Assert.Equal(new[] { first, second }, errors);
            // Missing files are reported but never added to the upload list.
            Assert.Empty(textures.textures);
        }

        [Fact]
        public void ChangePathToLocalPointsEveryReferenceAtTheHashedName()
        {
            // wood.png appears twice, and both references must be rewritten.
            string scene = "file=\"D:\\tex\\wood.png\";\nfile=\"D:\\tex\\wood.png\";\nfile=\"D:\\tex\\sky.hdr\";";
            var textures = new TexturesData
            {
                textures = new List<ParseData>
                {
                    new ParseData("D:\\tex\\wood.png", "A1B2", ".png"),
                    new ParseData("D:\\tex\\sky.hdr", "C3D4", ".hdr")
                }
            };

            string local = new FileHelper().ChangePathToLocal(scene, textures);

            // Each path becomes ".\" plus hash plus extension: "D:\tex\wood.png" becomes
            // ".\A1B2.png".
            Assert.Equal("file=\".\\A1B2.png\";\nfile=\".\\A1B2.png\";\nfile=\".\\C3D4.hdr\";", local);
        }

        [Fact]
        public async Task LoginToAServerThatCannotBeReachedFailsWithoutThrowing()
        {
            // Nothing listens on a port that was just closed, so the answer has no body and no cookie.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The variable is process-wide, so other tests run in the same process see this
            // address too.
            Environment.SetEnvironmentVariable("RENDERFARM_SERVER", $"http://localhost:{port}/");
            var client = new APIHelper();

            await client.LoginClient("user", "secret");

            // Reaching this line also shows that LoginClient did not throw.
            Assert.False(client.isUserLogin);
        }

        [Fact]
        public void ServerRecordsBecomeTasksWhoseIdComesBack()
        {
            var helper = new TasksHelper();

            // States 0, 3 and 4 cover the first status, the only one with a result, and the last.
            TasksHelper.Tasks waiting = helper.GetNewTask(new APIHelper.Record { id = 42, state = 0 });
            TasksHelper.Tasks done = helper.GetNewTask(new APIHelper.Record { id = 7, state = 3 });
            TasksHelper.Tasks stopped = helper.GetNewTask(new APIHelper.Record { id = 8, state = 4 });

            Assert.Equal("Id: 42", waiting.TaskId);
            Assert.Equal("42", TasksHelper.GetTaskId(waiting));
            Assert.Equal(TasksHelper.TaskStatus.Wait, waiting.ResultStatus);
            Assert.False(waiting.IsResult);
            Assert.Equal(TasksHelper.TaskStatus.Completed, done.ResultStatus);
            Assert.True(done.IsResult);
            Assert.Equal(TasksHelper.TaskStatus.Stopped, stopped.ResultStatus);
            Assert.False(stopped.IsResult);
        }
    }
}
