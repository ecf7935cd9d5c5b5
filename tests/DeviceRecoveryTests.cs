/*
 * Drives whole recoveries through the DeviceRecoveryManager singleton against a local recovery
 * service process and a temporary device folder. The tests check the files copied to the device,
 * the registry values written and the order of events the UI receives. The constructor points the
 * service-URL and device-folder environment variables at this test's folders, then clears images
 * and registry values; Dispose clears them again. Recording subscribes to every manager event,
 * begins a recovery and collects events until RecoveryCompleted. Because the manager, current
 * directory, environment and settings are process-wide, the tests rely on running one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using OBLAVAN.DeviceRecovery.Managers.Properties;
using Xunit;

namespace OBLAVAN.DeviceRecovery.Managers.Tests
{
    /// <summary>
    /// Recoveries through DeviceRecoveryManager.Instance, as the recovery UI runs them, on the
    /// stand-in service and device tools. Each test starts from no images and no registry values.
    /// </summary>
    public class DeviceRecoveryTests : IClassFixture<RecoveryServiceFixture>, IDisposable
    {
        /// <summary>
        /// 32 characters. The image folders these tests use are named by its first four characters
        /// in lower case, "0abc".
        /// </summary>
        private const string DeviceId = "0ABC1234567890ABCDEF1234567890AB";
        /// <summary>
        /// DeviceId with its first four characters replaced by "0DEF", as the spoofing test
        /// expects; its registry key is cleared too.
        /// </summary>
        private const string SpoofedDeviceId = "0DEF1234567890ABCDEF1234567890AB";
        /// <summary>
        /// The four files that make up a recovery, both in image folders and on the device.
        /// </summary>
        private static readonly string[] ImageNames = { "vmlinux.srr.e", "initrd.srr.e", "ZAP.tar.gz.e", "ZAP.tar.gz.sig" };

        private readonly RecoveryServiceFixture _service;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty device
        /// folder.
        /// </summary>
        private readonly string _device = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid())).FullName;

        public DeviceRecoveryTests(RecoveryServiceFixture service)
        {
            _service = service;
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // ZRequestRecovery reads this variable for every request, so setting it here redirects
            // the manager's service calls to the fixture's port.
            Environment.SetEnvironmentVariable("EVRETIX_SERVICES_URL", RecoveryServiceFixture.Url);
            Environment.SetEnvironmentVariable("RECOVERY_DEVICE_DIR", _device);
            // The device's id file holds the 32-character id with a trailing newline; the id tests
            // overwrite it.
            File.WriteAllText(Path.Combine(_device, "id"), DeviceId + "\n");
            // Cleared before the test as well, in case an earlier run left images or registry
            // values behind.
            RemoveImagesAndSettings();
        }

        public void Dispose()
        {
            RemoveImagesAndSettings();
            Directory.Delete(_device, true);
        }

        private void RemoveImagesAndSettings()
        {
            // Reload throws away in-memory settings such as IgnoreService or SpoofedDeviceType
            // that an earlier test set.
            Settings.Default.Reload();
            foreach (string deviceId in new[] { DeviceId, SpoofedDeviceId })
            {
                // Passing false means a key that is not there raises no exception.
                Registry.CurrentUser.DeleteSubKeyTree(RecoveryImageSettings.GetImagePathRegistryKeyName(deviceId), false);
            }
            // The relative "RecoveryImages" resolves against the current directory set in the
            // constructor.
            foreach (string folder in new[] { "RecoveryImages", Path.Combine(_service.ImagesFolder, "0abc") })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void RecoversThroughTheService()
        {
            WriteImages(Path.Combine(_service.ImagesFolder, "0abc"));

            Assert.True(Recover().Successful);

            // The service path downloads into RecoveryImages/<full device id>, not into the "0abc"
            // type folder.
            string downloaded = Path.GetFullPath(Path.Combine("RecoveryImages", DeviceId));
            AssertDeviceHoldsImagesFrom(Path.Combine(_service.ImagesFolder, "0abc"));
            // Each registry value maps an image name to its downloaded file; for example
            // "ZAPImagePath" must point at ZAP.tar.gz.e.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RecoveryImageSettings.GetImagePathRegistryKeyName(DeviceId)))
            {
                Assert.Equal(Path.Combine(downloaded, "vmlinux.srr.e"), key.GetValue("vmlinux.srr"));
                Assert.Equal(Path.Combine(downloaded, "initrd.srr.e"), key.GetValue("initrd.srr"));
                Assert.Equal(Path.Combine(downloaded, "ZAP.tar.gz.e"), key.GetValue("ZAPImagePath"));
                Assert.Equal(Path.Combine(downloaded, "ZAP.tar.gz.sig"), key.GetValue("ZAPSignature"));
            }
        }

        [Fact]
        public void RecoversOfflineFromTheDefaultFolder()
        {
            // With the service ignored, the images must come from RecoveryImages/0abc.
            Settings.Default["IgnoreService"] = true;
            WriteImages(Path.Combine("RecoveryImages", "0abc"));

            Assert.True(Recover().Successful);
            AssertDeviceHoldsImagesFrom(Path.Combine("RecoveryImages", "0abc"));
        }

        [Fact]
        public void AnImageIsTheStoredFileWhileItExistsElseTheDefaultFolders()
        {
            // The firmwareUrl image is vmlinux.srr.e, as the fallback path asserted below shows.
            RecoveryImage image = new RecoveryPackage(DeviceId).GetRecoveryImage(RecoveryImage.ImageType.firmwareUrl);
            string stored = Path.Combine(_device, "stored.srr");
            File.WriteAllText(stored, "stored");
            image.DeviceSpecificImagePath = stored;

            Assert.Equal(stored, image.ImageFile.FullName);
            File.Delete(stored);
            // Once the stored file is gone, the path falls back to RecoveryImages/0abc under the
            // current directory.
            Assert.Equal(Path.GetFullPath(Path.Combine("RecoveryImages", "0abc", "vmlinux.srr.e")), image.ImageFile.FullName);
        }

        [Fact]
        public void SpoofedDeviceTypeReplacesTheFirstFourCharactersOfTheId()
        {
            Settings.Default["IgnoreService"] = true;
            // The id 0ABC… is read as 0DEF…, so the images must come from the "0def" folder and
            // not "0abc".
            Settings.Default["SpoofedDeviceType"] = "0DEF";
            WriteImages(Path.Combine("RecoveryImages", "0def"));

            Assert.True(Recover().Successful);
            AssertDeviceHoldsImagesFrom(Path.Combine("RecoveryImages", "0def"));
        }

        [Fact]
        public void WithNoServiceAndNoImagesTheUserIsToldToCheckTheInternet()
        {
            // Nothing listens on port 1 of the loopback address, so the connection to the service
            // fails.
            Environment.SetEnvironmentVariable("EVRETIX_SERVICES_URL", "http://127.0.0.1:1/");

            Recording recording = Recover();

            Assert.False(recording.Successful);
            Assert.Equal("Content CheckInternet.html", recording.Events.Last(e => e.StartsWith("Content")));
            // Unlike the error page, which ends at 0/9, the check-internet path leaves total
            // progress at its maximum.
            Assert.Equal("Total 9/9", recording.Events.Last(e => e.StartsWith("Total")));
        }

        [Theory]
        [InlineData("0ABC1234567890ABCDEF1234567890A")]
        [InlineData("")]
        public void WithoutA32CharacterIdTheRecoveryEndsOnTheErrorPage(string idLine)
        {
            // The 31-character id falls one short, and the empty line has no id at all; both must
            // end on the error page.
            File.WriteAllText(Path.Combine(_device, "id"), idLine);

            AssertEndsOnErrorPage(Recover());
        }

        [Fact]
        public void AToolExitingNonzeroEndsOnTheErrorPage()
        {
            Settings.Default["IgnoreService"] = true;
            WriteImages(Path.Combine("RecoveryImages", "0abc"));
            // A directory where the device's vmlinux.srr.e file should be written, so copying that
            // image cannot succeed.
            Directory.CreateDirectory(Path.Combine(_device, "vmlinux.srr.e"));

            AssertEndsOnErrorPage(Recover());
        }

        [Fact]
        public void AFailedDownloadLeavesTheEarlierImageFolderAsItWas()
        {
            string serviceFolder = Path.Combine(_service.ImagesFolder, "0abc");
            WriteImages(serviceFolder);
            // With the signature file missing from the service, the download fails partway through
            // the four images.
            File.Delete(Path.Combine(serviceFolder, "ZAP.tar.gz.sig"));
            string earlier = Path.Combine("RecoveryImages", DeviceId);
            Directory.CreateDirectory(earlier);
            File.WriteAllText(Path.Combine(earlier, "vmlinux.srr.e"), "earlier");

            Assert.False(Recover().Successful);

            Assert.Equal(new[] { "vmlinux.srr.e" }, Directory.GetFiles(earlier).Select(Path.GetFileName));
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(earlier, "vmlinux.srr.e")));
            // No other folder, such as a partly downloaded one, may be left under RecoveryImages.
            Assert.Equal(new[] { DeviceId }, Directory.GetDirectories("RecoveryImages").Select(Path.GetFileName));
        }

        [Fact]
        public void ReportsProgressStatusAndPagesToTheUI()
        {
            string serviceFolder = Path.Combine(_service.ImagesFolder, "0abc");
            WriteImages(serviceFolder);
            // The file holds "0abc" joined to "ZAP.tar.gz.sig", which is 19 characters, so the
            // expected event is "Operation 19/19".
            long imageSize = new FileInfo(Path.Combine(serviceFolder, "ZAP.tar.gz.sig")).Length;

            List<string> events = Recover().Events;

            Assert.Equal("Starting", events[0]);
            Assert.Equal(new[] { "Content Start.html", "Content Complete.html" }, events.Where(e => e.StartsWith("Content")));
            string[] texts = { Strings.RecoveryBeginning, Strings.GettingDeviceID, Strings.DeviceIDFound, string.Format(Strings.RequestingNewSoftware, "OBLAVAN"), Strings.CopyingSystemSoftwareToDevice, Strings.CopyingAppSoftwareToDevice, Strings.DeviceRecoveryComplete };
            // The length check drops empty status messages: "Status " alone is 7 characters, and
            // Substring(7) removes that prefix from the rest.
            Assert.Equal(texts, events.Where(e => e.StartsWith("Status ") && e.Length > 7).Select(e => e.Substring(7)));
            Assert.Contains(string.Format("Operation {0}/{0}", imageSize), events);
            Assert.Equal("Total 9/9", events.Last(e => e.StartsWith("Total")));
        }

        /// <summary>
        /// A UI retrying from RecoveryCompleted: the pool may hand the next recovery the thread
        /// that the last one named.
        /// </summary>
        [Fact]
        public void RecoveriesBegunAsTheLastOneCompletesSucceedToo()
        {
            Settings.Default["IgnoreService"] = true;
            WriteImages(Path.Combine("RecoveryImages", "0abc"));
            List<bool> results = new List<bool>();
            ManualResetEvent done = new ManualResetEvent(false);
            // Each completion begins the next recovery from inside the handler, so eight
            // recoveries run back to back: one begun below and seven from here.
            DeviceRecoveryManager.RecoveryCompletedHandler again = (sender, args) =>
            {
                results.Add(args.CompletedSuccessfully);
                if (results.Count < 8)
                {
                    DeviceRecoveryManager.Instance.BeginDeviceRecovery();
                }
                else
                {
                    done.Set();
                }
            };
            DeviceRecoveryManager.Instance.RecoveryCompleted += again;
            DeviceRecoveryManager.Instance.BeginDeviceRecovery();
            // The timeout makes a stalled chain fail the test instead of hanging it.
            bool completed = done.WaitOne(TimeSpan.FromSeconds(60));
            // Removed so the singleton does not keep restarting recoveries during later tests.
            DeviceRecoveryManager.Instance.RecoveryCompleted -= again;

            Assert.True(completed);
            Assert.Equal(Enumerable.Repeat(true, 8), results);
        }

        [Fact]
        public void KillAllCommandLineToolsEndsARunningTool()
        {
            Settings.Default["IgnoreService"] = true;
            string folder = Path.Combine("RecoveryImages", "0abc");
            WriteImages(folder);
            File.Delete(Path.Combine(folder, "vmlinux.srr.e"));
            // Opening a named pipe for reading blocks while no writer has it open, so a tool
            // reading this image does not finish by itself.
            Process.Start("mkfifo", Path.Combine(folder, "vmlinux.srr.e")).WaitForExit();

            Recording recording = new Recording();
            // Polls up to 100 times, 100 ms apart, for about ten seconds, waiting for the
            // evretix_fw process to appear.
            for (int attempt = 0; attempt < 100 && Process.GetProcessesByName("evretix_fw").Length == 0; attempt++)
            {
                Thread.Sleep(100);
            }
            DeviceRecoveryManager.KillAllCommandLineTools();

            AssertEndsOnErrorPage(recording.WaitForCompletion());
        }

        private static void AssertEndsOnErrorPage(Recording recording)
        {
            Assert.False(recording.Successful);
            Assert.Equal("Content Error.html", recording.Events.Last(e => e.StartsWith("Content")));
            // A failed recovery resets total progress to 0 of 9.
            Assert.Equal("Total 0/9", recording.Events.Last(e => e.StartsWith("Total")));
        }

        private void AssertDeviceHoldsImagesFrom(string folder)
        {
            foreach (string name in ImageNames)
            {
                // Comparing contents ties the device files to one source folder, because
                // WriteImages gives each folder different texts.
                Assert.Equal(File.ReadAllText(Path.Combine(folder, name)), File.ReadAllText(Path.Combine(_device, name)));
            }
        }

        private static void WriteImages(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string name in ImageNames)
            {
                // Each file's text is its folder name joined to the image name, for example "0def"
                // with "initrd.srr.e", so files from different folders never match.
                File.WriteAllText(Path.Combine(folder, name), Path.Combine(Path.GetFileName(folder), name));
            }
        }

        private static Recording Recover()
        {
            return new Recording().WaitForCompletion();
        }

        /// <summary>
        /// Begins one recovery and records what the UI is told, in order.
        /// </summary>
        private sealed class Recording
        {
            public readonly List<string> Events = new List<string>();
            public bool Successful;
            private readonly ManualResetEvent _completed = new ManualResetEvent(false);
            private readonly DeviceRecoveryManager _manager = DeviceRecoveryManager.Instance;

            public Recording()
            {
                _manager.RecoveryStarting += OnStarting;
                _manager.RecoveryCompleted += OnCompleted;
                _manager.ContentMessageManager.ContentMessageUpdated += OnContent;
                _manager.StatusMessageManager.StatusMessageUpdated += OnStatus;
                _manager.TotalProgressManager.TotalProgressUpdated += OnTotal;
                _manager.OperationProgressManager.OperationProgressUpdated += OnOperation;
                _manager.BeginDeviceRecovery();
            }

            public Recording WaitForCompletion()
            {
                // Fails after 60 seconds instead of blocking the test run forever.
                Assert.True(_completed.WaitOne(TimeSpan.FromSeconds(60)), "The recovery did not complete.");
                _manager.RecoveryStarting -= OnStarting;
                _manager.RecoveryCompleted -= OnCompleted;
                _manager.ContentMessageManager.ContentMessageUpdated -= OnContent;
                _manager.StatusMessageManager.StatusMessageUpdated -= OnStatus;
                _manager.TotalProgressManager.TotalProgressUpdated -= OnTotal;
                _manager.OperationProgressManager.OperationProgressUpdated -= OnOperation;
                return this;
            }

            private void Add(string recorded)
            {
                // Handlers can run on threads other than the test's, so additions to Events are
                // serialized.
                lock (Events)
                {
                    Events.Add(recorded);
                }
            }

            private void OnStarting(object sender, DeviceRecoveryManager.RecoveryEventArgs args)
            {
                Add("Starting");
            }

            /// <summary>
            /// Completion adds no entry to Events; it only records the result and releases
            /// WaitForCompletion.
            /// </summary>
            private void OnCompleted(object sender, DeviceRecoveryManager.RecoveryEventArgs args)
            {
                Successful = args.CompletedSuccessfully;
                _completed.Set();
            }

            private void OnContent(string path)
            {
                Add("Content " + Path.GetFileName(path));
            }

            private void OnStatus(string message)
            {
                Add("Status " + message);
            }

            private void OnTotal(int max, int value)
            {
                Add(string.Format("Total {0}/{1}", value, max));
            }

            private void OnOperation(int max, int value)
            {
                Add(string.Format("Operation {0}/{1}", value, max));
            }
        }
    }
}
