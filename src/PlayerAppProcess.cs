using System;
using System.Diagnostics;
using System.Management;

namespace DynamoPlayer
{
    /// <summary>
    /// PlayerAppProcess handles the application child process.
    /// </summary>
    public class PlayerAppProcess
    {
        public enum AppState { None, Starting, Started }

        private System.Diagnostics.Process _playerProcess;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, UInt32 message, Int32 wParam, Int32 lParam);

        public PlayerAppProcess()
        {
            State = AppState.None;
        }

        public int Port { get; set; }
        public AppState State { get; private set; }

        /// <summary>
        /// Posts a zero message to the current process's main window; a zero handle or a failed
        /// post is only logged.
        /// </summary>
        public static void WakeUpHost()
        {
            Process cur = Process.GetCurrentProcess();
            bool success = false;
            if (!cur.HasExited)
            {
                try 
                { 
                    IntPtr mainWinHandle = cur.MainWindowHandle;

                    if (mainWinHandle.ToInt64() != 0)
                    {
                        success = PostMessage(mainWinHandle, 0, 0, 0);
                    }
                }
                catch { }
            }

            if (!success)
            {
                DynamoPlayerLogger.Default?.LogError("Wake up host failed.");
            }    
        }

        /// <summary>
        /// GetProcessById throws when no process has that id, so the None branch does not handle
        /// that case.
        /// </summary>
        public void AcquireProcess(int pid)
        {
            _playerProcess = System.Diagnostics.Process.GetProcessById(pid);
            if (_playerProcess != null)
            {
                State = AppState.Started;

                // The handler is attached before events are enabled, so an Exited raised at once
                // still sets the state back to None.
                _playerProcess.Exited += OnPlayerAppProcessExited;
                _playerProcess.EnableRaisingEvents = true;
            }
            else
            {
                State = AppState.None;
            }
        }

        /// <summary>
        /// State is set to None before Kill, so it is already reset if Kill throws.
        /// </summary>
        public void Terminate()
        {
            if (_playerProcess != null)
            {
                State = AppState.None;
                _playerProcess.Kill();
            }
        }

        /// <summary>
        /// Returns false only when a running process with the configured name has the argument in
        /// its command line; true means a start may go ahead.
        /// </summary>
        public bool TestForMultipleInstancesRestriction(string commandLineArg)
        {
            // With no process name configured the check is skipped, so subclasses must override
            // AppProcessName for it to apply.
            if (MultipleInstancesAllowed() || string.IsNullOrEmpty(AppProcessName()))
            {
                return true;
            }

            var processes = System.Diagnostics.Process.GetProcessesByName(AppProcessName());
            foreach (var process in processes)
            {
                // The command line is read through WMI because Process does not expose another
                // process's arguments.
                var query = $"select CommandLine from Win32_Process where ProcessId='{process.Id}'";
                var commandLine = string.Empty;
                try
                {
                    using var searcher = new ManagementObjectSearcher(query);
                    using var results = searcher.Get();
                    foreach (var item in results)
                    {
                        commandLine += item["CommandLine"]?.ToString();
                    }
                }
                catch (Exception)
                {
                    // A process whose command line cannot be read is skipped, so it never blocks a
                    // new start.
                    DynamoPlayerLogger.Default?.LogError("Failed to retrieve command line for '" + AppProcessName() + "' process");
                    continue;
                }
                // We use Contains here for several reasons: 
                // 1) port is the last parameter currently, so commandLine is not suffix and EndsWith is not an option.
                // 2) the commandLine for process can contains something only like "DynamoPlayer.UI.exe --port=9043" without path for example. 
                // In this case commandLineArg has a path and it breaks the check.
                if (commandLine.ToLower().Contains(commandLineArg.ToLower()))
                {
                    return false;
                }
            }
            return true;
        }

        protected static void StartNewProcess(string appName, string startOptions)
        {
            // Shell execute is used, so the file name may be resolved like a command typed into
            // the shell.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = appName,
                Arguments = startOptions,
                UseShellExecute = true
            };

            // Process.Start can return null if the app already exists.
            Process.Start(startInfo)?.Dispose();
        }
        
        protected virtual string AppProcessName()
        {
            DynamoPlayerLogger.Default?.LogError("AppProcessName not configured");
            return string.Empty;
        }

        protected virtual bool MultipleInstancesAllowed()
        {
            return true;
        }

        protected virtual void OnPlayerAppProcessExited(object sender, EventArgs e)
        {
            State = AppState.None;
        }

        /// <summary>
        /// Only marks the state as Starting; the state becomes Started when AcquireProcess is given
        /// the new process id.
        /// </summary>
        protected void StartApp()
        {
            State = AppState.Starting;
        }
    }
}
