/*
 * Runs a full device recovery on a thread-pool thread and reports its course through events and
 * through the content, total and operation progress managers. BeginDeviceRecovery queues
 * RecoverDeviceInternal, which does the work in order. It first asks the update tool for the
 * device ID, then fetches a recovery statement from the web service and downloads the listed
 * images into a per-device folder. Next it runs the update tool with the firmware and filesystem
 * images, and finally the ZAP recover tool with the platform image and its signature. A nonzero
 * tool exit stops the run. The _log field exists only for the length of one run, so the helpers
 * that write to it work only when called from inside RecoverDeviceInternal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using OBLAVAN.DeviceRecovery.Brands;
using OBLAVAN.DeviceRecovery.Managers.Properties;
using OBLAVAN.Matterhorn.Build.VersionInfo;
using EVRETIXServices;

namespace OBLAVAN.DeviceRecovery.Managers
{
    public class DeviceRecoveryManager
    {
        /// <summary>
        /// Step count given to TotalProgressManager.ResetTotalProgress, both when a run starts and
        /// when ShowError resets the bar after a failure.
        /// </summary>
        private const int MaxTotalProgress = 9;

        /// <summary>
        /// Milliseconds, so 600000 is ten minutes. The same value goes to the ZAP recover tool
        /// after -t and to StartOperationTimer, which divides it by 1000 into 600 one-second
        /// progress steps.
        /// </summary>
        private static int ZAPRecoverTimeoutMSeconds = 600000;

        /// <summary>
        /// Application type sent in the app part of the user agent, together with the build version
        /// and the brand's AppServiceBrand string.
        /// </summary>
        public const string kAppType = "DeviceRecovery";

        /// <summary>
        /// This can be anything, zero releveance in server.
        /// but needed for the server to understand the device type.
        /// </summary>
        public const string kPlaceholderVersionString = "0.0.0.1";
        /// <summary>
        /// These managers are created along with the single instance and exposed read-only, so a UI
        /// can subscribe before BeginDeviceRecovery. The recovery calls them from pool threads, so
        /// their events do not arrive on the UI thread.
        /// </summary>
        private ContentMessageManager _contentManager = new ContentMessageManager();
        private OperationProgressManager _operationProgressManager = new OperationProgressManager();
        private TotalProgressManager _totalProgressManager = new TotalProgressManager();
        private StatusMessageManager _statusMessageManager = new StatusMessageManager();
        /// <summary>
        /// Created during type initialization. With the private constructor, Instance is the only
        /// way to reach it from outside the class.
        /// </summary>
        private static DeviceRecoveryManager _defaultRecoveryManager = new DeviceRecoveryManager();

        /// <summary>
        /// Passed to the SimpleLog created at the start of each run.
        /// </summary>
        private bool _verboseMessaging;

        /// <summary>
        /// Per-run log, assigned by the using statement in RecoverDeviceInternal and cleared in its
        /// finally block. Outside a run it is null, so every helper that writes to it, including
        /// the process output handler, depends on being called during a run. SimpleLog.Logger, used
        /// elsewhere, is a separate static logger.
        /// </summary>
        private SimpleLog _log;

        private DeviceRecoveryManager()
        {
        }

        public static DeviceRecoveryManager Instance
        {
            get { return _defaultRecoveryManager; }
        }
        public ContentMessageManager ContentMessageManager
        {
            get { return _contentManager; }
        }

        public OperationProgressManager OperationProgressManager
        {
            get { return _operationProgressManager; }
        }

        public TotalProgressManager TotalProgressManager
        {
            get { return _totalProgressManager; }
        }

        public StatusMessageManager StatusMessageManager
        {
            get { return _statusMessageManager; }
        }

        public delegate void RecoveryStartingHandler(object sender, RecoveryEventArgs args);
        /// <summary>
        /// Raised once at the start of each run, on the pool thread, with CompletedSuccessfully
        /// false.
        /// </summary>
        public event RecoveryStartingHandler RecoveryStarting;

        public delegate void RecoveryCompletedHandler(object sender, RecoveryEventArgs args);
        /// <summary>
        /// Raised once at the end of each run, on the pool thread, after the run's log has been
        /// cleared.
        /// </summary>
        public event RecoveryCompletedHandler RecoveryCompleted;

        /// <summary>
        /// Returns true only when the service answered with a FirmwareUpdate statement and every
        /// listed image downloaded. False covers the IgnoreService setting, a failed service
        /// request and a failed download. In those cases the caller falls back to images already on
        /// disk, if RecoveryPackage reports any.
        /// </summary>
        private bool DownloadFirmwareToLocalDrive( RecoveryPackage recoveryPackage )
        {
            if ( RecoveryImageSettings.ShouldIgnoreService())
            {
                SimpleLog.Logger.Info("Ignoring download service.");
                return false;
            }
            string deviceId = recoveryPackage.DeviceId;
            // The device info carries the real device ID but the placeholder string for every
            // version. CreateUserAgent parses those versions as Version objects, which works
            // because the placeholder has four numeric parts.
            ZDeviceInfo deviceInfo = CreateDeviceInfo(deviceId);
            ZUserAgent userAgent = CreateUserAgent(deviceInfo);
            ZAccess access = CreateAccess(deviceInfo);
            ZCL zcl = RequestFirmwareImagesFromService(userAgent, deviceInfo, access);
            if (zcl == null)
            {
                return false;
            }
            return DownloadRequestedFirmwareImages(userAgent, deviceInfo, access, zcl, recoveryPackage);
        }

        private ZAccess CreateAccess(ZDeviceInfo deviceInfo)
        {
            return new ZAccess(deviceInfo);
        }

        /// <summary>
        /// Builds a three-part user agent: the device OS part (ID and kernel version), the ZAP
        /// version, and this application's type, build version and brand.
        /// </summary>
        private ZUserAgent CreateUserAgent(ZDeviceInfo deviceInfo)
        {
            ZUserAgent userAgent = new ZUserAgent();

            Version kernelVersion = new Version(deviceInfo.KernelVersion);
            ZDeviceOSUserAgentString osAgent = new ZDeviceOSUserAgentString(deviceInfo.DeviceId, kernelVersion);
            userAgent.Add(osAgent);

            Version zapVersion = new Version(deviceInfo.ZapVersion);
            ZDeviceZAPUserAgentString zapAgent = new ZDeviceZAPUserAgentString(zapVersion);
            userAgent.Add(zapAgent);

            string brandName = DeviceRecoveryBrand.Instance.AppServiceBrand;
            ZAppUserAgentString appAgent = new ZAppUserAgentString(kAppType, BuildVersion.Version, brandName);
            userAgent.Add(appAgent);

            return userAgent;
        }

        private ZDeviceInfo CreateDeviceInfo(string deviceId)
        {
            ZDeviceInfo deviceInfo = new ZDeviceInfo();
            deviceInfo.DeviceId = deviceId;
            deviceInfo.ZapVersion = kPlaceholderVersionString;
            deviceInfo.FileSystemVersion = kPlaceholderVersionString;
            deviceInfo.KernelVersion = kPlaceholderVersionString;
            return deviceInfo;
        }

        /// <summary>
        /// Returns null instead of throwing. Both a null response and any exception (logged first)
        /// yield null, which makes DownloadFirmwareToLocalDrive return false.
        /// </summary>
        private ZCL RequestFirmwareImagesFromService(ZUserAgent userAgent, ZDeviceInfo deviceInfo, ZAccess access)
        {
            ZCL zcl = null;
            try
            {
                ZRequestRecovery request = new ZRequestRecovery(userAgent, deviceInfo, access);

                string message = String.Format("Requesting images from [{0}]", request.URI);
                SimpleLog.Logger.Info(message);

                ZResponse response = request.GetResponse();
                if (response != null)
                {
                    zcl = response.ZCL;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Logger.ErrorFormat("Exception when trying to get firmware images: {0}", e.ToString());
                zcl = null;
            }

            return zcl;
        }

        /// <summary>
        /// Downloads into a staging folder beside the device folder and swaps it in only after
        /// every image has succeeded, so a failed download leaves the previous images untouched.
        /// Images whose type has no URI in the statement are skipped and keep their earlier paths.
        /// After the swap, each downloaded image's DeviceSpecificImagePath points into the final
        /// folder.
        /// </summary>
        private bool DownloadRequestedFirmwareImages(ZUserAgent userAgent, ZDeviceInfo deviceInfo, ZAccess access, ZCL zcl, RecoveryPackage recoveryPackage)
        {
            //
            // Get the name of the download statement.
            //
            ZCL.Statement statement = zcl.LookUpStatementForName("FirmwareUpdate");
            // No statement or no parameter table means the service offered nothing. Returning
            // false sends the caller to any local images.
            if( statement == null || statement.ParametersKeyedByName == null )
            {
                SimpleLog.Logger.Debug( "No FirmwareUpdate statement found." );
                return false;
            }

            // We can use the existing DeviceSpecific, because it is just a generic device Specific Directory
            IDictionary<RecoveryImage, string> successfulDownloads = new Dictionary<RecoveryImage, string>( );
            // The recovery images directory joined with the device ID.
            DirectoryInfo deviceSpecificImageFolder = RecoveryImageSettings.GetDeviceSpecificRecoveryImageDirectory(recoveryPackage.DeviceId);

            // The folder must exist, because the swap below renames it to the .deleting name.
            if (!deviceSpecificImageFolder.Exists)
            {
                deviceSpecificImageFolder.Create();
                // Mono keeps the cached "does not exist" state, which MoveTo below would act on.
                deviceSpecificImageFolder.Refresh();
            }

            string finalImagePath = deviceSpecificImageFolder.FullName;
            // Sibling names used for the swap. A device folder <images>/<id> gives
            // <images>/<id>.deleting and <images>/<id>.downloading.
            string deletingImageFolderPath = finalImagePath + ".deleting";
            string tempImagePath = finalImagePath + ".downloading";
            // CreateDirectory returns the folder as it is when it already exists.
            DirectoryInfo tempDownloadDirectory = Directory.CreateDirectory(tempImagePath); 

            try
            {
                foreach (RecoveryImage recoveryImage in recoveryPackage)
                {
                    // Parameters are looked up by the image type's enum name, such as firmwareUrl.
                    // A null or empty entry skips that image.
                    string requestURI = statement.ParametersKeyedByName[recoveryImage.Type.ToString()] as string;
                    if (!String.IsNullOrEmpty(requestURI))
                    {
                        ZRequest request = new ZRequest(userAgent, deviceInfo, requestURI);
                        // Two URIs ending in the same file name write the same staging file, and
                        // the later one replaces the earlier.
                        string targetFileName = GetFileNameFromURL(requestURI);
                        string targetFilePath = Path.Combine(tempDownloadDirectory.FullName, targetFileName);

                        string result = DownloadRequestedFirmware(request, targetFilePath);
                        // A failed image ends the method at once. The finally block then deletes
                        // the staging folder, since the device folder has not moved yet, and no
                        // image path is changed.
                        if (result == null)
                            return false;
                        else
                            successfulDownloads[recoveryImage] = targetFileName;
                    }
                }

                // The old folder is renamed first so the staging folder can take its exact name.
                // Both renames stay within the same parent directory.
                deviceSpecificImageFolder.MoveTo(deletingImageFolderPath);
                tempDownloadDirectory.MoveTo(finalImagePath);
            }
            finally
            {
                // There are three outcomes. After both renames, the old copy and any staging
                // leftovers are deleted. If a download failed or the first rename threw, the
                // device folder is still in place and only the staging folder is deleted. If the
                // second rename threw, the old folder is renamed back, so the device keeps its
                // previous images.
                if (Directory.Exists(finalImagePath))
                {
                    if (Directory.Exists(deletingImageFolderPath))
                    {
                        Directory.Delete(deletingImageFolderPath, true);
                    }

                    if (Directory.Exists(tempImagePath))
                    {
                        Directory.Delete(tempImagePath, true);
                    }
                }
                else if (Directory.Exists(deletingImageFolderPath))
                {
                    Directory.Move(deletingImageFolderPath, finalImagePath);
                }
            }


            //
            // Update our recovery package to point to the local file names.
            //
            foreach ( KeyValuePair<RecoveryImage, string> successfulDownload in successfulDownloads )
            {
                RecoveryImage recoveryImage = successfulDownload.Key;
                string imageFileName = successfulDownload.Value;
                // File names were recorded while the files were written into the staging folder.
                // Joining them with finalImagePath gives their location after the rename.
                string imageFilePath = Path.Combine(finalImagePath, imageFileName);

                string setLocalImageFileLocationLogMessage = string.Format(
                        "Setting location of image file {0} for device {1} to {2}",
                        recoveryImage.Type,
                        deviceInfo.DeviceId,
                        imageFilePath
                        );
                _log.Write(setLocalImageFileLocationLogMessage);
                recoveryImage.DeviceSpecificImagePath = imageFilePath;

            }

            return true;
        }

        /// <summary>
        /// Streams one response to targetPath and returns that path, or null on any failure. No
        /// exception leaves the method; each one is written to the run log.
        /// </summary>
        private string DownloadRequestedFirmware(ZRequest request, string targetPath)
        {
            string downloadedPath = null;
            int currentBytesRead = 0;

            SimpleLog.Logger.InfoFormat( "Downloading [{0}] to [{1}]", request.URI, targetPath );

            try
            {
                ZResponse response = request.GetResponse();

                // Progress is reported only for a positive content length, so a length of zero or
                // less downloads without progress events.
                int contentLength = response.GetContentLength();
                if ( contentLength > 0 )
                {
                    // The byte count becomes the bar maximum. For a 3,000,000-byte image where
                    // every read fills the buffer, the events report 0, 1048576, 2097152 and
                    // 3000000. The modulo by max + 1 in FireOperationProgressUpdatedEvent leaves
                    // all of these unchanged.
                    OperationProgressManager.Maximum = contentLength;
                    OperationProgressManager.FireOperationProgressUpdatedEvent( 0 );
                }

                using ( Stream responseStream = response.GetResponseStream())
                {
                    try
                    {
                        using( FileStream fileStream = new FileStream( targetPath, FileMode.Create, FileAccess.Write, FileShare.None ))
                        {
                            byte[] buffer = new byte[1048576]; //1MB
                            while (true)
                            {
                                // Read may return fewer bytes than the buffer holds. Only a return
                                // of zero ends the loop, and only bytesRead bytes are written.
                                int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                                if (bytesRead <= 0)
                                {
                                    break;
                                }

                                fileStream.Write(buffer, 0, bytesRead);
                                if (contentLength > 0)
                                {
                                    currentBytesRead += bytesRead;
                                    OperationProgressManager.FireOperationProgressUpdatedEvent(currentBytesRead);
                                }
                            }
                        }
                    }
                    catch ( Exception )
                    {
                        // The using block has already closed the file stream when this catch runs,
                        // so the partial file can be deleted. The rethrow reaches the outer catch,
                        // which logs the error and returns null.
                        File.Delete( targetPath );
                        throw;
                    }
                }

                // Set only after the stream is fully copied and the file closed.
                downloadedPath = targetPath;

                if ( contentLength > 0 )
                {
                    // Reports the final byte count once more after the file is closed.
                    OperationProgressManager.FireOperationProgressUpdatedEvent( currentBytesRead );
                }
            }
            catch (Exception ex)
            {
                _log.Write("DownloadRequestedFirmware -- exception");
                _log.Write(ex.ToString());
                downloadedPath = null;
            }


            return downloadedPath;
        }

        /// <summary>
        /// Takes the last segment of the URI's path, ignoring any query string, so a path ending in
        /// /images/fw.bin gives fw.bin. A relative or malformed string throws UriFormatException.
        /// DownloadRequestedFirmwareImages does not catch it, so it ends the run through
        /// RecoverDeviceInternal's catch.
        /// </summary>
        private string GetFileNameFromURL(string url)
        {
            Uri uri = new Uri(url);
            string fileName = Path.GetFileName(uri.LocalPath);
            return fileName;
        }

        /// <summary>
        /// The filesystemUrl image is passed as the initrd argument and the firmwareUrl image as
        /// the vmlinux argument.
        /// </summary>
        private int CopyFirmwareImageToDevice(RecoveryPackage recoveryPackage)
        {
            string updateToolPath = RecoveryImageSettings.GetUpdateToolPath();

            return CopyFirmwareImageToDevice(updateToolPath, recoveryPackage.GetRecoveryImage(RecoveryImage.ImageType.filesystemUrl), recoveryPackage.GetRecoveryImage(RecoveryImage.ImageType.firmwareUrl));
        }

        private int CopyFirmwareImageToDevice(string updateToolPath, RecoveryImage initrdImage, RecoveryImage vmlinuxImage)
        {
            //
            // sw_update.exe -w imagePath filesystemImagePath
            //
            string initrdPath = initrdImage.ImageFile.FullName;
            string vmlinuxPath = vmlinuxImage.ImageFile.FullName;

            // The vmlinux image comes first after -w, then the initrd. Each path is quoted so that
            // spaces survive.
            string commandLine = string.Format("-w \"{0}\" \"{1}\"", vmlinuxPath, initrdPath);

            _log.Write(string.Format("Calling sw update tool with => [\"{0}\" {1}]", updateToolPath, commandLine));
            ProcessStartInfo startInfo = new ProcessStartInfo(updateToolPath, commandLine);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;

            using (var updateTool = Process.Start(startInfo))
            {
                _log.Write("sw update tool output -- start:");

                //
                // Asynchronously read from process' StandardOutput to avoid deadlock.
                // 
                updateTool.OutputDataReceived += Process_OutputDataReceived;
                updateTool.BeginOutputReadLine();

                // Progress is simulated while the tool runs: 60000 / 1000 gives a maximum of 60,
                // advanced by one each second. Because FireOperationProgressUpdatedEvent takes the
                // value modulo 61, a run longer than a minute wraps the bar back to zero at the
                // 61st tick.
                this.OperationProgressManager.StartOperationTimer(60000, 1000);

                // Blocks the pool thread, with no time limit, until the tool exits. Output keeps
                // flowing to the log meanwhile.
                updateTool.WaitForExit();

                // Stops the ticks and reports the maximum, so the bar shows full whatever the exit
                // code.
                this.OperationProgressManager.EndOperationTimer();

                _log.Write(string.Format("sw update tool returned with exit code [{0}]", updateTool.ExitCode));
                _log.Write("sw update tool output -- end");

                // Any nonzero code makes RecoverDeviceInternal treat the recovery as failed.
                return updateTool.ExitCode;
            }

        }

        /// <summary>
        /// Reads standard output synchronously until end of stream, writing each line to the run
        /// log. The StandardOutput property throws if output was not redirected.
        /// </summary>
        private void DumpProcessOutput(Process process)
        {
            if (process != null && process.StandardOutput != null)
            {
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    _log.Write(line);
                }
            }
        }

        /// <summary>
        /// Runs the ZAP recover tool with the package's platform image and its signature. A tool
        /// file that does not exist becomes CouldNotRecoverDeviceException before any process
        /// starts.
        /// </summary>
        private int CopyZAPImageToDevice(RecoveryPackage recoveryPackage)
        {
            //
            // This is the location of the ZAP recovery tool.
            //
            string zapRecover = RecoveryImageSettings.GetZAPRecoverPath();
            if (!File.Exists(zapRecover))
            {
                throw new CouldNotRecoverDeviceException("Could not find zap recover tool path");
            }

            return CopyZAPImageToDevice( zapRecover, recoveryPackage.GetRecoveryImage( RecoveryImage.ImageType.platformUrl ), recoveryPackage.GetRecoveryImage( RecoveryImage.ImageType.platformSignatureUrl ));
        }

        private int CopyZAPImageToDevice(string zapRecover, RecoveryImage zapImage, RecoveryImage zapSignature)
        {
            //
            // This is the actual command
            //
            // The image path and its signature are passed in that order, after the timeout in
            // milliseconds.
            string commandLine = string.Format("-t {0} -f \"{1}\" \"{2}\"", ZAPRecoverTimeoutMSeconds, zapImage.ImageFile.FullName, zapSignature.ImageFile.FullName);

            string copyZAPImage = string.Format("CopyZAPImageToDevice => [\"{0}\" {1}]", zapRecover, commandLine);
            _log.Write(copyZAPImage);

            ProcessStartInfo startInfo = new ProcessStartInfo(zapRecover, commandLine);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;

            using (var zapRecoverProcess = Process.Start(startInfo))
            {
                _log.Write("ZAP Recover output start:");
                
                //
                // Asynchronously read from process' StandardOutput to avoid deadlock.
                // 
                zapRecoverProcess.OutputDataReceived += Process_OutputDataReceived;
                zapRecoverProcess.BeginOutputReadLine();

                // Same one-second ticking as for the update tool, but 600000 / 1000 gives 600
                // steps, matching the -t timeout passed to the tool.
                this.OperationProgressManager.StartOperationTimer(ZAPRecoverTimeoutMSeconds, 1000);

                zapRecoverProcess.WaitForExit();

                this.OperationProgressManager.EndOperationTimer();

                _log.Write("ZAP Recover output end.");
                // A nonzero code makes RecoverDeviceInternal throw CouldNotRecoverDeviceException.
                return zapRecoverProcess.ExitCode;
            }
        }

        /// <summary>
        /// Called on a separate thread for each output line of either tool, and once more with null
        /// Data when the output closes. Each call writes to the current run's log.
        /// </summary>
        void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            _log.Write(e.Data);
        }

        /// <summary>
        /// We are OK with swallowing these exceptions, just show on console
        /// </summary>
        private void ShowError(Exception e)
        {
            try
            {
                // Resets the total bar to its step count and switches the content page to the
                // error message before printing the exception.
                TotalProgressManager.ResetTotalProgress(MaxTotalProgress);
                ContentMessageManager.SetContentMessage(ContentMessageType.Error);
                Console.WriteLine("Error [{0}]", e.ToString());
            }
            catch
            {
                //We are OK with swallowing these exceptions, just show on console
            }
        }

        /// <summary>
        /// Raising a multicast event stops at the first handler that throws, so handlers after it
        /// in the invocation list are not called.
        /// </summary>
        private void FireRecoveryStartingEvent()
        {
            try
            {
                if (RecoveryStarting != null)
                {
                    RecoveryStarting(this, new RecoveryEventArgs(false));
                }
            }
            catch ( Exception )
            {
                // swallow any exception thrown by subscriber
            }
        }

        /// <summary>
        /// Same handling as FireRecoveryStartingEvent, but carrying the run's outcome.
        /// </summary>
        private void FireRecoveryCompletedEvent(bool successful)
        {
            try
            {
                if (RecoveryCompleted != null)
                {
                    RecoveryCompleted(this, new RecoveryEventArgs(successful));
                }
            }
            catch ( Exception )
            {
                // swallow any exception thrown by subscriber
            }
        }

        /// <summary>
        /// Just kick off the job, status is in callbacks.
        /// </summary>
        public void BeginDeviceRecovery()
        {
            // The queued call runs RecoverDeviceInternal on a pool thread, so handlers of every
            // event it causes must marshal to the UI thread themselves.
            ThreadPool.QueueUserWorkItem(RecoverDeviceInternal);
        }

        /// <summary>
        /// Drives one run from start to finish. Each stage first advances total progress with its
        /// message and then does its work. Any exception, from an absent device ID to a nonzero
        /// tool exit, lands in the catch, which shows the error page. The finally block then raises
        /// RecoveryCompleted once.
        /// </summary>
        private void RecoverDeviceInternal(object notUsed)
        {
            bool successful = false;
            // The using statement keeps its own reference to the new log, so the log is still
            // disposed at the end even though the finally block has already set _log to null.
            using (_log = new SimpleLog(RecoveryImageSettings.GetRecoveryImagesDirectoryPath(), VerboseMessaging))
            {
                try
                {
                    // A pool thread keeps the name an earlier recovery gave it, and a name can be
                    // set only once.
                    const string threadName = "Device Recovery Thread";
                    if (Thread.CurrentThread.Name != threadName)
                    {
                        Thread.CurrentThread.Name = threadName;
                    }

                    // Raised before the first progress or content update of the run.
                    FireRecoveryStartingEvent();

                    this.TotalProgressManager.ResetTotalProgress(MaxTotalProgress);
                    this.TotalProgressManager.UpdateTotalProgress(Strings.RecoveryBeginning);
                    this.ContentMessageManager.SetContentMessage(ContentMessageType.Start);

                    //
                    // GET DEVICE ID
                    //
                    this.TotalProgressManager.UpdateTotalProgress(Strings.GettingDeviceID);

                    // Null covers a tool that could not start, printed no usable ID line, or
                    // reported an ID of the wrong length.
                    string deviceId = GetDeviceId();
                    if (deviceId == null)
                    {
                        throw new InvalidOperationException("Cannot find device information.");
                    }

                    this.TotalProgressManager.UpdateTotalProgress(Strings.DeviceIDFound);
                    SimpleLog.Logger.InfoFormat( "Device ID=[{0}]", deviceId );

                    RecoveryPackage recoveryPackage = new RecoveryPackage(deviceId);
                    //
                    // SETUP
                    //
                    this.TotalProgressManager.UpdateTotalProgress(String.Format(Strings.RequestingNewSoftware, DeviceRecoveryBrand.Instance.Company));

                    // The && consults recoveryPackage.Exists only when the download did not
                    // succeed, so local images serve as a fallback. The run stops here only when
                    // neither source provides images.
                    if (DownloadFirmwareToLocalDrive( recoveryPackage) == false && ( recoveryPackage.Exists == false ))
                    {
                        // This exit marks total progress done and shows the check-internet page
                        // rather than the error page. successful stays false, and the finally
                        // block still raises RecoveryCompleted.
                        this.TotalProgressManager.UpdateTotalProgress(Strings.DeviceRecoveryComplete);
                        this.TotalProgressManager.UpdateTotalProgressDone();
                        this.ContentMessageManager.SetContentMessage(ContentMessageType.CheckInternet);

                        successful = false;
                        return;
                    }
                    //
                    // COPY SOFTWARE
                    //
                    this.TotalProgressManager.UpdateTotalProgress(Strings.CopyingSystemSoftwareToDevice);
                    // The update tool must succeed before the ZAP tool runs. A nonzero exit from
                    // either becomes CouldNotRecoverDeviceException and skips the remaining steps.
                    int exitCode = CopyFirmwareImageToDevice(recoveryPackage);
                    if (exitCode != 0)
                    {
                        string msg = String.Format("sw update tool failed to copy firmware image to the device. Exit code [{0}]", exitCode);
                        throw new CouldNotRecoverDeviceException(msg);
                    }

                    //
                    // COPY ZAP
                    //
                    this.TotalProgressManager.UpdateTotalProgress(Strings.CopyingAppSoftwareToDevice);
                    exitCode = CopyZAPImageToDevice(recoveryPackage);
                    if (exitCode != 0)
                    {
                        string msg = String.Format("zaprecover tool failed to copy ZAP image to the device. Exit code [{0}]", exitCode);
                        throw new CouldNotRecoverDeviceException(msg);
                    }

                    //
                    // DONE
                    //
                    this.TotalProgressManager.UpdateTotalProgress(Strings.DeviceRecoveryComplete, false); //Should finish at 9/10, and the last step is done as below.
                    this.TotalProgressManager.UpdateTotalProgressDone();
                    this.ContentMessageManager.SetContentMessage(ContentMessageType.Complete);
                    // Set last, so an exception anywhere earlier leaves the run reported as
                    // failed.
                    successful = true;
                }
                catch (Exception e)
                {
                    // Every exception from the steps above ends here and nothing is rethrown, so
                    // none reaches the pool thread.
                    SimpleLog.Logger.Error("Unexpected error occurred while recovering the device.", e);
                    ShowError(e);
                }
                finally
                {
                    // Raised on every path, including the early return, with successful true only
                    // when both tools exited with zero; after the field is cleared, so that a
                    // recovery begun by a subscriber keeps its own log.
                    _log = null;
                    FireRecoveryCompletedEvent(successful);
                }
            }
        }

        /// <summary>
        /// The value is copied into the log when a run starts, so a change during a run takes
        /// effect on the next run.
        /// </summary>
        public bool VerboseMessaging
        {
            get { return _verboseMessaging; }
            set { _verboseMessaging = value; }
        }

        /// <summary>
        /// Runs the update tool with -r 32, waits for it to exit, then scans its output for the
        /// first line starting with ID:. The second space-separated token must be exactly
        /// DeviceIdLength characters long. When a spoofed type of exactly DeviceTypeLength
        /// characters is configured, it replaces that many leading characters of the ID and the
        /// rest of the ID is kept.
        /// </summary>
        private string GetDeviceId()
        {
            string deviceId = null;

            try
            {
                //
                // Process's StartInfo.Filename ("sw_update") + "Arguments" must echo
                //  something back to us in a readline() that looks like "ID: 0xABCD1234EFGH.." 
                //  with the ID being exactly 32 chars, following "ID:" and a space.
                //  
                string path = RecoveryImageSettings.GetUpdateToolPath();
                const string arguments = "-r 32";

                ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments);
                _log.Write(string.Format("Executing process {0} {1}...", startInfo.FileName, startInfo.Arguments));
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;

                using (Process proc = Process.Start(startInfo))
                {
                    proc.WaitForExit();

                    while (!proc.StandardOutput.EndOfStream)
                    {
                        string line = proc.StandardOutput.ReadLine();
                        // Every line read is logged, including the lines before the ID line.
                        _log.Write(line);

                        // Only the first line starting with ID: is examined. Every exit from this
                        // branch, valid or not, breaks the loop.
                        if (line.StartsWith("ID:"))
                        {
                            // Splits on single spaces, so ID: followed by two spaces yields an
                            // empty second token. That token fails the length check and ends the
                            // scan with no ID.
                            string[] idParts = line.Split(' ');
                            if (idParts.Length < 2)
                            {
                                break;
                            }

                            string id = idParts[1];
                            if (id.Length != RecoveryImage.DeviceIdLength)
                            {
                                break;
                            }

                            if (!string.IsNullOrEmpty(RecoveryImageSettings.SpoofedDeviceType) &&
                                RecoveryImageSettings.SpoofedDeviceType.Length == RecoveryImage.DeviceTypeLength )
                            {
                                deviceId = RecoveryImageSettings.SpoofedDeviceType + id.Substring(RecoveryImage.DeviceTypeLength);
                            }
                            else
                            {
                                deviceId = id;
                            }

                            break;
                        }

                    } // end of while for proc.StandardOutout.EndOfStream
                } // end of Process proc = Process.Start(startInfo);
            }
            catch( Exception )
            {
                // Any failure starting or reading the tool becomes null, which
                // RecoverDeviceInternal turns into InvalidOperationException.
                deviceId = null;
            }

            return deviceId;
        }

        /// <summary>
        /// Uses the leading DeviceTypeLength characters of the ID as the type. An ID shorter than
        /// that makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private bool EarlyHardware( string deviceId )
        {
            string typeString = deviceId.Substring(0, RecoveryImage.DeviceTypeLength);
            return EarlyHardwareFromSubstring( typeString );
        }

        /// <summary>
        /// Parses the type as hexadecimal without a prefix and returns true for values up to 0x0c.
        /// With a four-character type, 000c gives 12 and true, and 000d gives 13 and false. A
        /// string of the wrong length throws ArgumentOutOfRangeException. Non-hex characters,
        /// including an 0x prefix, make ushort.Parse throw FormatException.
        /// </summary>
        private bool EarlyHardwareFromSubstring(string typeString)
        {
            if (typeString.Length != RecoveryImage.DeviceTypeLength)
            {
                throw new ArgumentOutOfRangeException("typeString", typeString, "must be a 4 character (16 bit) hex number");
            }

            //
            // If i hit anything greater than 0x0c, we can be confident that
            //  the device is new hardware. Otherwise we look for 0x00 - 0x0c.
            //
            ushort typeNumber = ushort.Parse(typeString, System.Globalization.NumberStyles.AllowHexSpecifier);

            return ( typeNumber <= 0x0c );
        }

        /// <summary>
        /// Static, and usable without a run in progress. It kills every process whose name matches
        /// either tool's file name, whoever started it.
        /// </summary>
        public static void KillAllCommandLineTools()
        {
            KillProcessForToolPath(RecoveryImageSettings.GetUpdateToolPath());
            KillProcessForToolPath(RecoveryImageSettings.GetZAPRecoverPath());
        }

        private static void KillProcessForToolPath(string path)
        {
            FileInfo toolInfo = new FileInfo(path);
            if (toolInfo == null || !toolInfo.Exists)
            {
                return;
            }

            // Process names carry no extension, so sw_update.exe is looked up as sw_update.
            string processName = Path.GetFileNameWithoutExtension(toolInfo.Name);
            Process[] processes = null;
            try
            {
                // A failing lookup leaves processes null, and the method then returns quietly.
                processes = Process.GetProcessesByName(processName);
            }
            catch { }

            if (processes == null)
            {
                return;
            }

            for (int i = 0; i < processes.Length; i++)
            {
                // Each process is handled in its own try, so one that cannot be killed does not
                // stop the rest.
                try
                {
                    processes[i].Kill();
                    processes[i].Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Carries the outcome to RecoveryStarting and RecoveryCompleted handlers. The starting
        /// event always passes false.
        /// </summary>
        public class RecoveryEventArgs : EventArgs
        {
            public bool CompletedSuccessfully;

            public RecoveryEventArgs(bool successful)
            {
                this.CompletedSuccessfully = successful;
            }
        }
    }
}
