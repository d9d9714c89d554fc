/*
 * Windows service that polls every second for two control files and starts or stops another
 * Windows service to match. A timer drives OnTimerElapsed, which calls CheckForNewFiles while
 * holding tickLock. CheckForNewFiles picks the start file first, or else the stop file. It calls
 * StartService or StopService through a ServiceController and deletes the file. Each outcome and
 * error goes to the console and to an appended trace log opened in the constructor. OnStop closes
 * that log under the same lock.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;
namespace VPNCtrl
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Name of the service being controlled, not this one, which registers itself as Service1.
        /// </summary>
        private const string SERVICE_NAME = "ZeroTierOneService";
        /// <summary>
        /// A file here requests a start and is consumed by deleting it.
        /// </summary>
        private const string StartLockFilePath = @"C:\VPNApp\ctrl\start.lck";
        private const string StopLockFilePath = @"C:\VPNApp\ctrl\stop.lck";
        private readonly Timer timer;
        /// <summary>
        /// Serializes ticks with each other and with OnStop, since System.Timers.Timer raises
        /// Elapsed on pool threads that can overlap.
        /// </summary>
        private readonly object tickLock = new object();
        private StreamWriter logWriter;
        private IContainer components;
        public Service1()
        {
            InitializeComponent();
            // The log is opened here so that OnStart and every later call already have a writer.
            EnsureLogDirectoryExists();
            timer = new Timer();
            // Milliseconds, so the folder is polled once per second.
            timer.Interval = 1000;
            timer.Elapsed += OnTimerElapsed;
        }
        protected override void OnStart(string[] args)
        {
            timer.Start();
            Log($"Service '{SERVICE_NAME}' started.");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            // A running tick finishes before the writer closes, and any later tick sees Enabled
            // false and skips, so nothing writes to the closed writer.
            lock (tickLock)
            {
                timer.Stop();
                Log($"Service '{SERVICE_NAME}' stopped.");
                logWriter.Close();
            }
            base.OnStop();
        }
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Check for new files
            lock (tickLock)
            {
                if (timer.Enabled)
                    CheckForNewFiles();
            }
        }

        private void CheckForNewFiles()
        {
            try
            {
                // Start wins: if both files exist, this tick handles start only, and stop is
                // handled about a second later.
                if (File.Exists(StartLockFilePath))
                {
                    StartService();
                    // This also covers a failed delete inside StartService, and File.Delete does
                    // not throw when the file is already gone.
                    File.Delete(StartLockFilePath);
                }
                else if (File.Exists(StopLockFilePath))
                {
                    StopService();
                    File.Delete(StopLockFilePath);
                }
            }
            catch (Exception ex)
            {
                LogError($"Error processing files: {ex.Message}");
            }
        }


        private void StartService()
        {
            try
            {
                // Removing the file before contacting the service means a failed start is logged
                // once, not retried every tick.
                File.Delete(StartLockFilePath);
                using (var serviceController = new ServiceController(SERVICE_NAME))
                {
                    // Any state but Running, including StartPending, leads to a Start request.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        // Start returns without waiting for Running, so this logs the request, not
                        // completion.
                        serviceController.Start();
                        Log($"Service '{SERVICE_NAME}' started.");
                    }
                    else
                    {
                        Log($"Service '{SERVICE_NAME}' already running.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error starting service '{SERVICE_NAME}': {ex.Message}");
            }
        }

        private void StopService()
        {
            try
            {
                File.Delete(StopLockFilePath);
                using (var serviceController = new ServiceController(SERVICE_NAME))
                {
                    // Any state but Stopped, including StopPending, leads to a Stop request that
                    // does not wait for completion.
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        serviceController.Stop();
                        Log($"Service '{SERVICE_NAME}' stopped.");
                    }
                    else
                    {
                        Log($"Service '{SERVICE_NAME}' already stopped.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error stopping service '{SERVICE_NAME}': {ex.Message}");
            }
        }
        private void EnsureLogDirectoryExists()
        {
            // ApplicationData resolves for the account the service runs as.
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNCtrl Logs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            string logFilePath = Path.Combine(logDirectory, "trace.log");
            // Append mode keeps earlier runs' lines, and the writer stays open until OnStop.
            logWriter = new StreamWriter(logFilePath, true);
        }

        private void Log(string message)
        {
            string logMessage = $"{DateTime.Now} - {message}";
            Console.WriteLine(logMessage);
            logWriter.WriteLine(logMessage);
            // Flushing each line keeps the file current even if the process ends abruptly.
            logWriter.Flush();
        }

        private void LogError(string errorMessage)
        {
            string logMessage = $"{DateTime.Now} - ERROR: {errorMessage}";
            Console.Error.WriteLine(logMessage);
            logWriter.WriteLine(logMessage);
            logWriter.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This sets the service's own registered name, separate from SERVICE_NAME.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
