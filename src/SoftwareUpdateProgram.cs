/*
 * Drives the software update flow for a UI that receives string commands through
 * OnCallingFlashFunction. Start checks the server on a background thread and reports UpdateError,
 * FileFound or UpdateFound; DownloadSoftwareUpdate then reuses a suitable installer already in the
 * update folder or downloads setup<version>.exe through Download, forwarding progress and errors
 * as commands; InstallTheUpdateFiles launches the file in newFilePath. The server reply and
 * installer path sit in static fields shared between these steps, so DownloadSoftwareUpdate relies
 * on a reply stored by an earlier check.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Calvirel.Hammer.Utils;
using Trace = Calvirel.Hammer.Utils.Trace;

namespace Calvirel.Hammer.UpdateProgram
{        
    public delegate void FlashFunctionCallEventHandler(object sender, string command);    
       
    public class SoftwareUpdate
    {
        public const string UPDATE_FOLDER = "SoftwareUpdate";

        public event FlashFunctionCallEventHandler OnCallingFlashFunction;

        private string m_updateVersion;

        private static Download m_downloader;
        /// <summary>
        /// Set only by the download handlers: true while progress is below 100 percent, false at
        /// 100 or after an error.
        /// </summary>
        private bool m_isDownloading = false;

        /// <summary>
        /// Reply stored by Update and read by DownloadSoftwareUpdate; null when the server body was
        /// empty or could not be parsed.
        /// </summary>
        private static UpdateResponse myResponse;
        /// <summary>
        /// Installer that InstallTheUpdateFiles launches: either a local file found in the update
        /// folder or the download target, set before the download starts.
        /// </summary>
        private static string newFilePath;
                
        private static SoftwareUpdate m_softwareUpdate;
        
        private Thread m_downloadThread;
        private Thread m_checkThread;

        private SoftwareUpdate()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards.
        /// </summary>
        public static SoftwareUpdate GetInstance()
        {
            if (m_softwareUpdate == null)
            {
                m_softwareUpdate = new SoftwareUpdate();
            }
            
            return m_softwareUpdate;
        }        
        
        private string CurrentVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
        }
                
        private string UpdatePath
        {
            get
            {                
                return Folders.GetUpdatePath();
            }
        }
        
        public bool IsDownloading
        {
            get {
                return m_isDownloading;
            }
        }
        
                        
        public void Start()
        {
            m_checkThread = new Thread(Update);
            m_checkThread.Start();
        }
        
        /// <summary>
        /// Runs on m_checkThread. A request failure sends UpdateError 1. A reply without version or
        /// URL, including Not Available, sends FileFound if a local installer is newer than the
        /// running version and UpdateError 2 otherwise. With a full reply, a local installer whose
        /// version text equals the server's sends FileFound; anything else sends UpdateFound and
        /// leaves the download to DownloadSoftwareUpdate.
        /// </summary>
        private void Update()
        {
            try
            {
                // send request ---------------------------------------------------
                myResponse = Request.SendSoftwareUpdateRequest(CurrentVersion,null,null);                                
            }
            catch (Exception ex)
            {
                Trace.Error("Checking update error", ex);
				if (OnCallingFlashFunction != null)
				{
					OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_UpdateError", 1));
				}
                return;
            }

            // if the response is not null, download the update file,otherwise try to find the
            // previously downloaded file then.
            FileVersionInfo fVerInfo = GetLocalLatestUpdateFile();
            if (myResponse == null || myResponse.Version == null
                || myResponse.Version.Length == 0 || myResponse.Url == null
                || myResponse.Url.Length == 0)
            {
                if (fVerInfo != null && CompareVersions(CurrentVersion, fVerInfo.FileVersion.TrimEnd(' ')) < 0)
                {                                                
                    newFilePath = fVerInfo.FileName;
                                            
                    if (OnCallingFlashFunction != null)
                    {
                        OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_FileFound", 1));
                    }
                }
				else
				{
					if (OnCallingFlashFunction != null)
					{
					     OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_UpdateError", 2));
					}
				}
              
                return;
            }                

            // if find update(may be downloaded) shows to user ------
            if (fVerInfo != null)
            {
                // An exact, case-insensitive text match is needed here; a local file newer than
                // the server version still leads to UpdateFound, and DownloadSoftwareUpdate then
                // reuses it.
                if (string.Compare(myResponse.Version, fVerInfo.FileVersion.TrimEnd(' '), true) == 0)
                {
                    newFilePath = fVerInfo.FileName;
                    
                    if (OnCallingFlashFunction != null)
                    {                            
                        OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_FileFound", 1));
					}
					return;
                }
            }                
            
            if (OnCallingFlashFunction != null)
            {
                OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_UpdateFound", 1));
            }
        }        

        /// <summary>
        /// If the newest local installer is at least the server version it is reused and FileFound
        /// is sent at once; otherwise a new thread starts the download. Needs myResponse from a
        /// prior successful check.
        /// </summary>
        public void DownloadSoftwareUpdate()
        {
            FileVersionInfo fVerInfo = GetLocalLatestUpdateFile();
            
            // if the downloaded file version is the latest already, call the there is
            // download function directly
            if (fVerInfo != null)
            {                
                if (CompareVersions(myResponse.Version, fVerInfo.FileVersion.TrimEnd(' ')) <= 0)
                {
                    newFilePath = fVerInfo.FileName;
                    
                    if (OnCallingFlashFunction != null)
                    {                        
                        OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_FileFound", 1));
                    }                    

                    return;
                }
            }
                
            m_updateVersion = myResponse.Version;
            m_downloadThread = new Thread(DownloadFile);
            m_downloadThread.Start(myResponse);            
        }

        /// <summary>
        /// Stops only an active Download; the check thread is left running, and failures are only
        /// logged.
        /// </summary>
        public void Stop()
        {
            try
            {                
                StopDownload();
            }
            catch (Exception ex)
            {
                Trace.Warning("error when stop download the software");
            }
        }
        
        /// <summary>
        /// Starts newFilePath through the shell; a launch failure, including no path set yet, is
        /// ignored.
        /// </summary>
        public void InstallTheUpdateFiles()
        {
            try
            {                
                System.Diagnostics.Process.Start(newFilePath);
            }
            catch
            {                
            }            
        }

        private void DownloadFile(object responseObject)
        {
            UpdateResponse response = (UpdateResponse)responseObject;
            newFilePath = Path.Combine(UpdatePath, 
                string.Format("setup{0}.exe", response.Version));
            m_downloader = new Download(response.Url, newFilePath, false);
            m_downloader.DownloadProgress += DownloadProgress;
            m_downloader.DownloadError += DownloadError;            
            m_downloader.Start();
        }
        
        #region Helpers
        /// <summary>
        /// Any failure while reading the current identity counts as not administrator.
        /// </summary>
        private bool IsAdminUser()
        {
            bool isAdmin = false;
            
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();                
                WindowsPrincipal wp = new WindowsPrincipal(wi);
                isAdmin = wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                isAdmin = false;
            }

            return isAdmin;
        }
        
        /// Find the latest update file file in the SoftwareUpdate folder.
        /// If not find any files, return null.
        private FileVersionInfo GetLocalLatestUpdateFile()
        {
                // Only files whose product name matches this application's, ignoring trailing
                // spaces and case, take part; the first match is kept even without a file version,
                // and later ones replace it only with a higher one.
                string[] updateFiles = Directory.GetFiles(this.UpdatePath, "*.exe");
                if (updateFiles == null || updateFiles.Length == 0)
                {
                    return null;
                }
                
                // When the Windows Forms names are unavailable, this assembly's attributes supply
                // them.
                string companyName = Application.CompanyName;
                string productName = Application.ProductName;
                if (companyName == null || productName == null)
                {
                    GetCMSAssemblyAttributes(out companyName, out productName);
                }

                FileVersionInfo maxFileVersion = null;                
                
                // find the latest update file that supplied for the current CMS software.                
                foreach (string fileName in updateFiles)
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);

                    // Company Name cannot be got here. 
                    if (!string.IsNullOrEmpty(fileVersionInfo.ProductName))
                    {
                        if (string.Compare(fileVersionInfo.ProductName.TrimEnd(' '), productName, true) == 0)
                        {
                            if (maxFileVersion == null)
                            {
                                maxFileVersion = fileVersionInfo;
                            }
                            else if (!string.IsNullOrEmpty(fileVersionInfo.FileVersion))
                            {
                                int compareResult = CompareVersions(fileVersionInfo.FileVersion.TrimEnd(' '),
                                    maxFileVersion.FileVersion.TrimEnd(' '));
                                if (compareResult > 0)
                                {
                                    maxFileVersion = fileVersionInfo;
                                }
                            }
                        }
                    }
                }
                return maxFileVersion;
        }     
        
        /// Compares two versions by their numbers, or as text where one is not a version.
        private static int CompareVersions(string version1, string version2)
        {
            Version v1, v2;
            // Both strings must parse: 2.10.0 against 2.9.0 then gives a positive result, whereas
            // the text fallback used when either does not parse would give a negative one.
            if (Version.TryParse(version1, out v1) && Version.TryParse(version2, out v2))
            {
                return v1.CompareTo(v2);
            }
            return string.Compare(version1, version2, true);
        }

        /// <summary>
        /// A missing attribute leaves an empty string rather than null.
        /// </summary>
        private void GetCMSAssemblyAttributes(out string company, out string product)
        {
            company = product = string.Empty;
            Assembly assembly = Assembly.GetExecutingAssembly();
            
            object[] assemblyAttributes = assembly.GetCustomAttributes(false);
            if (assemblyAttributes == null)
            {
                return;
            }

            foreach (object attribute in assemblyAttributes)
            {
                if (attribute is AssemblyCompanyAttribute)
                {
                    company = (attribute as AssemblyCompanyAttribute).Company;
                }
                else if (attribute is AssemblyProductAttribute)
                {
                    product = (attribute as AssemblyProductAttribute).Product;
                }
            }
        }
        #endregion

        #region Downloader event handlers

        /// <summary>
        /// Percent is received over total times 100, truncated, e.g. 51200 of 204800 bytes gives
        /// 25; reaching 100 clears IsDownloading and sends FileFound. With an unknown total of -1
        /// the value is negative, so no FileFound is sent from here.
        /// </summary>
        private void DownloadProgress(object sender, long receviedBytes, long totalBytes, double rate)
        {
            int percent = (int)((float)receviedBytes / totalBytes * 100);
            // Update progress
            if (OnCallingFlashFunction != null)
            {                
                OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_DownloadProgress", percent));
            }

            m_isDownloading = (percent < 100) ? true : false;

            if (percent >= 100)
            {
                if (OnCallingFlashFunction != null)
                {
                    OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_FileFound", 1));
                }
                
            }
        }

        /// <summary>
        /// Download has already deleted the partial file before raising this event; the UI then
        /// gets UpdateError 3.
        /// </summary>
        private void DownloadError(object sender, Exception ex)
        {
            m_downloader.Stop();
            m_isDownloading = false;

            Trace.Error("Error when downloading update", ex);
            if (OnCallingFlashFunction != null)
            {
                OnCallingFlashFunction(this, Commands.ComposeCommandString("SU_H2F_UpdateError", 3));
            }
        }

        private void StopDownload()
        {
            if (m_downloader != null)
            {
                m_downloader.Stop();
            }
        }        
        #endregion 
    }
}
