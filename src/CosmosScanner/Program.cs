/*
 * Sets up crash logging, builds the WPF application with theme styles, and runs the main window.
 * Unhandled, unobserved-task and dispatcher exceptions are all written to a log file in the temp
 * folder. Only dispatcher exceptions also show a message box and are marked handled.
 * ApplyGlobalStyles also lets ThemeManager store the Application, so later theme changes can
 * restyle it.
 */
using System;
using System.IO;
using System.Windows;

namespace CosmosScanner
{
    public static class Program
    {
        private static void LogError(string msg)
        {
            // Any failure while writing the log is swallowed, so the logger cannot throw a new
            // exception from inside one of the handlers below.
            try
            {
                string logPath = Path.Combine(Path.GetTempPath(), "RennedexScanner_error.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
            }
            catch { }
        }

        [STAThread]
        public static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogError("UnhandledException: " + (e.ExceptionObject != null ? e.ExceptionObject.ToString() : "null"));
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogError("UnobservedTaskException: " + e.Exception);
            };

            Application app = new Application();
            
            app.DispatcherUnhandledException += (s, e) =>
            {
                LogError("DispatcherUnhandledException: " + e.Exception);
                MessageBox.Show(
                    "Произошла ошибка:\n" + e.Exception.Message,
                    "Rennedex Scanner",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled stops WPF from ending the process, so the window
                // stays open after the error message.
                e.Handled = true;
            };

            ThemeManager.ApplyGlobalStyles(app);
            MainWindow mainWindow = new MainWindow();
            app.Run(mainWindow);
        }
    }
}
