/*
 * Runs one device recovery from the command line and turns its outcome into the exit code. Main
 * subscribes console printers to the recovery manager's events and to its progress, status and
 * content sub-managers, then begins the recovery and blocks on a wait handle. Only the
 * RecoveryCompleted handler records the result and releases that handle, so Main returns only
 * after that event fires.
 */
using System;
using System.Threading;
using log4net.Config;
using OBLAVAN.DeviceRecovery.Managers;

namespace Example
{
    /// <summary>
    /// Does the recovery UI's part: prints every event of one recovery, exits 0 when it succeeded
    /// and 1 when it did not; Ctrl+C stops the command line tools.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            // Sets up log4net with its basic console configuration, so the managers' log output
            // appears next to the printed events.
            BasicConfigurator.Configure();
            DeviceRecoveryManager manager = DeviceRecoveryManager.Instance;
            bool successful = false;
            // Created unsignalled; Main blocks on it at the end until the RecoveryCompleted
            // handler sets it.
            ManualResetEvent completed = new ManualResetEvent(false);

            manager.RecoveryStarting += (sender, args) => Console.WriteLine("RecoveryStarting");
            manager.RecoveryCompleted += (sender, args) =>
            {
                Console.WriteLine("RecoveryCompleted: {0}", args.CompletedSuccessfully);
                // Written before Set, so the read after WaitOne returns sees this value.
                successful = args.CompletedSuccessfully;
                completed.Set();
            };
            manager.TotalProgressManager.TotalProgressUpdated += (max, val) => Console.WriteLine("TotalProgress: {0}/{1}", val, max);
            manager.OperationProgressManager.OperationProgressUpdated += (max, val) => Console.WriteLine("OperationProgress: {0}/{1}", val, max);
            manager.StatusMessageManager.StatusMessageUpdated += message => Console.WriteLine("Status: {0}", message);
            manager.ContentMessageManager.ContentMessageUpdated += url => Console.WriteLine("Content: {0}", url);
            // The handler leaves args.Cancel false, so after the tools are killed Ctrl+C still
            // ends the process.
            Console.CancelKeyPress += (sender, args) => DeviceRecoveryManager.KillAllCommandLineTools();

            manager.BeginDeviceRecovery();
            completed.WaitOne();
            // For example, RecoveryCompleted with CompletedSuccessfully false makes the process
            // exit with 1.
            return successful ? 0 : 1;
        }
    }
}
