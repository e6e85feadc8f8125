/*
 * Runs one maintenance job per launch, chosen from flags on App: copying or downloading three
 * media DLLs, downloading and installing a performance RpcApp bundle and registering its parts,
 * installing a Visual C++ redistributable, uploading a screenshot to S3 and linking it to a
 * session, or stopping the RPCService service, refreshing its UDPHost files and starting it again.
 * Downloads use WebClient asynchronously, and their completion handlers chain into extraction,
 * copy and registration steps. Failures are retried through a shared counter, named global events
 * and a watcher thread, or they end the process. Instance fields hold state that these steps
 * share, such as the zip name, the download path, the retry count and the DLL flags. Most steps
 * read RPCSettings.ini to pick a product folder and end with Environment.Exit or an application
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BSUtility
{
    public partial class MainWindow : Window
    {
        public string AGENT = "CalvaBex Windows:";

        /// <summary>
        /// Each flag is set to true only after the matching DLL has been copied into the program
        /// folder by IsDllsAlreadyExisted or DownloadHDZipdll. DllexistCheck, DirectDllsDownload
        /// and the download stages read the flags to skip any DLL that is already in place. The
        /// values carry over into later retries within the same process.
        /// </summary>
        private bool bavformatExisted;
        private bool bavfilterExisted;
        private bool bavcodecExisted;
        /// <summary>
        /// Retry counter shared by the RpcApp, HD RpcApp, zip and HD zip completion handlers. Each
        /// of them tests it against 5 and increments it, so failures from these downloads add to
        /// one budget within a process.
        /// </summary>
        private int nDllRetryCount;

        /// <summary>
        /// Installer file name chosen by DownloadVCRedist2017. InstallVcredist reads it back after
        /// the asynchronous download has finished to find the file to run.
        /// </summary>
        private string exeName = string.Empty;
        /// <summary>
        /// Name of the DLL currently being downloaded in the direct-download chain. Each stage sets
        /// it before calling DownloadDll, and CopyDllToAppPath switches on it to choose which event
        /// to signal. This works because the named events let only one stage download at a time.
        /// </summary>
        private string dllname = string.Empty;
        private string url = string.Empty;
        private string dllPath = string.Empty;
        /// <summary>
        /// File name of the downloaded archive. Download and retry code may replace it with a
        /// randomized name when an old file cannot be removed. Extraction rebuilds its paths from
        /// this field, so it must keep the same value between a download and the extraction that
        /// follows.
        /// </summary>
        private string dllZipName = "dllzip.zip";
        /// <summary>
        /// Copy endpoints assigned by CopyDllToAppPath and used there for the copy and its log
        /// line.
        /// </summary>
        private string Source_dllPath = string.Empty;
        private string Dest_dllPath = string.Empty;

        /// <summary>
        /// Watcher thread started by the constructor in the zip modes. It blocks on a named retry
        /// event and runs the zip download again each time a failed download signals it.
        /// </summary>
        private Thread DlldownloadRetryThread;
        /// <summary>
        /// Timer whose tick handler, NotificationGeneralClose, closes the banner and then stops the
        /// timer.
        /// </summary>
        private DispatcherTimer NotificationCloseTimer;
        /// <summary>
        /// Confirmation banner shown while a snapshot uploads. ClosePopup and the failure paths
        /// close it before the process exits.
        /// </summary>
        ConfirmationBanner CB;

        /// <summary>
        /// Static lock taken by both retry watchers. It keeps the delete, rename and restart of one
        /// retry from overlapping with another.
        /// </summary>
        static readonly object _lockZipObject = new object();

        /// <summary>
        /// S3 upload details keyed by proxy topic. FetchAmazonIDs fills it, and the snapshot branch
        /// of the constructor reads it. A missing key there throws KeyNotFoundException, which
        /// leads to the constructor's logged exit.
        /// </summary>
        Dictionary<string, uploaderDetails> uploader = new Dictionary<string, uploaderDetails>();

        /// <summary>
        /// Ids of processes started by ExecuteCommand. CreateRPCService kills each one and then
        /// clears the list.
        /// </summary>
        public static List<int> ProcessIDList = new List<int>();

        /// <summary>
        /// Checks the App launch flags in the order written here and runs the job for the first one
        /// that is true; later flags are ignored, and no job runs if none is set. Any exception
        /// that escapes a job is logged and the process exits with code 0.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // Enables TLS 1.0, 1.1 and 1.2 for all later WebRequest and WebClient calls in the
                // process. The RpcApp download methods narrow this to TLS 1.2 only before their
                // own requests.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                           SecurityProtocolType.Tls11 |
                                           SecurityProtocolType.Tls12;

                if (App.bdlls)
                {
                    // Downloads avcodec, avfilter and avformat one at a time, skipping any DLL
                    // that can already be copied from staging.
                    DirectDllsDownload();
                }
                else if (App.bzip)
                {
                    if (DlldownloadRetryThread != null && DlldownloadRetryThread.IsAlive)
                    {
                        DlldownloadRetryThread.Abort();
                    }
                    // Starts the watcher that waits on Global\\RPCZipDownloadAgain before the
                    // first download begins. The event is manual-reset, so a signal raised before
                    // the watcher reaches WaitOne is still seen.
                    DlldownloadRetryThread = new Thread(new ThreadStart(WaitForZipDownloadAgainEvent));
                    DlldownloadRetryThread.SetApartmentState(ApartmentState.STA);
                    DlldownloadRetryThread.Start();

                    // Copies any DLLs already staged in the dllzip folder and exits if all three
                    // are now in place. Otherwise it starts the asynchronous zip download that the
                    // watcher may later restart.
                    DllsDownloadAsZip();
                }
                else if (App.bhdZip)
                {
                    if (DlldownloadRetryThread != null && DlldownloadRetryThread.IsAlive)
                    {
                        DlldownloadRetryThread.Abort();
                    }
                    // Same watcher pattern as the zip branch, but this thread waits on
                    // Global\\HDZipDownloadAgain and restarts DownloadHDZipdll.
                    DlldownloadRetryThread = new Thread(new ThreadStart(WaitForHDZipDownloadAgainEvent));
                    DlldownloadRetryThread.SetApartmentState(ApartmentState.STA);
                    DlldownloadRetryThread.Start();

                    DownloadHDZipdll();
                }
                else if (App.bRpcapp)
                {
                    Log.WriteErrorLog("BSUtility launched for download rpcapp folder");
                    DownloadPerformanceRpcAppFolderZip();
                }
                else if (App.bHDRpcapp)
                {
                    Log.WriteErrorLog("BSUtility launched for download hdrpcapp folder");
                    DownloadHDPerformanceRpcAppFolderZip();
                }
                else if (App.bmovedlls)
                {
                    Log.WriteErrorLog("BSUtility launched for only dll moves");
                    MovedllsFromProgramDataToProgramFiles();
                }
                else if (App.bUDPHost)
                {
                    Log.WriteErrorLog("BSUtility launched for udphost files");
                    // Waits until no session is active, then refreshes the UDPHost files around a
                    // stop and restart of the service. The process exits with code 0 whether or
                    // not the refresh worked.
                    StopProductionServiceAndStartUDPService(GetProductName());
                    Environment.Exit(0);
                }
                else if (App.bVcredist2017)
                {
                    Log.WriteErrorLog("BSUtility launched for VSredist");

                    // InstallVcredist writes "1" to VCredist2017 after an install, so an empty
                    // value here means the redistributable has not yet been recorded as installed.
                    IniFile ini = new IniFile("RPCSettings.ini");
                    if (string.IsNullOrEmpty(ini.Read("VCredist2017", "General Settings")))
                    {
                        string url = string.Empty;
                        // The installer is chosen by OS bitness, not process bitness, so a 32-bit
                        // process on 64-bit Windows still gets the x64 package.
                        if (Environment.Is64BitOperatingSystem)
                        {
                            url = "https://downloads.vendor.example/downloads/rpc/vc12r/vcredistx64.exe";
                        }
                        else
                        {
                            url = "https://downloads.vendor.example/downloads/rpc/vc12r/vcredistx86.exe";
                        }
                        DownloadVCRedist2017(url);
                    }
                    else
                    {
                        Log.WriteErrorLog("Visual studio redistributable already installed. ");
                        try
                        {
                            Environment.Exit(0);
                            Application.Current.Shutdown();
                        }
                        catch (Exception) { }
                    }
                }
                else if (App.bHDSnapshot)
                {
                    // The snapshot name can carry a trailing "\r\r\n" sequence, which is removed
                    // here. Only that exact three-character run is stripped; single line breaks
                    // stay.
                    string sFilename = App.strSnapShotname.Replace("\r\r\n", string.Empty);

                    CB = new ConfirmationBanner(sFilename);
                    CB.Show();

                    string proxy_topic = string.Empty;
                    string access_token = string.Empty;

                    IniFile ini = new IniFile("RPCSettings.ini");
                    access_token = ini.Read("AccessToken", "ScreenShot");
                    proxy_topic = ini.Read("ProxyTopic", "ScreenShot");

                    // Writes 0 to the FromAppLauncher key in the ScreenShot section before the
                    // upload starts.
                    ini.Write("FromAppLauncher", "0", "ScreenShot");

                    // Fills uploader[proxy_topic] with the bucket, identity and credentials. If
                    // the fetch fails, nothing is stored, the indexer a few lines below throws,
                    // and the outer catch logs the error and exits.
                    FetchAmazonIDs();

                    // The resource name follows
                    // HelpDesk_Connection_<session>_Snapshot_<MMddyyyyHHmmss>.png in local time.
                    // Two snapshots taken in the same second for one session therefore get the
                    // same name.
                    string rName = "HelpDesk_Connection_" + App.strSessionID + "_Snapshot_" + DateTime.Now.ToString("MMddyyyyHHmmss") + ".png";

                    string sresult = string.Empty;

                    string addResourceUrl = "https://api.vendor.example/rpchd/api/s3/resource/add";

                    // The S3 object prefix is identity/session/linked session. The last part is
                    // the SessionID key read from an INI section named after the session ID.
                    string path = uploader[proxy_topic].identityID + "/" + App.strSessionID + "/" + ini.Read("SessionID", App.strSessionID);

                    // Form body for the link call. Each key and value is URL-encoded on its own,
                    // so an & or = inside a token cannot split or merge fields.
                    string pdata =
                    HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(access_token) + "&" +
                    HttpUtility.UrlEncode("proxy_topic") + "=" + HttpUtility.UrlEncode(proxy_topic) + "&" +
                    HttpUtility.UrlEncode("identityId") + "=" + HttpUtility.UrlEncode(uploader[proxy_topic].identityID) + "&" +
                    HttpUtility.UrlEncode("bucketId") + "=" + HttpUtility.UrlEncode(uploader[proxy_topic].bucketID) + "&" +
                    HttpUtility.UrlEncode("sessionId") + "=" + HttpUtility.UrlEncode(ini.Read("SessionID", App.strSessionID)) + "&" +
                    HttpUtility.UrlEncode("resourceName") + "=" + HttpUtility.UrlEncode(rName);


                    // Uploads first and links second. The link call is skipped when the upload
                    // fails, and both failure paths close the banner and exit with code 0.
                    if (uploader[proxy_topic].AUL.sendFileToS3(sFilename, rName, uploader[proxy_topic].bucketID, path))
                    {

                        Log.WriteErrorLog("Uploaded screenshot " + rName + " to Amazon S3 ");
                        Log.WriteErrorLog("url [" + addResourceUrl + "]");
                        ExecuteURL(addResourceUrl, ref sresult, pdata);

                        // ExecuteURL leaves sresult empty when the request fails, so this
                        // substring test treats transport errors and server rejections the same
                        // way.
                        if (sresult.Contains("SUCCESS"))
                        {
                            try
                            {
                                Log.WriteErrorLog("Linked screenshot to Session ID [" + sresult + "]");
                                // Closing is handed to a separate STA thread so the banner stays
                                // visible for about 10 seconds before ClosePopup ends the process.
                                Thread closePopupThread = new Thread(ClosePopup);
                                closePopupThread.SetApartmentState(ApartmentState.STA);
                                closePopupThread.Start();
                            }
                            catch (Exception e1)
                            {
                                Log.WriteErrorLog("E @ displaying notification window [" + e1.ToString() + "]");
                            }
                        }
                        else
                        {
                            Log.WriteErrorLog("Linked screenshot to Session ID failed [" + sresult + "]");
                            if (CB != null)
                            {
                                CB.Close();
                                Log.WriteErrorLog("popup closed");
                            }
                            Environment.Exit(0);
                            Application.Current.Shutdown();
                        }
                    }
                    else
                    {
                        if (CB != null)
                        {
                            CB.Close();
                            Log.WriteErrorLog("popup closed");
                        }
                        Environment.Exit(0);
                        Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception e1)
            {
                Log.WriteErrorLog("E @ C [" + e1.ToString() + "]");
                Environment.Exit(0);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Copies the three media DLLs from the fixed host dllzip staging folder in ProgramData
        /// into the host folder under the 32-bit Program Files, overwriting existing files. Each
        /// DLL is copied only if its source exists, and a failed copy is logged without stopping
        /// the others. The process then exits with code 0, even when some copies failed.
        /// </summary>
        public void MovedllsFromProgramDataToProgramFiles()
        {
            try
            {
                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                String ProgramFiles86 = ProgramFilesx86();

                string avcodecSourcePath = strAppDataPath + "\\CalvaBex Host\\dllzip\\avcodec-59.dll";
                string avfilterSourcePath = strAppDataPath + "\\CalvaBex Host\\dllzip\\avfilter-8.dll";
                string avformatSourcePath = strAppDataPath + "\\CalvaBex Host\\dllzip\\avformat-59.dll";

                string avcodecDLLPath = ProgramFiles86 + "\\CalvaBex Host\\avcodec-59.dll";
                string avfilterDLLPath = ProgramFiles86 + "\\CalvaBex Host\\avfilter-8.dll";
                string avformatDLLPath = ProgramFiles86 + "\\CalvaBex Host\\avformat-59.dll";

                if (File.Exists(avcodecSourcePath))
                {
                    try
                    {
                        File.Copy(avcodecSourcePath, avcodecDLLPath, true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avcodec-59.dll [" + e.ToString() + "]");
                    }
                }
                if (File.Exists(avfilterSourcePath))
                {
                    try
                    {
                        File.Copy(avfilterSourcePath, avfilterDLLPath, true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avfilter-8.dll [" + e.ToString() + "]");
                    }
                }
                if (File.Exists(avformatSourcePath))
                {
                    try
                    {
                        File.Copy(avformatSourcePath, avformatDLLPath, true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avformat-59.dll [" + e.ToString() + "]");
                    }
                }

                Log.WriteErrorLog("dll move done");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ MDFPDP [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Copies already staged DLLs into the program folder chosen by RPCType and records which
        /// copies succeeded in the three flags; bZip selects the dllzip subfolder as the source.
        /// For example, RPCType host with bZip true copies from ProgramData\\&lt;host
        /// folder&gt;\\dllzip\\ to ProgramFiles(x86)\\&lt;host folder&gt;\\. An unknown or missing
        /// RPCType returns early and leaves the flags unchanged.
        /// </summary>
        public void IsDllsAlreadyExisted(bool bZip)
        {
            try
            {
                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                String ProgramFiles86 = ProgramFilesx86();

                IniFile iniPType = new IniFile("RPCSettings.ini");
                string pType = iniPType.Read("RPCType", "General Settings");

                string productFolder = string.Empty;
                // Maps host, hybrid and viewer to their own install folder names. Any other value
                // leaves productFolder empty and triggers the early return below.
                if (pType == "host")
                {
                    productFolder = "CalvaBex Host";
                }
                else if (pType == "hybrid")
                {
                    productFolder = "CalvaBex";
                }
                else if (pType == "viewer")
                {
                    productFolder = "CalvaBex Viewer";
                }

                if (string.IsNullOrEmpty(productFolder))
                {
                    return;
                }

                // The destination always sits under the 32-bit Program Files folder; only the
                // source depends on bZip.
                string sourceFolder = strAppDataPath + "\\" + productFolder + (bZip ? "\\dllzip\\" : "\\");
                string destFolder = ProgramFiles86 + "\\" + productFolder + "\\";

                if (File.Exists(sourceFolder + "avcodec-59.dll"))
                {
                    try
                    {
                        File.Copy(sourceFolder + "avcodec-59.dll", destFolder + "avcodec-59.dll", true);
                        // The flag is set only after the copy succeeds. A missing or locked source
                        // leaves it false, so the download path fetches that DLL again.
                        bavcodecExisted = true;
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avcodec-59.dll [" + e.ToString() + "]");
                    }
                }
                if (File.Exists(sourceFolder + "avfilter-8.dll"))
                {
                    try
                    {
                        File.Copy(sourceFolder + "avfilter-8.dll", destFolder + "avfilter-8.dll", true);
                        bavfilterExisted = true;
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avfilter-8.dll [" + e.ToString() + "]");
                    }
                }
                if (File.Exists(sourceFolder + "avformat-59.dll"))
                {
                    try
                    {
                        File.Copy(sourceFolder + "avformat-59.dll", destFolder + "avformat-59.dll", true);
                        bavformatExisted = true;
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog(" E @ copying avformat-59.dll [" + e.ToString() + "]");
                    }
                }

                // Viewer installs get the DLLs only. Host and hybrid installs also refresh UDPHost
                // files, and only when all three flags are true, whether set in this call or an
                // earlier one.
                if (pType == "host")
                {
                    if (bavcodecExisted && bavfilterExisted && bavformatExisted)
                    {
                        Log.WriteErrorLog("dlls are existed application path");
                        CopyFilesUDPHostTOApplicationPath("CalvaBex Host");
                    }
                }
                else if (pType == "hybrid")
                {
                    Log.WriteErrorLog("Hybrid dlls copy completed");
                    if (bavcodecExisted && bavfilterExisted && bavformatExisted)
                    {
                        Log.WriteErrorLog("dlls are existed CalvaBex application path");
                        CopyFilesUDPHostTOApplicationPath("CalvaBex");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(" E @ IsDAE [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Downloads the HelpDesk performance RpcApp archive into ProgramData\\&lt;exe folder
        /// name&gt;\\HDRpcApp.zip, and ExtractHDRpcAppZip handles it once the download completes.
        /// Exceptions while setting up are retried up to 5 more times, 2 seconds apart. Download
        /// failures are retried by the completion handler instead.
        /// </summary>
        public void DownloadHDPerformanceRpcAppFolderZip()
        {
            int i = 0;

            while (true)
            {
                try
                {
                    bool bRandomString = false;
                    dllZipName = "HDRpcApp.zip";

                    if (Environment.Is64BitOperatingSystem)
                    {
                        url = "https://downloads.vendor.example/downloads/PerformanceHDZips/DI/060825/HelpDeskRpcApp64.zip";
                    }
                    else
                    {
                        url = "https://downloads.vendor.example/downloads/PerformanceHDZips/DI/060825/HelpDeskRpcApp86.zip";
                    }

                    // Narrows the process-wide protocol to TLS 1.2 and installs the global
                    // certificate callback, which then decides every HTTPS connection this process
                    // makes afterwards.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                    string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    // The product name is the name of the folder that holds this executable. The
                    // zip is therefore saved under the ProgramData folder with the same name.
                    string sProductName = GetProductName();
                    Log.WriteErrorLog("HelpDesk Product Type [" + sProductName + "]");

                    try
                    {
                        if (!Directory.Exists(strAppDataPath + "\\" + sProductName + "\\"))
                        {
                            Directory.CreateDirectory(strAppDataPath + "\\" + sProductName + "\\");
                        }

                        if (File.Exists(strAppDataPath + "\\" + sProductName + "\\" + dllZipName))
                        {
                            // Removes the previous archive before the new download. If creating
                            // the folder or deleting the file throws, a randomized name is used
                            // instead.
                            File.Delete(strAppDataPath + "\\" + sProductName + "\\" + dllZipName);
                        }
                    }
                    catch (Exception e)
                    {
                        bRandomString = true;
                        Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                    }

                    if (bRandomString)
                    {
                        // Example: RandomString(4) might return "k3x9", giving HDRpcAppk3x9.zip.
                        // dllZipName keeps this value so the extraction step opens the same file.
                        string random = RandomString(4);
                        dllZipName = "HDRpcApp" + random + ".zip";
                    }

                    dllPath = strAppDataPath + "\\" + sProductName + "\\" + dllZipName;

                    // Only starts the download, and the loop breaks right after. The counter here
                    // covers setup exceptions such as a bad URI, not network failures.
                    IniitateHDWebClient(url);
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("E @ DPRZ [" + e.ToString() + "]");

                    if (i < 5)
                    {
                        i++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Log.WriteErrorLog("E @ DPRZ - No luck for retry");
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Creates a new WebClient for each attempt and attaches its progress and completion
        /// handlers. DownloadFileAsync returns at once and writes to whatever dllPath holds at this
        /// moment.
        /// </summary>
        private void IniitateHDWebClient(string url)
        {
            WebClient webClient = new WebClient();
            Uri dllUri = new Uri(url);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientHDRpcAppZipDownloadProgressChanged);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Dll_HDRpcAppZipDownloadFileCompleted);
            webClient.DownloadFileAsync(dllUri, dllPath);
        }

        /// <summary>
        /// Completion handler for the HD RpcApp download. On error it waits 60 seconds and starts a
        /// fresh download to the same dllPath, up to 5 retries counted in nDllRetryCount, and after
        /// that it shuts the application down. On success it detaches its handlers from the
        /// finished client and extracts the archive.
        /// </summary>
        private void Dll_HDRpcAppZipDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    if (nDllRetryCount < 5)
                    {
                        Log.WriteErrorLog("HDRpc app zip Download Error [" + e.Error.ToString() + "] RetryCount :" + nDllRetryCount.ToString());
                        nDllRetryCount++;
                        // This sleep blocks the thread that raised the completion event for a full
                        // minute before the retry starts.
                        Thread.Sleep(60000);
                        IniitateHDWebClient(url);
                    }
                    else
                    {
                        // Shutdown and Close go through the dispatcher so they run on the UI
                        // thread. The null-conditional calls skip this if the application is
                        // already gone.
                        Application.Current?.Dispatcher?.Invoke(new Action(() =>
                        {
                            Application.Current.Shutdown();
                            Close();
                        }));
                        return;
                    }
                }
                else
                {
                    // Detaching both handlers lets the finished WebClient drop its references to
                    // this window once extraction begins.
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientHDRpcAppZipDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_HDRpcAppZipDownloadFileCompleted);
                    }

                    ExtractHDRpcAppZip();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ Dll_RpcAppZipDownloadFileCompleted [" + ex.ToString() + "]");
            }
        }

        private void WebClientHDRpcAppZipDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                string p = e.ProgressPercentage.ToString() + "%";
                Log.WriteErrorLog("HDRpc App Zip download [" + p + "]");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("An error occurred while WebClientHDRpcAppZipDownloadProgressChanged [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Unpacks the HD RpcApp archive into the HelpDesk performance folder and then prepares its
        /// components: it copies the p2p DLL, registers the .NET, COM and credential-provider
        /// parts, and checks the D3D compiler. Each step after extraction has its own try, so one
        /// failure does not stop the next. It ends with an application shutdown on the UI thread;
        /// an error outside those steps exits with code 0.
        /// </summary>
        private void ExtractHDRpcAppZip()
        {
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");


                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string zipSourceFolder = string.Empty;
                string zipDestinationFolder = string.Empty;
                string tempRpcAppFolder = string.Empty;
                string programFile32Path = string.Empty;

                programFile32Path = ProgramFilesx86();

                // Derives the product folder name from the executable path. For example,
                // ...\\Product\\BSUtility.exe gives appFolder ...\\Product and productname
                // Product, the same result GetProductName returns.
                string currentdir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string appFolder = currentdir.Substring(0, (currentdir.LastIndexOf('\\') + 1)).TrimEnd('\\');
                string productname = appFolder.Substring(appFolder.LastIndexOf('\\') + 1);

                zipSourceFolder = strAppDataPath + "\\" + productname + "\\" + dllZipName;
                // The archive is first unpacked into a temporary RpcApp folder inside the program
                // folder and then copied into HelpDeskPerformance. The temporary folder is deleted
                // afterwards.
                tempRpcAppFolder = programFile32Path + "\\" + productname + "\\RpcApp";
                zipDestinationFolder = programFile32Path + "\\" + productname + "\\HelpDeskPerformance\\";

                ExtractZipAndMoveFilesToAppPath(zipSourceFolder, zipDestinationFolder, tempRpcAppFolder);
                try
                {
                    CopyP2PWindll(true);
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("CopyP2PWindll [" + ex.ToString() + "]");
                }

                // Each of the three registration calls catches its own errors, so all three are
                // attempted even if one fails. The surrounding catch is only a second layer.
                try
                {
                    RegisterNetworkDll(true);
                    RegisterDLLs(true);
                    RegisterRPCAuthProviderDll(true);
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("RegisterDLLs [" + ex.ToString() + "]");
                }


                try
                {
                    Log.WriteErrorLog("D3dcompiler47FileCheck before");
                    D3dcompiler47FileCheck(true);
                    Log.WriteErrorLog("D3dcompiler47FileCheck After");
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("D3dcompiler47FileCheck [" + ex.ToString() + "]");
                }


                // Shutdown is sent through the dispatcher so it runs on the UI thread, whichever
                // thread raised the download completion.
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Log.WriteErrorLog("rpcapp file copy completed so closing utility");
                    Application.Current.Shutdown();
                    Close();
                }));
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ Extract rpc app zip [" + e.ToString() + "]");
                Environment.Exit(0);
            }
        }


        /// <summary>
        /// Downloads the standard performance RpcApp archive into the ProgramData folder named
        /// after the executable's folder, and ExtractRpcAppZip handles it once the download
        /// completes. Only the three known product folder names produce a path; any other name
        /// leaves dllPath at its previous value. Setup exceptions are retried up to 5 more times, 2
        /// seconds apart.
        /// </summary>
        private void DownloadPerformanceRpcAppFolderZip()
        {
            int i = 0;

            while (true)
            {

                try
                {

                    bool bRandomString = false;
                    dllZipName = "RpcApp.zip";

                    if (Environment.Is64BitOperatingSystem)
                    {
                        url = "https://downloads.vendor.example/downloads/PerformanceCUZips/180825/RpcApp64.zip";
                    }
                    else
                    {
                        url = "https://downloads.vendor.example/downloads/PerformanceCUZips/180825/RpcApp86.zip";
                    }

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                    string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);


                    string sProductName = GetProductName();
                    Log.WriteErrorLog("CalvaBex Product Type [" + sProductName + "]");

                    if (sProductName == "CalvaBex")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex\\");
                            }

                            // Only this branch removes an old RpcApp.zip. The host and viewer
                            // branches just make sure the folder exists.
                            if (File.Exists(strAppDataPath + "\\CalvaBex\\" + dllZipName))
                            {
                                File.Delete(strAppDataPath + "\\CalvaBex\\" + dllZipName);
                            }
                        }
                        catch (Exception e)
                        {
                            bRandomString = true;
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        if (bRandomString)
                        {
                            string random = RandomString(4); // 4 chars result

                            dllZipName = "RpcApp" + random + ".zip";
                        }

                        dllPath = strAppDataPath + "\\CalvaBex\\" + dllZipName;
                    }
                    else if (sProductName == "CalvaBex Host")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Host\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Host\\");
                            }
                        }
                        catch (Exception e)
                        {
                            bRandomString = true;
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        if (bRandomString)
                        {
                            string random = RandomString(4); // 4 chars result

                            dllZipName = "RpcApp" + random + ".zip";
                        }

                        dllPath = strAppDataPath + "\\CalvaBex Host\\" + dllZipName;
                    }
                    else if (sProductName == "CalvaBex Viewer")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Viewer\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Viewer\\");
                            }
                        }
                        catch (Exception e)
                        {
                            bRandomString = true;
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        if (bRandomString)
                        {
                            string random = RandomString(4); // 4 chars result

                            dllZipName = "RpcApp" + random + ".zip";
                        }

                        dllPath = strAppDataPath + "\\CalvaBex Viewer\\" + dllZipName;
                    }

                    // Starts the asynchronous download and returns; the loop then breaks on its
                    // next statement.
                    IniitateWebClient(url);
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("E @ DPRZ [" + e.ToString() + "]");

                    if (i < 5)
                    {
                        i++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Log.WriteErrorLog("E @ DPRZ - No luck for retry");
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Same as IniitateHDWebClient, but attached to the standard RpcApp progress and completion
        /// handlers.
        /// </summary>
        private void IniitateWebClient(string url)
        {
            WebClient webClient = new WebClient();
            Uri dllUri = new Uri(url);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientRpcAppZipDownloadProgressChanged);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Dll_RpcAppZipDownloadFileCompleted);
            webClient.DownloadFileAsync(dllUri, dllPath);
        }

        /// <summary>
        /// Completion handler for the standard RpcApp download. It uses the same 60-second wait and
        /// the same 5-retry limit on the shared nDllRetryCount as the HD handler, and a successful
        /// download leads to ExtractRpcAppZip.
        /// </summary>
        private void Dll_RpcAppZipDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    if (nDllRetryCount < 5)
                    {
                        Log.WriteErrorLog("Rpc app zip Download Error [" + e.Error.ToString() + "] RetryCount :" + nDllRetryCount.ToString());
                        nDllRetryCount++;
                        Thread.Sleep(60000);
                        IniitateWebClient(url);
                    }
                    else
                    {
                        Application.Current?.Dispatcher?.Invoke(new Action(() =>
                        {
                            Application.Current.Shutdown();
                            Close();
                        }));
                        return;
                    }
                }
                else
                {
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientRpcAppZipDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_RpcAppZipDownloadFileCompleted);
                    }

                    ExtractRpcAppZip();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ Dll_RpcAppZipDownloadFileCompleted [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Picks the source zip, temporary folder and destination by RPCType, falling back to the
        /// executable's folder name when RPCType does not match. It then extracts and prepares the
        /// components as ExtractHDRpcAppZip does, but for the standard performance folder. If
        /// neither value matches, nothing is extracted, but the later steps still run.
        /// </summary>
        private void ExtractRpcAppZip()
        {
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");
                string pType = ini.Read("RPCType", "General Settings");


                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string zipSourceFolder = string.Empty;
                string zipDestinationFolder = string.Empty;
                string tempRpcAppFolder = string.Empty;
                string programFile32Path = string.Empty;

                programFile32Path = ProgramFilesx86();


                string currentdir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string appFolder = currentdir.Substring(0, (currentdir.LastIndexOf('\\') + 1)).TrimEnd('\\');
                string productname = appFolder.Substring(appFolder.LastIndexOf('\\') + 1);

                // The host variant unpacks into a temporary folder under Program Files, while
                // hybrid and viewer unpack under ProgramData. In each case the files end up in the
                // product's performance RpcApp folder under Program Files.
                if (pType == "host" || productname == "CalvaBex Host")
                {
                    zipSourceFolder = strAppDataPath + "\\CalvaBex Host\\" + dllZipName;
                    tempRpcAppFolder = programFile32Path + "\\CalvaBex Host\\RpcApp";
                    zipDestinationFolder = programFile32Path + "\\CalvaBex Host\\CalvaBexPerformance\\RpcApp";

                    ExtractZipAndMoveFilesToAppPath(zipSourceFolder, zipDestinationFolder, tempRpcAppFolder);
                }
                else if (pType == "hybrid" || productname == "CalvaBex")
                {
                    zipSourceFolder = strAppDataPath + "\\CalvaBex\\" + dllZipName;
                    tempRpcAppFolder = strAppDataPath + "\\CalvaBex\\RpcApp";
                    zipDestinationFolder = programFile32Path + "\\CalvaBex\\CalvaBexPerformance\\RpcApp";
                    Log.WriteErrorLog("[" + zipSourceFolder + "][" + zipDestinationFolder + "]");
                    ExtractZipAndMoveFilesToAppPath(zipSourceFolder, zipDestinationFolder, tempRpcAppFolder);
                }
                else if (pType == "viewer" || productname == "CalvaBex Viewer")
                {
                    zipSourceFolder = strAppDataPath + "\\CalvaBex Viewer\\" + dllZipName;
                    tempRpcAppFolder = strAppDataPath + "\\CalvaBex Viewer\\RpcApp";
                    zipDestinationFolder = programFile32Path + "\\CalvaBex Viewer\\CalvaBexPerformance\\RpcApp";
                    Log.WriteErrorLog("[" + zipSourceFolder + "][" + zipDestinationFolder + "]");
                    ExtractZipAndMoveFilesToAppPath(zipSourceFolder, zipDestinationFolder, tempRpcAppFolder);
                }

                try
                {
                    // Called without the HelpDesk flag, so the p2p DLL, registrations and D3D
                    // check below all target the standard performance RpcApp folder.
                    CopyP2PWindll();
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("CopyP2PWindll [" + ex.ToString() + "]");
                }

                try
                {
                    RegisterNetworkDll();
                    RegisterDLLs();
                    RegisterRPCAuthProviderDll();
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("RegisterDLLs [" + ex.ToString() + "]");
                }

                try
                {
                    Log.WriteErrorLog("D3dcompiler47FileCheck before");
                    D3dcompiler47FileCheck();
                    Log.WriteErrorLog("D3dcompiler47FileCheck After");
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("D3dcompiler47FileCheck [" + ex.ToString() + "]");
                }

                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Log.WriteErrorLog("rpcapp file copy completed so closing utility");
                    Application.Current.Shutdown();
                    Close();
                }));
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ Extract rpc app zip [" + e.ToString() + "]");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Refills a temporary folder with the archive's contents and copies them into the
        /// destination. Files with the same name are overwritten, and other files already in the
        /// destination stay. The parameters shadow the Source_dllPath and Dest_dllPath fields, so
        /// those fields are not touched.
        /// </summary>
        private void ExtractZipAndMoveFilesToAppPath(string Source_dllPath, string Dest_dllPath, string Temdest_dllPath)
        {
            try
            {
                // ZipFile.ExtractToDirectory throws if a file it would write already exists, so
                // any leftover temporary folder is removed first. Access is widened before the
                // delete so restricted leftovers can be removed.
                if (Directory.Exists(Temdest_dllPath))
                {
                    try
                    {
                        EnsureDirectoryWritable(Temdest_dllPath);
                        Directory.Delete(Temdest_dllPath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("E @ While deleting rpcapp folder [" + ex.ToString() + "]");
                        try
                        {
                            EnsureDirectoryWritable(Temdest_dllPath);
                            // If the delete fails, the folder is moved aside under a timestamped
                            // name such as RpcApp_backup_yyyyMMddHHmmss, so that extraction can
                            // create a fresh one.
                            string newPath = Temdest_dllPath + "_backup_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                            Directory.Move(Temdest_dllPath, newPath);
                            Log.WriteErrorLog($"The directory '{Temdest_dllPath}' has been renamed to '{newPath}'.");
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog($"Failed to rename directory '{Temdest_dllPath}': " + e.ToString());
                        }
                    }
                }

                try
                {
                    // If extraction throws, the copy and the delete are skipped. The partial
                    // folder stays until the cleanup at the start of the next call.
                    ZipFile.ExtractToDirectory(Source_dllPath, Temdest_dllPath);

                    // Copying instead of moving leaves destination files that are not in the
                    // archive untouched.
                    CopyDirectory(Temdest_dllPath, Dest_dllPath);

                    // Delete the source directory recursively
                    Directory.Delete(Temdest_dllPath, true);

                    Log.WriteErrorLog("rpcapp file copy completed in CalvaBex folder");
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("rpcapp files copy completed failed in CalvaBex folder[" + e.ToString() + "]");
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ EZMFAP[" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Copies a folder tree recursively, overwriting files that have the same name. A failure
        /// on one file or subfolder is logged and the rest continue, so the copy can end partly
        /// done. A missing source is logged and nothing is created.
        /// </summary>
        public void CopyDirectory(string sourceDir, string destinationDir)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    Log.WriteErrorLog("rpcapp folder not found in this location [" + sourceDir + "]");
                    return;
                }

                // Create destination directory if not exists
                Directory.CreateDirectory(destinationDir);

                // Copy only files in the root of source directory
                foreach (string file in Directory.GetFiles(sourceDir))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        string targetFilePath = Path.Combine(destinationDir, fileName);
                        File.Copy(file, targetFilePath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("Error copying file: [" + ex.ToString() + "]");
                    }
                }

                // Copy subdirectories
                foreach (string subDir in Directory.GetDirectories(sourceDir))
                {
                    try
                    {
                        string dirName = Path.GetFileName(subDir);
                        string destSubDir = Path.Combine(destinationDir, dirName);
                        CopyDirectory(subDir, destSubDir);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("Error copying directory: [" + ex.ToString() + "]");
                    }
                }

                Log.WriteErrorLog("Directory copied successfully from '" + sourceDir + "' to '" + destinationDir + "'.");
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("Error CD: [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Adds an allow rule that gives FullControl to the current user name on the folder.
        /// Because of NoPropagateInherit, the rule is inherited by its immediate subfolders and
        /// files only, not deeper. Failures, such as lacking the right to change the ACL, are only
        /// logged.
        /// </summary>
        public void EnsureDirectoryWritable(string directoryPath)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                // Grant full control to the current user
                directorySecurity.AddAccessRule(new FileSystemAccessRule(Environment.UserName, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));

                directoryInfo.SetAccessControl(directorySecurity);
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ EnsureDirectoryWritable [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs only when System32 has no d3dcompiler_47.dll. It first puts the 10.0 variant next
        /// to the codec engine and runs the engine; if the exit code is not 50, it overwrites the
        /// file with the 6.3 variant. An empty code from a failed launch also counts as not 50, so
        /// the 6.3 variant is chosen then too.
        /// </summary>
        private void D3dcompiler47FileCheck(bool bHelpdesk = false)
        {
            try
            {
                string rpcAppFolder = bHelpdesk ? "HelpDeskPerformance\\RpcApp" : "CalvaBexPerformance\\RpcApp";
                if (!File.Exists(Path.Combine(Environment.SystemDirectory, "d3dcompiler_47.dll")))
                {
                    fileCopy("10.0", rpcAppFolder);
                    if (!string.Equals(startCodec(rpcAppFolder), "50"))
                    {
                        fileCopy("6.3", rpcAppFolder);
                        Log.WriteErrorLog("return code is not 50, so copying 6.3 version");
                    }
                    else
                    {
                        Log.WriteErrorLog("return code is 50, so copying 10.0 version");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception occurred on d3dfile installation: [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Copies
        /// BaseDirectory\\&lt;rpcAppFolder&gt;\\d3dcompiler\\&lt;compiler&gt;\\d3dcompiler_47.dll
        /// up into the RpcApp folder, overwriting any existing copy. A missing variant is logged
        /// and the previous file stays.
        /// </summary>
        private void fileCopy(String compiler, string rpcAppFolder)
        {
            try
            {
                String file = "d3dcompiler_47.dll";
                String sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rpcAppFolder, "d3dcompiler", compiler, file);
                string targetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rpcAppFolder, file);
                Log.WriteErrorLog("fileCopy d3dcompiler_47.dll: sourcePath [" + sourcePath + "] targetPath [" + targetPath + "]");
                File.Copy(sourcePath, targetPath, true);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception occurred on copying d3dcompiler_47.dll: [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs RPCCodecEngine.exe from the RpcApp folder through cmd /c, waits for it, and returns
        /// its exit code as a string. It returns an empty string if anything throws.
        /// </summary>
        private String startCodec(string rpcAppFolder)
        {
            String codecType = String.Empty;
            try
            {
                String sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rpcAppFolder, "RPCCodecEngine.exe");
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd";
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = false;
                // The doubled quotes keep the inner quoted path intact when cmd /c strips the
                // outer pair. For C:\\A B\\x.exe the argument becomes /c ""C:\\A B\\x.exe"".
                psi.Arguments = "/c \"\"" + sourcePath + "\"\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // The inner call sets the default mode and returns the previous one. The outer
                // call then sets that previous mode plus the no-GP-fault, fail-critical-errors and
                // no-open-file flags. Child processes inherit the error mode, so the engine
                // reports failure through its exit code instead of a system dialog that would keep
                // WaitForExit waiting.
                SetErrorMode(SetErrorMode(ErrorModes.SYSTEM_DEFAULT)
                            | ErrorModes.SEM_NOGPFAULTERRORBOX
                            | ErrorModes.SEM_FAILCRITICALERRORS
                            | ErrorModes.SEM_NOOPENFILEERRORBOX);
                Process process = Process.Start(psi);
                process.WaitForExit();
                // The code comes from cmd, which passes on the exit code of the command it ran,
                // here the engine.
                codecType = Convert.ToString(process.ExitCode);
                killProcess(process);
                Log.WriteErrorLog("Received Codec exit code as [" + codecType + "]");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception occurred on RPCCodecEngine launching: [" + ex.ToString() + "]");
            }
            return codecType;
        }

        /// <summary>
        /// Kills the process only if it is still running and has a non-zero id. Exceptions, such as
        /// a process ending between the checks, are logged.
        /// </summary>
        private void killProcess(Process process)
        {
            try
            {
                if (process.HasExited)
                {
                    return;
                }
                if (!process.Id.Equals(0))
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception occurred at killProcess: " + ex.ToString() + "]");
            }
        }


        /// <summary>
        /// Copies the p2p DLL that matches OS bitness, p2p-win.dll on 64-bit and p2p-win32.dll on
        /// 32-bit, from the executable's folder into the standard or HelpDesk performance RpcApp
        /// folder. It creates that folder when needed and overwrites an existing copy.
        /// </summary>
        private void CopyP2PWindll(bool bHelpdesk = false)
        {
            try
            {
                Log.WriteErrorLog("start CopyP2PWindll");
                string currentdir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string strAppPath = currentdir.Substring(0, (currentdir.LastIndexOf('\\') + 1));

                string sourcePath = string.Empty;
                string destinationPath = string.Empty;
                string destFilePath = string.Empty;
                if (Environment.Is64BitOperatingSystem)
                {
                    sourcePath = Path.Combine(strAppPath, "p2p-win.dll");
                    if (!bHelpdesk)
                    {
                        destinationPath = Path.Combine(strAppPath, "CalvaBexPerformance\\RpcApp");
                    }
                    else
                    {
                        destinationPath = Path.Combine(strAppPath, "HelpDeskPerformance\\RpcApp");
                    }

                    destFilePath = Path.Combine(destinationPath, "p2p-win.dll");
                }
                else
                {
                    sourcePath = Path.Combine(strAppPath, "p2p-win32.dll");
                    if (!bHelpdesk)
                    {
                        destinationPath = Path.Combine(strAppPath, "CalvaBexPerformance\\RpcApp");
                    }
                    else
                    {
                        destinationPath = Path.Combine(strAppPath, "HelpDeskPerformance\\RpcApp");
                    }

                    destFilePath = Path.Combine(destinationPath, "p2p-win32.dll");

                }
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }
                // A missing source DLL makes this throw, and the catch only logs it.
                File.Copy(sourcePath, destFilePath, true);
                Log.WriteErrorLog("end CopyP2PWindll");
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ CopyP2PWindll [" + e.ToString() + "]");
            }
        }
        /// <summary>
        /// Unregisters the standard performance RPCDataHandler.dll with regsvr32 and logs the
        /// result for each entry in the list.
        /// </summary>
        private void UnregisterDLLs()
        {
            string currentDir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
            string strAppPath = currentDir.Substring(0, (currentDir.LastIndexOf('\\') + 1));

            string[] dlls = new string[]
            {
                "CalvaBexPerformance\\RpcApp\\RPCDataHandler.dll"
            };

            foreach (string dll in dlls)
            {
                string dllPath = Path.Combine(strAppPath, dll);
                if (UnregisterDll(dllPath))
                {
                    Log.WriteErrorLog("Successfully unregistered " + dll);
                }
                else
                {
                    Log.WriteErrorLog("dll unregistered failed " + dll);
                }
            }
        }

        /// <summary>
        /// Runs regsvr32 /u /s on the DLL, waits for it, and treats exit code 0 as success; a
        /// launch failure is logged and returns false. Here regsvr32 is found through the normal
        /// executable search, while RegisterDLL builds the full System32 path.
        /// </summary>
        private bool UnregisterDll(string dllPath)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "regsvr32.exe",
                        Arguments = "/u /s \"" + dllPath + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                };

                process.Start();
                process.WaitForExit();

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Ex @ UnregisterDll [" + ex.ToString() + "]");
                return false;
            }
        }

        /// <summary>
        /// Registers RPCAuthProvider as a credential provider. The class id goes under the
        /// Credential Providers key in HKLM, and HKCR\\CLSID maps it through InprocServer32 to
        /// RPCAuthProvider.dll in the chosen performance folder. Existing values are overwritten;
        /// writing HKLM and HKCR needs administrator rights, and failures are logged.
        /// </summary>
        private void RegisterRPCAuthProviderDll(bool bHelpdesk = false)
        {
            try
            {
                string currentDir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string appPath = currentDir.Substring(0, currentDir.LastIndexOf('\\') + 1);

                string credProviderRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{19695582-B6B6-4A51-9DB2-A38DA71746DD}";
                string clsIdRegKey = @"CLSID\{19695582-B6B6-4A51-9DB2-A38DA71746DD}";
                // The 64-bit view on 64-bit Windows keeps a 32-bit process from being redirected
                // to the WOW6432Node keys, so the entries land in the native registry view.
                RegistryView regView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView))
                {
                    using (RegistryKey credKey = baseKey.CreateSubKey(credProviderRegKey))
                    {
                        // An empty value name writes the key's default value.
                        credKey?.SetValue("", "RPCAuthProvider");
                    }
                }

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, regView))
                {
                    using (RegistryKey clsidKey = baseKey.CreateSubKey(clsIdRegKey))
                    {
                        clsidKey?.SetValue("", "RPCAuthProvider");
                    }

                    using (RegistryKey inprocKey = baseKey.CreateSubKey(clsIdRegKey + @"\InprocServer32"))
                    {
                        if (!bHelpdesk)
                        {
                            inprocKey?.SetValue("", appPath + @"CalvaBexPerformance\RpcApp\RPCAuthProvider.dll");
                        }
                        else
                        {
                            inprocKey?.SetValue("", appPath + @"HelpDeskPerformance\RpcApp\RPCAuthProvider.dll");
                        }
                        // The Apartment threading model tells COM to load this in-process server
                        // into a single-threaded apartment.
                        inprocKey?.SetValue("ThreadingModel", "Apartment");
                    }
                }
                Log.WriteErrorLog("AuthProvider Registry done.");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Error setting registry keys: [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Registers the performance NetworkHandler assembly for COM through RegAsm; the HelpDesk
        /// variant uses NetworkHandlerHD.dll. The path from GetRegAsmPath is used even when it is
        /// empty, in which case starting RegAsm throws and ExecuteRegAsm logs the error.
        /// </summary>
        private void RegisterNetworkDll(bool bHelpDesk = false)
        {
            try
            {
                string currentDir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string appPath = currentDir.Substring(0, currentDir.LastIndexOf('\\') + 1);

                string regAsmPath = GetRegAsmPath();
                if (!string.IsNullOrEmpty(regAsmPath))
                {
                    Log.WriteErrorLog("RegAsm.exe found at: " + regAsmPath);
                }
                else
                {
                    Log.WriteErrorLog("RegAsm.exe not found.");
                }

                if (!bHelpDesk)
                {
                    ExecuteRegAsm(regAsmPath, appPath + @"CalvaBexPerformance\RpcApp\NetworkHandler.dll");
                }
                else
                {
                    ExecuteRegAsm(regAsmPath, appPath + @"HelpDeskPerformance\RpcApp\NetworkHandlerHD.dll");
                }

            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Ex @ RegisterNetworkDll [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Looks for RegAsm.exe in one version folder, checking the 32-bit Framework folder before
        /// Framework64 under a fixed C:\\Windows path. It returns an empty string when neither
        /// exists.
        /// </summary>
        private string FindRegAsmInFramework(string version)
        {
            try
            {
                string path32 = $@"C:\Windows\Microsoft.NET\Framework\{version}\RegAsm.exe";
                string path64 = $@"C:\Windows\Microsoft.NET\Framework64\{version}\RegAsm.exe";

                if (File.Exists(path32)) return path32;
                if (File.Exists(path64)) return path64;
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("Ex @ FindRegAsmInFramework [" + e.ToString() + "]");
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries framework version folders newest first, v4.0.30319 then v3.5 then v2.0.50727, and
        /// returns the first RegAsm found, or an empty string.
        /// </summary>
        public string GetRegAsmPath()
        {
            string regAsmPath = string.Empty;

            try
            {
                // Try .NET 4.x
                regAsmPath = FindRegAsmInFramework("v4.0.30319");
                if (!string.IsNullOrEmpty(regAsmPath))
                    return regAsmPath;

                // Try .NET 3.5
                regAsmPath = FindRegAsmInFramework("v3.5");
                if (!string.IsNullOrEmpty(regAsmPath))
                    return regAsmPath;

                // Try .NET 2.0
                regAsmPath = FindRegAsmInFramework("v2.0.50727");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("ex @ GetRegAsmPath [" + ex.ToString() + "]");
            }

            return regAsmPath;
        }


        /// <summary>
        /// Runs RegAsm with /tlb /register /codebase /nologo /silent on the DLL. This exports a
        /// type library and records the file's path in the registration, so the assembly is found
        /// where it is. Both output streams are read to the end before WaitForExit and then logged;
        /// stderr is logged only when it is not empty.
        /// </summary>
        private void ExecuteRegAsm(string regAsmPath, string dllPath)
        {
            try
            {

                Log.WriteErrorLog(regAsmPath);
                Log.WriteErrorLog(dllPath);

                string regAsmArguments = $"/tlb /register /codebase /nologo /silent \"{dllPath}\"";

                Log.WriteErrorLog(regAsmArguments);

                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = regAsmPath,
                        Arguments = regAsmArguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.Start();

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                process.WaitForExit();

                Log.WriteErrorLog("RegAsm Output: " + output);
                if (!string.IsNullOrEmpty(error))
                {
                    Log.WriteErrorLog("RegAsm Error: " + error);
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Error executing RegAsm: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers RPCDataHandler.dll from the standard or HelpDesk performance RpcApp folder
        /// with regsvr32 and logs whether it worked.
        /// </summary>
        private void RegisterDLLs(bool bHelpdesk = false)
        {
            try
            {
                string currentDir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
                string appPath = currentDir.Substring(0, (currentDir.LastIndexOf('\\') + 1));

                string dll = string.Empty;
                if (!bHelpdesk)
                {
                    dll = "CalvaBexPerformance\\RpcApp\\RPCDataHandler.dll";
                }
                else
                {
                    dll = "HelpDeskPerformance\\RpcApp\\RPCDataHandler.dll";
                }
                string dllPath = Path.Combine(appPath, dll);

                if (RegisterDLL(dllPath))
                {
                    Log.WriteErrorLog("Successfully registered " + dll);
                }
                else
                {
                    Log.WriteErrorLog("dll registered failed " + dll);
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Ex @ RegisterDLLs [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs regsvr32.exe /s from the system folder on the DLL and returns true only for exit
        /// code 0. The /s switch suppresses regsvr32's own message boxes, so nothing waits for the
        /// user. Exceptions return false.
        /// </summary>
        private bool RegisterDLL(string dllPath)
        {
            bool bRcvOut = false;
            try
            {
                // For a 32-bit process on 64-bit Windows, file system redirection resolves this
                // System32 path to the 32-bit regsvr32.
                string regsvr32Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
                string arguments = "/s \"" + dllPath + "\"";

                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = regsvr32Path,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                };
                process.Start();
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    bRcvOut = true;
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("An error occurred while registering the DLL: " + e.Message);
            }
            return bRcvOut;
        }


        private void WebClientRpcAppZipDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                string p = e.ProgressPercentage.ToString() + "%";
                Log.WriteErrorLog("Rpc App Zip download [" + p + "]");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("An error occurred while WebClientRpcAppZipDownloadProgressChanged [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs on its own thread. It waits 10 seconds so the banner stays visible, closes the
        /// banner if there is one, then ends the process with code 0 whether or not closing worked.
        /// </summary>
        private void ClosePopup()
        {
            Log.WriteErrorLog("Waiting for popup close");
            try
            {
                Thread.Sleep(10000);
                if (CB != null)
                {
                    CB.Close();
                    Log.WriteErrorLog("popup closed");
                }
                else
                {
                    Log.WriteErrorLog("popup not running");
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("An error occurred while ClosePopup [" + e.ToString() + "]");
            }
            Environment.Exit(0);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Tick handler for NotificationCloseTimer. It blocks for 8 seconds, closes the banner, and
        /// stops the timer so the handler does not run again.
        /// </summary>
        private void NotificationGeneralClose(object sender, EventArgs e)
        {
            try
            {
                Thread.Sleep(8000);
                if (CB != null)
                {
                    CB.Close();
                }
                NotificationCloseTimer.Stop();
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("NotificationGeneralClose [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Posts the ScreenShot token and proxy topic to the bucket endpoint and reads the JSON
        /// reply's message object for identityId, bucketId, accessKeyId, secretAccessKey and
        /// region. Missing fields stay empty, and an AmazonUploader is built from whatever was
        /// found and stored under the proxy topic, replacing any earlier entry. An empty or
        /// non-JSON reply makes parsing throw or leaves results null; either way the error is
        /// logged and nothing is stored.
        /// </summary>
        public void FetchAmazonIDs()
        {
            Log.WriteErrorLog("Fetch ids");
            try
            {
                string postData = string.Empty;
                string result = string.Empty;
                string url = "https://api.vendor.example/rpchd/api/s3/user/bucket";

                IniFile ini = new IniFile("RPCSettings.ini");

                string proxy_topic = ini.Read("ProxyTopic", "ScreenShot");
                string access_token = ini.Read("AccessToken", "ScreenShot");

                postData = postData +
                    HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(access_token) + "&" +
                    HttpUtility.UrlEncode("proxy_topic") + "=" + HttpUtility.UrlEncode(proxy_topic);

                Log.WriteErrorLog("Executing URL [" + url + "]");

                ExecuteURL(url, ref result, postData);

                Log.WriteErrorLog("Fetched identityId and bucketId from url");

                var jsonSerializer = new JavaScriptSerializer();
                Dictionary<string, object> results = jsonSerializer.DeserializeObject(result) as Dictionary<string, object>;
                object objmessage = new object();
                // Without a message object in the reply nothing is stored, and the caller's later
                // lookup by proxy topic fails.
                if (results.TryGetValue("message", out objmessage))
                {
                    Dictionary<string, object> message = objmessage as Dictionary<string, object>;

                    uploaderDetails ud = new uploaderDetails();
                    object objIdentityId = new object();
                    if (message.TryGetValue("identityId", out objIdentityId))
                    {
                        ud.identityID = objIdentityId.ToString();
                    }
                    object objBucketId = new object();
                    if (message.TryGetValue("bucketId", out objBucketId))
                    {
                        ud.bucketID = objBucketId.ToString();
                    }
                    string sAccessKeyId = string.Empty;
                    object objAccessKeyId = new object();
                    if (message.TryGetValue("accessKeyId", out objAccessKeyId))
                    {
                        sAccessKeyId = objAccessKeyId.ToString();
                    }
                    string sSecretAccessKey = string.Empty;
                    object objSecretAccessKey = new object();
                    if (message.TryGetValue("secretAccessKey", out objSecretAccessKey))
                    {
                        sSecretAccessKey = objSecretAccessKey.ToString();
                    }
                    string sRegion = string.Empty;
                    object objRegion = new object();
                    if (message.TryGetValue("region", out objRegion))
                    {
                        sRegion = objRegion.ToString();
                    }

                    ud.AUL = new AmazonUploader(sAccessKeyId, sSecretAccessKey, sRegion);
                    if (uploader == null)
                    {
                        uploader = new Dictionary<string, uploaderDetails>();
                    }
                    uploader[proxy_topic] = ud;
                }

            }
            catch (Exception e)
            {
                Log.WriteErrorLog("FetchAmazonIDs  [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Sends a form-encoded request with a 12-second timeout; for status 200 it returns true
        /// with the body in result. HttpWebRequest throws for error statuses and network failures,
        /// so those reach the catch, where result keeps its incoming value and false is returned.
        /// Other success codes set result to "NO INTERNET". Only POST writes a body, encoded as
        /// ASCII, which is enough for data that is already URL-encoded.
        /// </summary>
        public bool ExecuteURL(string url, ref string result, string postData, string method = "POST")
        {
            bool status = true;
            try
            {
                HttpWebRequest webc = (HttpWebRequest)WebRequest.Create(url);
                // Timeout is in milliseconds, so 12000 allows 12 seconds for the response.
                webc.Timeout = 12000;
                webc.Method = method;
                webc.ContentType = "application/x-www-form-urlencoded";

                if (method == "POST")
                {
                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(postData);
                    // ContentLength must be set before GetRequestStream and must equal the number
                    // of bytes written.
                    webc.ContentLength = buffer.Length;
                    Stream st = webc.GetRequestStream();
                    st.Write(buffer, 0, buffer.Length);
                    st.Close();
                }

                var wresult = (HttpWebResponse)webc.GetResponse();
                if (wresult != null && wresult.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader sr1 = new StreamReader(wresult.GetResponseStream());
                    result = sr1.ReadToEnd();
                    wresult.Close();
                    sr1.Close();
                }
                else
                {
                    result = "NO INTERNET";
                    status = false;
                }
            }
            catch (Exception e)
            {
                status = false;
                Log.WriteErrorLog("Exeption while executing URL :[ " + url + "][" + e.Message + "]");
            }
            return status;
        }

        /// <summary>
        /// kernel32 SetErrorMode sets the process error mode and returns the previous one.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern ErrorModes SetErrorMode(ErrorModes mode);

        /// <summary>
        /// Flag values for SetErrorMode, meant to be combined with bitwise OR.
        /// </summary>
        [Flags]
        internal enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        /// <summary>
        /// Copies any staged DLLs and ends the process when all three are now in the program
        /// folder, so its callers download only when something is missing. Exceptions are logged
        /// and the download goes ahead.
        /// </summary>
        private void DllexistCheck(bool bZip = false)
        {
            try
            {
                Log.WriteErrorLog("BSUtility launched for dll download");
                IsDllsAlreadyExisted(bZip);

                if (bavformatExisted && bavfilterExisted && bavcodecExisted)
                {
                    Log.WriteErrorLog("All dlls already existed in app path");
                    Environment.Exit(0);
                    Application.Current.Shutdown();
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("dll exist check [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Last link in the direct-download chain. It blocks until the avformat stage signals and
        /// then shuts the application down on the UI thread. The event is manual-reset and in the
        /// global namespace, so a signal from any process that opens the same name releases it.
        /// </summary>
        private static void WaitForDownloadCompltes()
        {
            try
            {
                EventWaitHandle DllDwnloadHandler = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avformatEventDcompleted");
                DllDwnloadHandler.WaitOne();

                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ closing application [" + e.ToString() + "]");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Second waiting stage. It waits for the avfilter event, then downloads avformat; if
        /// avformat was already copied, it signals the avformat event at once so the final waiter
        /// is released.
        /// </summary>
        private void AvformateDownload(string avformat)
        {
            try
            {
                EventWaitHandle DllDwnloadHandler = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avfilterEventDcompleted");
                DllDwnloadHandler.WaitOne();

                if (!bavformatExisted)
                {
                    dllname = "avformat-59.dll";
                    DownloadDll(avformat, "avformat-59.dll");
                }
                else
                {
                    EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avformatEventDcompleted");
                    DllDwnloadHandler1.Set();
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ AvformateDownload [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// First waiting stage. It blocks until the avcodec stage signals, then downloads avfilter;
        /// if avfilter is already present, it signals its own event so the avformat stage can
        /// continue.
        /// </summary>
        private void AvfilterDownload(string avfilter)
        {
            try
            {
                EventWaitHandle DllDwnloadHandler = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avcodeEventDcompleted");
                DllDwnloadHandler.WaitOne();

                if (!bavfilterExisted)
                {
                    dllname = "avfilter-8.dll";
                    DownloadDll(avfilter, "avfilter-8.dll");
                }
                else
                {
                    EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avfilterEventDcompleted");
                    DllDwnloadHandler1.Set();
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ AvfilterDownload [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Skips the redistributable for the HelpDesk product and for RPCType host, closing the
        /// window instead. Otherwise it reads the data folder from Path.INI, removes an old
        /// vcredist2017.exe, and uses a randomized file name if that delete fails. It then starts
        /// an asynchronous download into the data folder.
        /// </summary>
        private void DownloadVCRedist2017(string url)
        {
            bool bRandomString = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                           SecurityProtocolType.Tls11 |
                                           SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

            IniFile objData = new IniFile("Path.INI");
            App.dataPath = objData.Read("path", "Path");

            IniFile iniPType = new IniFile("RPCSettings.ini");
            string pType = iniPType.Read("RPCType", "General Settings");

            if (App.strProductname != "HelpDesk")
            {
                if (pType != "host")
                {
                    try
                    {
                        // dataPath is joined without a separator, so the value in Path.INI must
                        // end with a backslash for these paths to fall inside that folder.
                        if (File.Exists(App.dataPath + "vcredist2017.exe"))
                        {
                            File.Delete(App.dataPath + "vcredist2017.exe");
                        }
                    }
                    catch (Exception e)
                    {
                        bRandomString = true;
                        Log.WriteErrorLog(" Exception While Deleteing existing setup file [" + e.ToString() + "]");
                    }

                    if (!bRandomString)
                    {
                        exeName = "vcredist2017.exe";
                    }
                    else
                    {
                        string random = RandomString(4); // 4 chars result

                        exeName = "vcredist" + random + ".exe";
                    }

                    Log.WriteErrorLog("exeName [" + exeName + "]");

                    WebClient webClient = new WebClient();
                    Uri dllUri = new Uri(url);
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(vcredist2017_DownloadFileCompleted);
                    if (App.strProductname == "HelpDesk")
                    {
                        webClient.DownloadFileAsync(dllUri, App.dataPath + "\\HelpDesk\\" + exeName);
                    }
                    else
                    {
                        webClient.DownloadFileAsync(dllUri, App.dataPath + exeName);
                    }
                }
                else
                {
                    Log.WriteErrorLog("Vieweronly setup, visual redistribuatable not installing");
                    Close();
                }
            }
            else
            {
                Log.WriteErrorLog("Product is helpdesk, visual redistribuatable not installing");
                Close();
            }
        }

        /// <summary>
        /// On error it shuts down with no retry. On success it detaches both handlers and runs the
        /// installer.
        /// </summary>
        private void vcredist2017_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Log.WriteErrorLog("Download Error @ vcredist 2017 " + e.Error.ToString());
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        Application.Current.Shutdown();
                        Close();
                    }));
                    return;
                }
                else
                {
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(vcredist2017_DownloadFileCompleted);
                    }

                    Vcredist2017DownloadCompleted();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(" Exception in - vcredist_DownloadFileCompleted [" + ex.ToString() + "]");
            }
        }

        private void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                if (e.ProgressPercentage == 100)
                {
                    Log.WriteErrorLog("Downloaded vcredist2017 [" + e.ProgressPercentage.ToString() + "%]");
                }
                else
                {
                    Log.WriteErrorLog("Downloading vcredist2017 [" + e.ProgressPercentage.ToString() + "%]");
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @  WebClientDownloadProgressChanged [" + ex.ToString() + "]");
            }
        }

        private void Vcredist2017DownloadCompleted()
        {
            try
            {
                InstallVcredist();
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(" Exception in - Vcredist2017DownloadCompleted [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs the downloaded installer with silent, no-restart switches. The HelpDesk branch does
        /// not wait and marks VCredist2017 as installed at once. The other branch waits and marks
        /// it only when the installer exits with code 0. The window is closed on every path.
        /// </summary>
        private void InstallVcredist()
        {
            try
            {
                IniFile objData = new IniFile("Path.INI");
                App.dataPath = objData.Read("path", "Path");


                if (App.strProductname == "HelpDesk")
                {
                    if (File.Exists(App.dataPath + "HelpDesk\\" + exeName))
                    {
                        //Installer path
                        ProcessStartInfo vStart = new ProcessStartInfo
                        {
                            FileName = App.dataPath + "\\HelpDesk\\" + exeName
                        };

                        vStart.Arguments = "/SILENT /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                        Process.Start(vStart);
                        IniFile obj1 = new IniFile("RPCSettings.ini");
                        obj1.Write("VCredist2017", "1", "General Settings");
                        Log.WriteErrorLog(" vcredist file installed successfully ");
                    }
                    else
                    {
                        Log.WriteErrorLog(" vcredist file not available, not able to install ");
                        Close();
                    }
                }
                else
                {
                    if (File.Exists(App.dataPath + exeName))
                    {
                        //Installer path
                        ProcessStartInfo vStart = new ProcessStartInfo
                        {
                            FileName = App.dataPath + exeName
                        };

                        vStart.Arguments = "/SILENT /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                        // Waiting keeps this step going until the installer finishes, so its exit
                        // code can decide whether the install is recorded.
                        Process vProcess = Process.Start(vStart);
                        vProcess.WaitForExit();
                        if (vProcess.ExitCode == 0)
                        {
                            IniFile obj1 = new IniFile("RPCSettings.ini");
                            obj1.Write("VCredist2017", "1", "General Settings");
                        }
                    }
                    else
                    {
                        Log.WriteErrorLog(" vcredist file not available, not able to install ");
                        Close();
                    }
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(" Exception in - InstallVcredist" + ex.ToString());
                Close();
            }
        }
        /// <summary>
        /// Seeded once per process from the current tick count; used for the random file name
        /// suffixes.
        /// </summary>
        public static Random random = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Builds a string of the given length from lowercase letters and digits. Repeat supplies
        /// one element per position, and each is replaced by a random character from the set; for
        /// example, length 4 could give "a7q2".
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(x => chars[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>
        /// Installed as the process-wide certificate callback, so it decides every later HTTPS
        /// connection. A certificate with no policy errors is accepted. Any error kills each
        /// running process named RPCDownloader and then rejects the connection, which makes the
        /// pending WebClient or request fail.
        /// </summary>
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    Log.WriteErrorLog("Certificate validation success");
                    return true;
                }
                else
                {
                    Log.WriteErrorLog("Certificate validation error");
                    Process[] p1 = Process.GetProcessesByName("RPCDownloader");
                    foreach (Process p in p1)
                    {
                        p.Kill();
                    }
                    return false;
                }
            }
            catch (Exception d)
            {
                Log.WriteErrorLog("Exception @ ValidateServerCertificate [" + d.ToString() + "]");
            }
            return false;
        }

        /// <summary>
        /// Returns the name of the folder that contains this executable; for example,
        /// C:\\Apps\\Product\\BSUtility.exe gives Product. Callers compare the result with fixed
        /// folder names to choose ProgramData subfolders.
        /// </summary>
        public string GetProductName()
        {
            string currentdir = Assembly.GetExecutingAssembly().Location.TrimEnd('\\');
            string appFolder = currentdir.Substring(0, (currentdir.LastIndexOf('\\') + 1)).TrimEnd('\\');
            string productname = appFolder.Substring(appFolder.LastIndexOf('\\') + 1);
            return productname;
        }

        /// <summary>
        /// Returns the 32-bit Program Files folder. It picks ProgramFiles(x86) when the process is
        /// 64-bit (IntPtr.Size 8) or a 32-bit process on 64-bit Windows (PROCESSOR_ARCHITEW6432
        /// set), and ProgramFiles on 32-bit Windows. A 32-bit process on 64-bit Windows has
        /// IntPtr.Size 4 but the variable set, so it still gets ProgramFiles(x86).
        /// </summary>
        public string ProgramFilesx86()
        {
            if (8 == IntPtr.Size || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Downloads the three DLLs one at a time, in a fixed order enforced by named global
        /// events. avcodec downloads on this thread, avfilter after Global\\avcodeEventDcompleted,
        /// avformat after Global\\avfilterEventDcompleted, and a final thread shuts down after
        /// Global\\avformatEventDcompleted. CopyDllToAppPath sets each event after its copy, and
        /// DLLs already present set their event at once. This order also keeps the shared dllname
        /// field matched to the download in progress.
        /// </summary>
        private void DirectDllsDownload()
        {
            // Exits the process here when all three DLLs could be copied from staging, so no
            // threads are started in that case.
            DllexistCheck(false);

            string avcodec = "https://downloads.vendor.example/downloads/rpc/UDPdll/avcodec-59.dll";
            string avfilter = "https://downloads.vendor.example/downloads/rpc/UDPdll/avfilter-8.dll";
            string avformat = "https://downloads.vendor.example/downloads/rpc/UDPdll/avformat-59.dll";

            // Both waiting stages start before the avcodec download, so they are already blocked
            // on their events. The events are manual-reset, so a stage that starts late still sees
            // an earlier signal.
            Thread avfilterThread = new Thread(() =>
            {
                AvfilterDownload(avfilter);
                return;
            });
            avfilterThread.SetApartmentState(ApartmentState.STA);
            avfilterThread.Start();

            Thread avformatThread = new Thread(() =>
            {
                AvformateDownload(avformat);
                return;
            });
            avformatThread.SetApartmentState(ApartmentState.STA);
            avformatThread.Start();

            Thread WaitForDownloadCompltesThread = new Thread(() =>
            {
                WaitForDownloadCompltes();
                return;
            });
            WaitForDownloadCompltesThread.SetApartmentState(ApartmentState.STA);
            WaitForDownloadCompltesThread.Start();

            // Runs on the calling thread. If avcodec is already in place, its event is set at
            // once, which releases the avfilter stage.
            if (!bavcodecExisted)
            {
                dllname = "avcodec-59.dll";
                DownloadDll(avcodec, dllname);
            }
            else
            {
                EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avcodeEventDcompleted");
                DllDwnloadHandler1.Set();
            }
        }

        /// <summary>
        /// Starts an asynchronous download of one DLL into this product's ProgramData folder. An
        /// unknown product name leaves the path empty; that case is retried up to 5 times, 2
        /// seconds apart, and after that the download starts with the empty path anyway. Setup
        /// exceptions use the same counter.
        /// </summary>
        private void DownloadDll(String url, string dllName)
        {
            int i = 0;
            while (true)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                           SecurityProtocolType.Tls11 |
                                           SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                    string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    string sProductName = GetProductName();

                    string dllDestPath = string.Empty;
                    Log.WriteErrorLog("CalvaBex Product Type [" + sProductName + "]");

                    if (sProductName == "CalvaBex")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllDestPath = strAppDataPath + "\\CalvaBex\\" + dllName;
                    }
                    else if (sProductName == "CalvaBex Host")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Host\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Host\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllDestPath = strAppDataPath + "\\CalvaBex Host\\" + dllName;
                    }
                    else if (sProductName == "CalvaBex Viewer")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Viewer\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Viewer\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllDestPath = strAppDataPath + "\\CalvaBex Viewer\\" + dllName;
                    }

                    if (string.IsNullOrEmpty(dllDestPath))
                    {
                        Log.WriteErrorLog("destination dll path is empty, so retrying to get the path");

                        if (i < 5)
                        {
                            i++;
                            Thread.Sleep(2000);
                            continue;
                        }
                        else
                        {
                            Log.WriteErrorLog("DownloadDll - No luck for retry - dll dest path");
                        }
                    }

                    WebClient webClient = new WebClient();
                    Uri dllUri = new Uri(url);
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientdllDownloadProgressChanged);
                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Dll_DownloadFileCompleted);
                    webClient.DownloadFileAsync(dllUri, dllDestPath);
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("E @ DownloadDll [" + e.ToString() + "]");
                    if (i < 5)
                    {
                        i++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Log.WriteErrorLog("E @ DownloadDll - No luck for retry");
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Completion handler for one DLL download. Errors shut the application down with no retry.
        /// Success detaches the handlers and copies the DLL into place, which also releases the
        /// next stage.
        /// </summary>
        private void Dll_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Log.WriteErrorLog("Dll Download Error " + e.Error.ToString());
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        Application.Current.Shutdown();
                        Close();
                    }));
                    return;
                }
                else
                {
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientdllDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_DownloadFileCompleted);
                    }

                    CopyDllToAppPath();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ Dll_DownloadFileCompleted [" + ex.ToString() + "]");
            }
        }

        private void WebClientdllDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string p = e.ProgressPercentage.ToString() + "%";
            Log.WriteErrorLog("dll name [" + dllname + "][" + p + "]");
        }

        /// <summary>
        /// Copies the DLL named by dllname from ProgramData to the 32-bit Program Files folder
        /// chosen by RPCType, or to the HelpDesk Viewer folder when RPCType matches none and the
        /// executable lives there. It then sets the named event for that DLL. If the copy throws,
        /// the event is not set and the later stages stay blocked.
        /// </summary>
        private void CopyDllToAppPath()
        {
            try
            {
                IniFile iniPType = new IniFile("RPCSettings.ini");
                string pType = iniPType.Read("RPCType", "General Settings");
                string userid = iniPType.Read("HostUser", "General Settings");


                String ProgramFiles86 = ProgramFilesx86();


                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (pType == "host")
                {
                    Dest_dllPath = ProgramFiles86 + "\\CalvaBex Host\\" + dllname;
                    Source_dllPath = strAppDataPath + "\\CalvaBex Host\\" + dllname;
                    Log.WriteErrorLog("[" + Dest_dllPath + "][" + Source_dllPath + "]");
                    File.Copy(Source_dllPath, Dest_dllPath, true);
                    Log.WriteErrorLog("dll copy completed [" + dllname + "]");
                }
                else if (pType == "hybrid")
                {
                    Dest_dllPath = ProgramFiles86 + "\\CalvaBex\\" + dllname;
                    Source_dllPath = strAppDataPath + "\\CalvaBex\\" + dllname;
                    Log.WriteErrorLog("[" + Dest_dllPath + "][" + Source_dllPath + "]");
                    File.Copy(Source_dllPath, Dest_dllPath, true);
                    Log.WriteErrorLog("dll copy completed [" + dllname + "]");
                }
                else if (pType == "viewer")
                {
                    Dest_dllPath = ProgramFiles86 + "\\CalvaBex Viewer\\" + dllname;
                    Source_dllPath = strAppDataPath + "\\CalvaBex Viewer\\" + dllname;
                    Log.WriteErrorLog("[" + Dest_dllPath + "][" + Source_dllPath + "]");
                    File.Copy(Source_dllPath, Dest_dllPath, true);
                    Log.WriteErrorLog("dll copy completed [" + dllname + "]");
                }
                else if (GetProductName() == "HelpDesk Viewer")
                {
                    Dest_dllPath = ProgramFiles86 + "\\HelpDesk Viewer\\" + dllname;
                    Source_dllPath = strAppDataPath + "\\HelpDesk Viewer\\" + dllname;
                    Log.WriteErrorLog("[" + Dest_dllPath + "][" + Source_dllPath + "]");
                    File.Copy(Source_dllPath, Dest_dllPath, true);
                    Log.WriteErrorLog("HelpDesk Viewer dll copy completed [" + dllname + "]");
                }

                // The event names match the ones the waiting stages open, so setting one releases
                // the stage that follows this DLL. The avformat event releases the final shutdown
                // thread.
                switch (dllname)
                {
                    case "avcodec-59.dll":
                        try
                        {
                            EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avcodeEventDcompleted");
                            DllDwnloadHandler1.Set();
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ avcodeEvent [" + e.ToString() + "]");
                        }
                        break;

                    case "avfilter-8.dll":
                        try
                        {
                            EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avfilterEventDcompleted");
                            DllDwnloadHandler1.Set();
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ avfilterEvent [" + e.ToString() + "]");
                        }
                        break;

                    case "avformat-59.dll":
                        try
                        {
                            EventWaitHandle DllDwnloadHandler1 = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\avformatEventDcompleted");
                            DllDwnloadHandler1.Set();
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ avformatEvent [" + e.ToString() + "]");
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ CopyDllToAppPath [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Starts an asynchronous download of the DLL archive into ProgramData\\&lt;product
        /// folder&gt;\\&lt;dllZipName&gt;. Product lookup and retry counting work as in
        /// DownloadDll. The retry watcher calls this again after a failed download, by which time
        /// dllZipName may have changed.
        /// </summary>
        public void DownloadZipdll()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    string avdllzip = "https://downloads.vendor.example/downloads/rpc/UDPdll/dllzip.zip";
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                           SecurityProtocolType.Tls11 |
                                           SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                    string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    string sProductName = GetProductName();

                    Log.WriteErrorLog("CalvaBex Product Type [" + sProductName + "]");

                    if (sProductName == "CalvaBex")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllPath = strAppDataPath + "\\CalvaBex\\" + dllZipName;
                    }
                    else if (sProductName == "CalvaBex Host")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Host\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Host\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllPath = strAppDataPath + "\\CalvaBex Host\\" + dllZipName;
                    }
                    else if (sProductName == "CalvaBex Viewer")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\CalvaBex Viewer\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\CalvaBex Viewer\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllPath = strAppDataPath + "\\CalvaBex Viewer\\" + dllZipName;
                    }

                    // dllPath is a field, so after an earlier successful call it already holds a
                    // value and this check passes even for an unknown product name.
                    if (string.IsNullOrEmpty(dllPath))
                    {
                        Log.WriteErrorLog("destination dll path is empty, so retrying to get the path");

                        if (i < 5)
                        {
                            i++;
                            Thread.Sleep(2000);
                            continue;
                        }
                        else
                        {
                            Log.WriteErrorLog("DownloadDll - No luck for retry - dll dest path");
                        }
                    }

                    WebClient webClient = new WebClient();
                    Uri dllUri = new Uri(avdllzip);
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientdllZipDownloadProgressChanged);
                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Dll_ZipDownloadFileCompleted);
                    webClient.DownloadFileAsync(dllUri, dllPath);
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("E @ DownloadDll [" + e.ToString() + "]");
                    if (i < 5)
                    {
                        i++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Log.WriteErrorLog("E @ DownloadDll - No luck for retry");
                    }
                }
                break;
            }
        }

        private void DllsDownloadAsZip()
        {
            try
            {
                DllexistCheck(true);
                DownloadZipdll();
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ DllsDownloadAsZip [" + e.ToString() + "]");
                Environment.Exit(0);
                Application.Current.Shutdown();
            }
        }

        private void WebClientdllZipDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string p = e.ProgressPercentage.ToString() + "%";
            Log.WriteErrorLog("Zip download [" + p + "]");
        }

        /// <summary>
        /// Completion handler for the zip download. On error, up to 5 times, it detaches the failed
        /// client and signals Global\\RPCZipDownloadAgain so the watcher thread restarts the
        /// download; the sixth error shuts the application down. On success it extracts and copies
        /// the DLLs.
        /// </summary>
        private void Dll_ZipDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Log.WriteErrorLog("Zip dll Download Error " + e.Error.ToString());
                    if (nDllRetryCount < 5)
                    {
                        Thread.Sleep(1000);

                        if (sender is WebClient)
                        {
                            (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientdllZipDownloadProgressChanged);
                            (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_ZipDownloadFileCompleted);
                        }

                        EventWaitHandle DllDwnloadHandler = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCZipDownloadAgain");
                        // Setting the manual-reset event wakes the watcher thread, and the event
                        // stays set until the watcher calls Reset.
                        DllDwnloadHandler.Set();
                        nDllRetryCount++;
                        Log.WriteErrorLog("Zip dll Retry count [" + nDllRetryCount.ToString() + "]");
                    }
                    else
                    {
                        Application.Current?.Dispatcher?.Invoke(new Action(() =>
                        {
                            Application.Current.Shutdown();
                            Close();
                        }));
                        return;
                    }
                }
                else
                {
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientdllZipDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_ZipDownloadFileCompleted);
                    }

                    CopyZipDllToAppPath();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ Dll_ZipDownloadFileCompleted [" + ex.ToString() + "]");
            }
        }


        /// <summary>
        /// Extracts the archive into a dllzip staging folder under the product's ProgramData folder
        /// and copies its top-level files to the 32-bit Program Files folder for the RPCType. Host
        /// and hybrid then check every 10 seconds until all three DLLs are there, and after that
        /// refresh the UDPHost files; viewer skips that wait. The process then exits with code 0.
        /// Any exception, including extraction finding a file already in the staging folder, falls
        /// back to DirectDllsDownload.
        /// </summary>
        private void CopyZipDllToAppPath()
        {
            try
            {
                IniFile iniPType = new IniFile("RPCSettings.ini");
                string pType = iniPType.Read("RPCType", "General Settings");
                string userid = iniPType.Read("HostUser", "General Settings");


                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string sourceFilePath = string.Empty;
                string temppath = string.Empty;

                String ProgramFiles86 = ProgramFilesx86();

                if (pType == "host")
                {
                    // sourceFilePath is used only in the log line; the archive itself is read from
                    // ProgramData.
                    sourceFilePath = ProgramFiles86 + "\\CalvaBex Host\\" + dllZipName;
                    temppath = strAppDataPath + "\\CalvaBex Host\\dllzip\\";

                    if (!Directory.Exists(temppath))
                    {
                        Directory.CreateDirectory(temppath);
                    }

                    Log.WriteErrorLog("[" + sourceFilePath + "][" + temppath + "]");
                    ZipFile.ExtractToDirectory(strAppDataPath + "\\CalvaBex Host\\" + dllZipName, temppath);
                    if (Directory.Exists(temppath))
                    {
                        foreach (string file in Directory.GetFiles(temppath))
                        {
                            string fileName = Path.GetFileName(file);
                            string targetFilePath = Path.Combine(ProgramFiles86 + "\\CalvaBex Host\\", fileName);
                            File.Copy(file, targetFilePath, true);
                        }
                    }
                    // This loop has no retry limit and ends only when all three DLLs are present
                    // in the host folder.
                    while (true)
                    {
                        string dll1 = ProgramFiles86 + "\\CalvaBex Host\\avcodec-59.dll";
                        string dll2 = ProgramFiles86 + "\\CalvaBex Host\\avfilter-8.dll";
                        string dll3 = ProgramFiles86 + "\\CalvaBex Host\\avformat-59.dll";

                        bool fileExists1 = false;
                        bool fileExists2 = false;
                        bool fileExists3 = false;

                        if (File.Exists(dll1))
                        {
                            fileExists1 = true;
                        }
                        if (File.Exists(dll2))
                        {
                            fileExists2 = true;
                        }
                        if (File.Exists(dll3))
                        {
                            fileExists3 = true;
                        }

                        if (fileExists1 && fileExists2 && fileExists3)
                        {
                            Log.WriteErrorLog("dlls are existed application path");
                            CopyFilesUDPHostTOApplicationPath("CalvaBex Host");

                            Log.WriteErrorLog("dll copy completed @ CalvaBex Host");

                            break;
                        }
                        else
                        {
                            Thread.Sleep(10000);
                            Log.WriteErrorLog("dlls are not copied still, checking again.");
                        }
                    }
                }
                else if (pType == "hybrid")
                {
                    sourceFilePath = ProgramFiles86 + "\\CalvaBex\\" + dllZipName;
                    temppath = strAppDataPath + "\\CalvaBex\\dllzip\\";

                    if (!Directory.Exists(temppath))
                    {
                        Directory.CreateDirectory(temppath);
                    }

                    Log.WriteErrorLog("[" + sourceFilePath + "][" + temppath + "]");
                    ZipFile.ExtractToDirectory(strAppDataPath + "\\CalvaBex\\" + dllZipName, temppath);
                    if (Directory.Exists(temppath))
                    {
                        foreach (string file in Directory.GetFiles(temppath))
                        {
                            string fileName = Path.GetFileName(file);
                            string targetFilePath = Path.Combine(ProgramFiles86 + "\\CalvaBex\\", fileName);
                            File.Copy(file, targetFilePath, true);
                        }

                        while (true)
                        {
                            string dll1 = ProgramFiles86 + "\\CalvaBex\\avcodec-59.dll";
                            string dll2 = ProgramFiles86 + "\\CalvaBex\\avfilter-8.dll";
                            string dll3 = ProgramFiles86 + "\\CalvaBex\\avformat-59.dll";

                            bool fileExists1 = false;
                            bool fileExists2 = false;
                            bool fileExists3 = false;

                            if (File.Exists(dll1))
                            {
                                fileExists1 = true;
                            }
                            if (File.Exists(dll2))
                            {
                                fileExists2 = true;
                            }
                            if (File.Exists(dll3))
                            {
                                fileExists3 = true;
                            }

                            if (fileExists1 && fileExists2 && fileExists3)
                            {
                                Log.WriteErrorLog("dlls are existed CalvaBex Application path");
                                CopyFilesUDPHostTOApplicationPath("CalvaBex");
                                break;
                            }
                            else
                            {
                                Thread.Sleep(10000);
                                Log.WriteErrorLog("dlls are not copied still, checking again.");
                            }
                        }
                    }
                    Log.WriteErrorLog("dll copy completed in CalvaBex folder");
                }
                else if (pType == "viewer")
                {
                    sourceFilePath = ProgramFiles86 + "\\CalvaBex Viewer\\" + dllZipName;
                    temppath = strAppDataPath + "\\CalvaBex Viewer\\dllzip\\";

                    if (!Directory.Exists(temppath))
                    {
                        Directory.CreateDirectory(temppath);
                    }

                    Log.WriteErrorLog("[" + sourceFilePath + "][" + temppath + "]");
                    ZipFile.ExtractToDirectory(strAppDataPath + "\\CalvaBex Viewer\\" + dllZipName, temppath);
                    if (Directory.Exists(temppath))
                    {
                        foreach (string file in Directory.GetFiles(temppath))
                        {
                            string fileName = Path.GetFileName(file);
                            string targetFilePath = Path.Combine(ProgramFiles86 + "\\CalvaBex Viewer\\", fileName);
                            File.Copy(file, targetFilePath, true);
                        }
                    }
                    Log.WriteErrorLog("dll copy completed");
                }

                Environment.Exit(0);
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                    Close();
                }));
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ CopyZipDllToAppPath [" + e.ToString() + "]");
                DirectDllsDownload();
            }
        }

        /// <summary>
        /// Waits while RPCSettings.ini reports a non-zero multiple_conn count, checking every 5
        /// seconds. It then copies each top-level file from the UDPHost folder into the product
        /// folder, skipping libeay32, ssleay32 and the service executable. A failing copy is
        /// retried every 2 seconds, up to 30 attempts, or 60 for libeay32 names outside the hybrid
        /// product, before moving to the next file.
        /// </summary>
        public void CopyFilesUDPHostTOApplicationPath(string Productname)
        {
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");
                while (true)
                {
                    string mqCount = ini.Read("count", "multiple_conn");
                    // An empty or "0" count means no session is active. Any other value, including
                    // text that is not a number, keeps the loop waiting.
                    if ((mqCount != "0") && !string.IsNullOrEmpty(mqCount))
                    {
                        Thread.Sleep(5000);
                        Log.WriteErrorLog("Fullsetup host is insession, so waiting");
                    }
                    else
                    {
                        break;
                    }
                }

                string temppath = string.Empty;
                string strAppDataPath = string.Empty;
                // Any name other than the host folder name is treated as the hybrid folder.
                if (Productname == "CalvaBex Host")
                {
                    temppath = ProgramFilesx86() + "\\CalvaBex Host\\UDPHost";
                    strAppDataPath = ProgramFilesx86() + "\\CalvaBex Host\\";
                }
                else
                {
                    temppath = ProgramFilesx86() + "\\CalvaBex\\UDPHost";
                    strAppDataPath = ProgramFilesx86() + "\\CalvaBex\\";
                }

                string fileName = string.Empty;
                string targetFilePath = string.Empty;
                if (Directory.Exists(temppath))
                {
                    foreach (string file in Directory.GetFiles(temppath))
                    {
                        // The attempt counter starts at 0 for each file, so every file gets its
                        // own retry budget.
                        int i = 0;
                        while (true)
                        {
                            try
                            {
                                fileName = Path.GetFileName(file);
                                targetFilePath = Path.Combine(strAppDataPath, fileName);
                                // Matching uses substrings, so any file whose name contains one of
                                // these fragments is skipped as well.
                                if (fileName == "libeay32.dll" || fileName.Contains("libeay32") || fileName == "ssleay32.dll" || fileName.Contains("ssleay32") || fileName == "CalvaBexService.exe" || fileName.Contains("CalvaBexService"))
                                {
                                    Log.WriteErrorLog("copying file skipping [" + fileName + "]");
                                }
                                else
                                {
                                    File.Copy(file, targetFilePath, true);
                                    Log.WriteErrorLog("copying file [" + targetFilePath + "]");
                                }

                                break;
                            }
                            catch (Exception e)
                            {
                                Log.WriteErrorLog("E @ copying file [" + fileName + "][" + e.ToString() + "]");
                                i++;
                                Thread.Sleep(2000);
                                if (Productname == "CalvaBex")
                                {
                                    if (i >= 30)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    if (fileName == "libeay32.dll" || fileName.Contains("libeay32"))
                                    {
                                        if (i >= 60)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (i >= 30)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Source path does not exist!");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("E @ CUDP [" + e.ToString() + "]");
            }
        }


        /// <summary>
        /// Body of the zip retry thread. It waits on the manual-reset event
        /// Global\\RPCZipDownloadAgain and resets it, so one signal means one retry. Then, under
        /// _lockZipObject, it removes the old archive, picks dllzip.zip or a randomized name, and
        /// calls DownloadZipdll again. It loops forever; only a thread abort or five failures to
        /// create the event end it.
        /// </summary>
        private void WaitForZipDownloadAgainEvent()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    EventWaitHandle RPCZipDwnloadRetry = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCZipDownloadAgain");
                    while (true)
                    {
                        try
                        {
                            Log.WriteErrorLog("WaitForZipDownloadAgainEvent: Waiting");
                            RPCZipDwnloadRetry.WaitOne();
                            Log.WriteErrorLog("WaitForZipDownloadAgainEvent Received");
                            // Resetting before the retry lets the signal from the next failure be
                            // caught by the next WaitOne.
                            RPCZipDwnloadRetry.Reset();

                            bool bRandomString = false;
                            lock (_lockZipObject)
                            {
                                try
                                {
                                    try
                                    {
                                        // dllPath still points at the archive from the failed
                                        // attempt.
                                        if (File.Exists(dllPath))
                                        {
                                            File.Delete(dllPath);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        bRandomString = true;
                                        Log.WriteErrorLog(" Exception While Deleteing existing zip file [" + e.ToString() + "]");
                                    }

                                    if (!bRandomString)
                                    {
                                        dllZipName = "dllzip.zip";
                                    }
                                    else
                                    {
                                        string random = RandomString(4); // 4 chars result

                                        dllZipName = "dllzip" + random + ".zip";
                                    }

                                    DownloadZipdll();
                                }
                                catch (Exception e)
                                {
                                    Log.WriteErrorLog("E @ Inner [" + e.ToString() + "]");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ Outer [" + e.ToString() + "]");
                        }
                    }
                }
                catch (ThreadAbortException e)
                {
                    Log.WriteErrorLog("E @ Outer [" + e.ToString() + "]");
                    break;
                }
                catch (Exception e)
                {
                    Thread.Sleep(1000);
                    i++;
                    Log.WriteErrorLog("Exception while DownloadDll (" + i.ToString() + ") at WaitForZipDownloadAgainEvent: " + e.ToString());
                    if (i < 5)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same retry loop as WaitForZipDownloadAgainEvent, driven by Global\\HDZipDownloadAgain
        /// and restarting DownloadHDZipdll.
        /// </summary>
        private void WaitForHDZipDownloadAgainEvent()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    EventWaitHandle RPCHDZipDwnloadRetry = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\HDZipDownloadAgain");
                    while (true)
                    {
                        try
                        {
                            Log.WriteErrorLog("WaitForHDZipDownloadAgainEvent: Waiting");
                            RPCHDZipDwnloadRetry.WaitOne();
                            Log.WriteErrorLog("WaitForHDZipDownloadAgainEvent Received");
                            RPCHDZipDwnloadRetry.Reset();



                            bool bRandomString = false;
                            lock (_lockZipObject)
                            {
                                try
                                {
                                    try
                                    {
                                        if (File.Exists(dllPath))
                                        {
                                            File.Delete(dllPath);
                                        }
                                    }

                                    catch (Exception e)
                                    {
                                        bRandomString = true;
                                        Log.WriteErrorLog(" Exception While Deleteing existing zip file [" + e.ToString() + "]");
                                    }

                                    if (!bRandomString)
                                    {
                                        dllZipName = "dllzip.zip";
                                    }
                                    else
                                    {
                                        string random = RandomString(4); // 4 chars result

                                        dllZipName = "dllzip" + random + ".zip";
                                    }

                                    DownloadHDZipdll();
                                }
                                catch (Exception e)
                                {
                                    Log.WriteErrorLog("E @ Inner [" + e.ToString() + "]");
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ Outer [" + e.ToString() + "]");
                        }
                    }

                }
                catch (ThreadAbortException e)
                {
                    Log.WriteErrorLog("E @ Outer [" + e.ToString() + "]");
                    break;
                }
                catch (Exception e)
                {
                    Thread.Sleep(1000);
                    i++;
                    Log.WriteErrorLog("Exception while DownloadDll (" + i.ToString() + ") at WaitForHDZipDownloadAgainEvent: " + e.ToString());
                    if (i < 5)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// HelpDesk Viewer version of the zip flow. It first copies any DLLs already in its
        /// ProgramData folder, from the dllzip subfolder in HD zip mode, and exits with code 0 if
        /// all three are in place. Otherwise it downloads the archive into ProgramData\\HelpDesk
        /// Viewer\\&lt;dllZipName&gt; and stores that path in dllPath for the retry watcher. A
        /// product folder other than HelpDesk Viewer leaves the path empty and goes through the
        /// 5-step retry.
        /// </summary>
        public void DownloadHDZipdll()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    String ProgramFiles86 = ProgramFilesx86();

                    string dllDestPath = string.Empty;
                    string avcodecSourcePath = string.Empty;
                    string avfilterSourcePath = string.Empty;
                    string avformatSourcePath = string.Empty;

                    if (App.bhdZip)
                    {
                        avcodecSourcePath = strAppDataPath + "\\HelpDesk Viewer\\dllzip\\avcodec-59.dll";
                        avfilterSourcePath = strAppDataPath + "\\HelpDesk Viewer\\dllzip\\avfilter-8.dll";
                        avformatSourcePath = strAppDataPath + "\\HelpDesk Viewer\\dllzip\\avformat-59.dll";
                    }
                    else
                    {
                        avcodecSourcePath = strAppDataPath + "\\HelpDesk Viewer\\avcodec-59.dll";
                        avfilterSourcePath = strAppDataPath + "\\HelpDesk Viewer\\avfilter-8.dll";
                        avformatSourcePath = strAppDataPath + "\\HelpDesk Viewer\\avformat-59.dll";
                    }

                    string avcodecDLLPath = ProgramFiles86 + "\\HelpDesk Viewer\\avcodec-59.dll";
                    string avfilterDLLPath = ProgramFiles86 + "\\HelpDesk Viewer\\avfilter-8.dll";
                    string avformatDLLPath = ProgramFiles86 + "\\HelpDesk Viewer\\avformat-59.dll";

                    if (File.Exists(avcodecSourcePath))
                    {
                        try
                        {
                            File.Copy(avcodecSourcePath, avcodecDLLPath, true);
                            bavcodecExisted = true;
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog(" E @ copying avcodec-59.dll [" + e.ToString() + "]");
                        }
                    }
                    if (File.Exists(avfilterSourcePath))
                    {
                        try
                        {
                            File.Copy(avfilterSourcePath, avfilterDLLPath, true);
                            bavfilterExisted = true;
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog(" E @ copying avfilter-8.dll [" + e.ToString() + "]");
                        }
                    }
                    if (File.Exists(avformatSourcePath))
                    {
                        try
                        {
                            File.Copy(avformatSourcePath, avformatDLLPath, true);
                            bavformatExisted = true;
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog(" E @ copying avformat-59.dll [" + e.ToString() + "]");
                        }
                    }

                    // The flags are fields, so a DLL copied during an earlier retry still counts
                    // toward this check.
                    if (bavcodecExisted && bavfilterExisted && bavformatExisted)
                    {
                        Log.WriteErrorLog("All dlls already existed in hd app path");
                        Environment.Exit(0);
                        Application.Current.Shutdown();
                    }

                    string avdllzip = "https://downloads.vendor.example/downloads/rpc/UDPdll/dllzip.zip";

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                           SecurityProtocolType.Tls11 |
                                           SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                    string sProductName = GetProductName();
                    Log.WriteErrorLog("CalvaBex Product Type [" + sProductName + "]");

                    if (sProductName == "HelpDesk Viewer")
                    {
                        try
                        {
                            if (!Directory.Exists(strAppDataPath + "\\HelpDesk Viewer\\"))
                            {
                                Directory.CreateDirectory(strAppDataPath + "\\HelpDesk Viewer\\");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteErrorLog("E @ create dir [" + e.ToString() + "]");
                        }

                        dllDestPath = strAppDataPath + "\\HelpDesk Viewer\\" + dllZipName;
                        dllPath = dllDestPath;
                    }
                    if (string.IsNullOrEmpty(dllDestPath))
                    {
                        Log.WriteErrorLog("HD destination dll path is empty, so retrying to get the path");

                        if (i < 5)
                        {
                            i++;
                            Thread.Sleep(2000);
                            continue;
                        }
                        else
                        {
                            Log.WriteErrorLog("DownloadHDZipdll - No luck for retry - dll dest path");
                        }
                    }

                    WebClient webClient = new WebClient();
                    Uri dllUri = new Uri(avdllzip);
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientdllHDZipDownloadProgressChanged);
                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Dll_HDZipDownloadFileCompleted);
                    webClient.DownloadFileAsync(dllUri, dllDestPath);
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("E @ DownloadHDZipdll [" + e.ToString() + "]");
                    if (i < 5)
                    {
                        i++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Log.WriteErrorLog("E @ DownloadHDZipdll - No luck for retry");
                    }
                }
                break;
            }
        }

        private void WebClientdllHDZipDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string p = e.ProgressPercentage.ToString() + "%";
            Log.WriteErrorLog("HD Zip download [" + p + "]");
        }

        /// <summary>
        /// Same logic as Dll_ZipDownloadFileCompleted, but it signals Global\\HDZipDownloadAgain
        /// and, on success, calls CopyHDZipDllToAppPath.
        /// </summary>
        private void Dll_HDZipDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Log.WriteErrorLog("Zip dll Download Error " + e.Error.ToString());
                    if (nDllRetryCount < 5)
                    {
                        Thread.Sleep(1000);

                        if (sender is WebClient)
                        {
                            (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientdllHDZipDownloadProgressChanged);
                            (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_HDZipDownloadFileCompleted);
                        }

                        EventWaitHandle DllDwnloadHandler = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\HDZipDownloadAgain");
                        DllDwnloadHandler.Set();
                        nDllRetryCount++;
                        Log.WriteErrorLog("HD Zip dll Retry count [" + nDllRetryCount.ToString() + "]");
                    }
                    else
                    {
                        Application.Current?.Dispatcher?.Invoke(new Action(() =>
                        {
                            Application.Current.Shutdown();
                            Close();
                        }));
                        return;
                    }
                }
                else
                {
                    if (sender is WebClient)
                    {
                        (sender as WebClient).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientdllHDZipDownloadProgressChanged);
                        (sender as WebClient).DownloadFileCompleted -= new AsyncCompletedEventHandler(Dll_HDZipDownloadFileCompleted);
                    }

                    CopyHDZipDllToAppPath();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("E @ Dll_HDZipDownloadFileCompleted [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// For a HelpDesk Viewer install it repeats the same round until all three DLLs exist in
        /// Program Files, waiting 10 seconds between rounds. Each round clears the dllzip staging
        /// folder, extracts the archive into it, and copies its top-level files into Program Files.
        /// The process then exits with code 0, and an exception falls back to DirectDllsDownload.
        /// </summary>
        private void CopyHDZipDllToAppPath()
        {
            try
            {
                string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string sourceFilePath = string.Empty;
                string temppath = string.Empty;

                String ProgramFiles86 = ProgramFilesx86();

                if (GetProductName() == "HelpDesk Viewer")
                {
                    while (true)
                    {
                        sourceFilePath = ProgramFiles86 + "\\HelpDesk Viewer\\" + dllZipName;
                        temppath = strAppDataPath + "\\HelpDesk Viewer\\dllzip\\";

                        if (!Directory.Exists(temppath))
                        {
                            Directory.CreateDirectory(temppath);
                        }
                        else
                        {
                            // Deleting an existing staging folder lets ExtractToDirectory create
                            // it again, since extraction throws if a target file already exists. A
                            // missing folder is created instead, and extraction accepts an empty
                            // existing folder.
                            Directory.Delete(temppath, true);
                        }

                        Log.WriteErrorLog("[" + sourceFilePath + "][" + temppath + "]");
                        ZipFile.ExtractToDirectory(strAppDataPath + "\\HelpDesk Viewer\\" + dllZipName, temppath);
                        if (Directory.Exists(temppath))
                        {
                            foreach (string file in Directory.GetFiles(temppath))
                            {
                                string fileName = Path.GetFileName(file);
                                string targetFilePath = Path.Combine(ProgramFiles86 + "\\HelpDesk Viewer\\", fileName);
                                File.Copy(file, targetFilePath, true);
                            }
                        }
                        string dll1 = ProgramFiles86 + "\\HelpDesk Viewer\\avcodec-59.dll";
                        string dll2 = ProgramFiles86 + "\\HelpDesk Viewer\\avfilter-8.dll";
                        string dll3 = ProgramFiles86 + "\\HelpDesk Viewer\\avformat-59.dll";

                        bool fileExists1 = false;
                        bool fileExists2 = false;
                        bool fileExists3 = false;

                        if (File.Exists(dll1))
                        {
                            fileExists1 = true;
                        }
                        if (File.Exists(dll2))
                        {
                            fileExists2 = true;
                        }
                        if (File.Exists(dll3))
                        {
                            fileExists3 = true;
                        }

                        if (fileExists1 && fileExists2 && fileExists3)
                        {
                            Log.WriteErrorLog("dll copy completed");
                            break;
                        }
                        else
                        {
                            Thread.Sleep(10000);
                            Log.WriteErrorLog("dlls are not copied still, checking again.");
                        }
                    }
                }

                Environment.Exit(0);
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                    Close();
                }));
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("E @ CopyHDZipDllToAppPath [" + e.ToString() + "]");
                DirectDllsDownload();
            }
        }

        /// <summary>
        /// Waits until no session is active, then gets the RPCService service into a state where
        /// the UDPHost files can be replaced. A running service is stopped and checked every 5
        /// seconds until it has stopped; then the files are copied and Start is retried every 5
        /// seconds until it succeeds. A stopped service only gets the copy, and paused or pending
        /// states do nothing. If the service cannot be queried, it is created and started.
        /// </summary>
        public void StopProductionServiceAndStartUDPService(string Productname)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            while (true)
            {
                string mqCount = ini.Read("count", "multiple_conn");
                if ((mqCount != "0") && !string.IsNullOrEmpty(mqCount))
                {
                    Thread.Sleep(5000);
                    Log.WriteErrorLog("Host is insession, so waiting");
                }
                else
                {
                    break;
                }
            }

            try
            {
                ServiceController sc = new ServiceController("RPCService");
                // Reading Status throws InvalidOperationException when the service does not exist.
                // That sends control to the catch, which creates the service.
                switch (sc.Status)
                {
                    case ServiceControllerStatus.Running:
                        Log.WriteErrorLog("RPCService was Running.");
                        sc.Stop();
                        Log.WriteErrorLog("RPCService is stopping.");

                        // A new controller is made each round because a ServiceController keeps
                        // its cached Status until Refresh is called.
                        while (true)
                        {
                            sc = new ServiceController("RPCService");

                            if (sc.Status.Equals(ServiceControllerStatus.Stopped))
                            {
                                try
                                {
                                    Log.WriteErrorLog("RPCService is stopped.");
                                    CopyFilesUDPHostTOApplicationPath(Productname);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteErrorLog("E @ CopyFilesUDPHostTOApplicationPath [" + ex.ToString() + "]");
                                }

                                // Start is retried without limit until the call succeeds, and then
                                // the method returns.
                                while (true)
                                {
                                    try
                                    {
                                        ServiceController sc1 = new ServiceController("RPCService");
                                        sc1.Start();
                                        Log.WriteErrorLog("Service started again after dlls moved");
                                        return;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteErrorLog("E @ starting service [" + e.ToString() + "]");
                                        Thread.Sleep(5000);
                                    }
                                }
                            }
                            else
                            {
                                Log.WriteErrorLog("Service not stopped, so checking again");
                                Thread.Sleep(5000);
                            }
                        }

                    // The Running case cannot fall through to here: its loop leaves only through
                    // return, which is why no break is needed after it.
                    case ServiceControllerStatus.Stopped:
                        Log.WriteErrorLog("RPCService was Stopped.");
                        CopyFilesUDPHostTOApplicationPath(Productname);
                        break;

                    case ServiceControllerStatus.Paused:
                        Log.WriteErrorLog("RPCService was Paused.");
                        break;

                    case ServiceControllerStatus.StopPending:
                        Log.WriteErrorLog("RPCService was StopPending.");
                        break;

                    case ServiceControllerStatus.StartPending:
                        Log.WriteErrorLog("RPCService was StartPending.");
                        break;

                    default:
                        Log.WriteErrorLog("RPCService was Status Changing.");
                        break;
                }
            }
            catch (Exception)
            {
                Log.WriteErrorLog("RPCService was not found on computer,So creating Service.");

                // Creates the service, waits 5 seconds, then runs the start loop.
                CreateRPCService();
                Thread.Sleep(5000);
                StartService();
            }
        }

        /// <summary>
        /// Registers RPCService as an auto-start service pointing at the service executable in this
        /// program's folder, using sc create through ExecuteCommand. It then kills any processes
        /// recorded by ExecuteCommand and clears the list. Nothing happens when the executable is
        /// missing.
        /// </summary>
        private void CreateRPCService()
        {
            string AppPath = AppDomain.CurrentDomain.BaseDirectory + "CalvaBexService.exe";
            if (File.Exists(AppPath))
            {
                Log.WriteErrorLog("sc create RPCService start=auto binpath=\"" + AppPath + "\"");
                string command = "sc create RPCService start=auto binpath=\"" + AppPath + "\"";
                ExecuteCommand(command);
                try
                {
                    if (ProcessIDList.Count > 0)
                    {
                        foreach (int pid in ProcessIDList)
                        {
                            KillProcess(pid);
                        }
                        ProcessIDList.Clear();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteErrorLog("Exception @ clear process id lst [" + e.ToString() + "]");
                }
            }
            else
            {
                Log.WriteErrorLog("Service exe not exists, so create service exists");
            }
        }

        /// <summary>
        /// Runs the given command line through cmd.exe, hidden and with the runas verb, which asks
        /// the shell to elevate. It waits for the process to exit and then records its id in
        /// ProcessIDList.
        /// </summary>
        private void ExecuteCommand(string sCommand)
        {
            try
            {
                string parameter = "/user:Administrator cmd /C " + sCommand;
                Process process = new Process();
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.CreateNoWindow = true;
                processInfo.FileName = @"cmd.exe";
                processInfo.Verb = "runas";
                processInfo.Arguments = parameter;
                process.StartInfo = processInfo;
                process.Start();
                process.WaitForExit();

                ProcessIDList.Add(process.Id);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("[" + "Exception" + "]" + DateTime.Now.ToString() + "[" + "ExecuteCommand - " + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Tries to start RPCService until it reports Running, checking about every 10 seconds: 5
        /// seconds after each start attempt and 5 more after each failed check. Up to 121 checks
        /// are made, count 0 to 120, which is about 20 minutes, before it logs a failure. A Start
        /// that throws is retried once after 10 seconds; if that also throws, the outer catch ends
        /// the method.
        /// </summary>
        public static void StartService()
        {
            Log.WriteErrorLog("Service Configured State - Service going to restart");
            ServiceController sc1 = new ServiceController("RPCService");
            try
            {
                int count = 0;
                while (true)
                {
                    try
                    {
                        sc1.Refresh();
                        if (sc1.Status.Equals(ServiceControllerStatus.Stopped))
                        {
                            sc1.Start();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog("Exception @ starting service [" + e.ToString() + "]");
                        Thread.Sleep(10000);
                        sc1.Start();
                    }

                    Thread.Sleep(5000);
                    sc1.Refresh();
                    if (sc1.Status.Equals(ServiceControllerStatus.Running))
                    {
                        Log.WriteErrorLog("Service Stared Successfully");
                        return;
                    }
                    else
                    {
                        if (count >= 120)
                        {
                            break;
                        }
                        else
                        {
                            Log.WriteErrorLog("retrying to start and count [" + count.ToString() + "]");
                            count++;
                            Thread.Sleep(5000);
                            continue;
                        }
                    }
                }
                Log.WriteErrorLog("RPCService start failed... to start");
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("Exception while restart [" + e.ToString() + "]");
            }
        }

        /// <summary>
        /// Searches all running processes for the id and kills the first match. Errors, such as a
        /// process that has already exited, are logged.
        /// </summary>
        public static void KillProcess(int pid)
        {
            try
            {
                foreach (Process pr in Process.GetProcesses())
                {
                    if (pr.Id == pid)
                    {
                        pr.Kill();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("[" + "Exception" + "]" + DateTime.Now.ToString() + "[" + "KillProcess - " + ex.ToString() + "]");
            }
        }
    }
}
