using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenderFarm
{
  public static class SingletoneEntryPoint
  {
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);
    private const Int32 SW_SHOWNORMAL = 1;
    private const string appId = "RenderFarm-Online123";
    private static UInt32 messageId = 0;
    private static readonly Mutex mutex = new Mutex(true, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}");

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern UInt32 RegisterWindowMessage(String lpString);

    public struct COPYDATASTRUCT
    {
      public IntPtr dwData;
      public int cbData;
      [MarshalAs(UnmanagedType.LPStr)]
      public string lpData;
    }


    [DllImport("user32.dll")]
    extern public static int SendMessage(
        IntPtr hWnd, int wMsg, IntPtr wParam, ref COPYDATASTRUCT lParam);

    public static int WM_COPYDATA = 0x4A;

    [STAThread]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
      if (mutex.WaitOne(TimeSpan.Zero, true))
      {
        StartApp();
      }
      else
      {
        ShowRunningApp();
      }
    }

    private static void StartApp()
    {
      App app = new App();
      app.InitializeComponent();
      app.Run();
      mutex.ReleaseMutex();

      messageId = RegisterWindowMessage(appId);
      MainWindow parent = (app.MainWindow as MainWindow);

      if (parent != null)
      {
        parent.messageId = messageId;
      }
    }

    private static void ShowRunningApp()
    {
      string taskinfoDelimeter = "||=||";
      string mainScenePath = TasksHelper.GetInfoFromConsole("sceneFile");
      string viewPort = TasksHelper.GetInfoFromConsole("scenePreview");
      string sceneName = TasksHelper.GetInfoFromConsole("sceneName");

      string sceneFile = mainScenePath + taskinfoDelimeter + viewPort + taskinfoDelimeter + sceneName;

      foreach (Process proc in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
      {
        if (proc.MainWindowHandle != IntPtr.Zero)
        {
          if (sceneFile != "")
          {
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = proc.MainWindowHandle;
            cds.lpData = sceneFile;
            cds.cbData = cds.lpData.Length + 1;

            SendMessage(proc.MainWindowHandle, WM_COPYDATA, IntPtr.Zero, ref cds);
          }

          ShowWindow(proc.MainWindowHandle, SW_SHOWNORMAL);
          SetForegroundWindow(proc.MainWindowHandle);
          break;
        }
      }
    }
  }
}
