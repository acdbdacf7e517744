/*
 * Starts the WPF application: Main restores stored app data, offers to close other running copies
 * of the same executable, and then builds and runs the App. The private constructor initializes
 * Cef once and attaches one exception handler to the dispatcher. Application_Startup attaches a
 * second handler to Application.Current and reads a single command-line argument as a Uri into
 * appStartArgs. The public static fields hold session-wide state, such as login, current server
 * and view mode, that other parts of the program read and set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;

using System.Resources;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;


namespace garteBex
{
  public partial class App : Application
  {
    public static bool testOnly = false;
    public static bool isLoggedOn = false;
    public static pridaZaVersion pridaZaVersion = pridaZaVersion.undefined;
    public static string AppName = "pridaZa";
    public static string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\garteBex";
    public static Uri appStartArgs = null;
    public static Log log = new Log();
    public static string userLogin = "";
    public static string userPassword= "";
    public static bool user_is_school_student = false;
    public static bool user_is_school_teacher = false;
    public static string currentServerApi = null;
    public static string currentServerAddress = null;
    public static string currentServerGraphics = null;
    public static string currentServerName = null;
    public static string currentServerID = null;

    public const int VIEW_MODE_NORMAL = 0;
    public const int VIEW_MODE_DOUBLE1 = 1;
    public const int VIEW_MODE_DOUBLE2 = 2;
    public static int currentViewMode = VIEW_MODE_NORMAL;

    public static string serverAddress = "http://127.0.0.1";

    [STAThread]
    public static void Main()
    {
      // Runs before the duplicate check because the prompt text comes from Local.LK, which reads
      // the current language from AppPrivateData.
      AppPrivateData.RestoreAppData();

      // check whether other instances of the app are still running
      try
      {
        string name = Process.GetCurrentProcess().ProcessName;
        Process[] processes = Process.GetProcessesByName(name);
        bool OKAll = false;
        foreach (Process proc in processes)
        {
          // Matching the process name is not enough: the executable path must also match, so a
          // same-named program elsewhere is left running, and the current process is skipped by
          // Id.
          if (proc.Id != Process.GetCurrentProcess().Id && proc.MainModule.FileName == Process.GetCurrentProcess().MainModule.FileName)
          {
            // After the first Yes, OKAll short-circuits the prompt, so every later copy is killed
            // without asking. A No spares that copy, and the question is asked again for the next
            // one.
            if (OKAll || MessageBox.Show(string.Format(Local.LK("AppAlreadyRunningMessage"), AppName), AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
              OKAll = true;
              proc.Kill();
            }
          }
        }
      }
      catch
      {
      }
      // Also reached when the check throws, for example when a process's MainModule cannot be
      // read, because the empty catch ends the check and lets startup continue.
      App app = new App();
      app.InitializeComponent();
      app.Run();
    }

    // Make sure Cef settings are valid
    private App()
    {
      Log.Write("Start App.");
      Dispatcher.UnhandledException += OnDispatcherUnhandledException;
      // Cef.Initialize runs once, in the constructor, before InitializeComponent and Run create
      // any window that could host a browser.
      var settings = new CefSettings();
      settings.CefCommandLineArgs.Add("enable-speech-dispatcher", "1");
      Cef.Initialize(settings);
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      string errorMessage = string.Format("An unhandled exception occurred: {0}", e.Exception.Message);
      MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      // Marking the exception handled keeps the application running after the message is closed.
      e.Handled = true;
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // Only a single argument is read as a start Uri. A string that is not a valid Uri leaves
      // appStartArgs null.
      if (e.Args.Count() == 1)
      {
        try
        {
          appStartArgs = new Uri(e.Args[0]);
        }
        catch
        {
          appStartArgs = null;
        }
      }

      Application.Current.DispatcherUnhandledException += AppDispatcherUnhandledException;
    }
    void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      // ShowUnhandledException sets Handled back to true, so the application keeps running unless
      // the user closes it from the dialogs.
      e.Handled = false;
      ShowUnhandledException(e);
      Analitycs.PostAnalitycs("pridaZa_exception", "AppDispatcherUnhandledException: "+e.Exception.Message, false);
    }
    void ShowUnhandledException(DispatcherUnhandledExceptionEventArgs e)
    {
      e.Handled = true;
      string errorMessage = string.Format("An application error occurred.\nPlease check whether your data is correct and repeat the action. If this error occurs again there seems to be a more serious malfunction in the application, and you better close it.\n\nError: {0}\n\nDo you want to continue?\n(if you click Yes you will continue with your work, if you click No the application will close)",
                  e.Exception.Message + (e.Exception.InnerException != null ? "\n" +
                  e.Exception.InnerException.Message : null));
      // Only No leads to the close confirmation; Yes or Cancel continue. Shutdown then happens
      // only if that second box also returns Yes.
      if (MessageBox.Show(errorMessage, "Application Error", MessageBoxButton.YesNoCancel, MessageBoxImage.Error) == MessageBoxResult.No)
      {
        if (MessageBox.Show("WARNING: The application will close. Any changes will not be saved!\nDo you really want to close it?", "Close the application!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
          Application.Current.Shutdown();
        }
      }
    }
  }
}
