/*
 * Starts recovery_service.py under python3 on port 8643 over a fresh temporary images folder and
 * waits until the port accepts connections. xUnit shares one instance across a test class; tests
 * put images into per-type subfolders of ImagesFolder. Dispose kills the process and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace OBLAVAN.DeviceRecovery.Managers.Tests
{
    /// <summary>
    /// Runs the stand-in recovery service (stubs/recovery_service.py) on 127.0.0.1 over a folder
    /// of images per device type, for the tests of one class.
    /// </summary>
    public sealed class RecoveryServiceFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:8643/";
        public readonly string ImagesFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recovery-service-" + Guid.NewGuid())).FullName;
        private readonly Process _service;

        public RecoveryServiceFixture()
        {
            // The port passed here must match the one in Url and the one polled below.
            ProcessStartInfo startInfo = new ProcessStartInfo("python3", string.Format("recovery_service.py \"{0}\" 8643", ImagesFolder));
            // The script is looked for in the test output folder.
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            _service = Process.Start(startInfo);
            _service.ErrorDataReceived += (sender, args) => { };
            // Standard error is redirected and read away in the background, so the service cannot
            // stall on a full pipe.
            _service.BeginErrorReadLine();
            // Tries up to 100 connections, 100 ms apart, and returns at the first one that
            // succeeds.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8643))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The stand-in recovery service did not start.");
        }

        public void Dispose()
        {
            _service.Kill();
            _service.Dispose();
            Directory.Delete(ImagesFolder, true);
        }
    }
}
