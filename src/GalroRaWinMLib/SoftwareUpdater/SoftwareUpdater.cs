/*
 * Checks a remote version file and downloads and starts a setup program. BeginCheckForUpdate
 * fetches the info file on a background task, parses it as XML or JSON depending on the URL
 * ending, fills the shared _SoftwareInfo and passes it to the caller's callback. BeginDownloading
 * builds its URL from _SoftwareInfo.SetupFileUrl, so a check must have completed first. It saves
 * the file asynchronously to SetupFileLocalPath, and can show a modal progress dialog whose Cancel
 * stops the download. DownloadComplete fills _UpdatePackageInfo for the stored callback, and
 * BeginUpdateSetup then launches the file. Status text goes out through the AddMessage event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Net.Cache;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalroRa.WinMLib.SoftwareUpdater
{
    public class SoftwareUpdater
    {
        private readonly string _SoftwareVersionFileUrl;
        /// <summary>
        /// Replaced at every BeginCheckForUpdate and read by BeginDownloading for the setup URL.
        /// </summary>
        private SoftwareInfo _SoftwareInfo;
        /// <summary>
        /// A single instance is reused across downloads, and its flags are reset at each download
        /// start.
        /// </summary>
        private readonly UpdatePackageInfo _UpdatePackageInfo;
        private readonly String _UpdateFolderPath;

        public delegate void AddMessageEventHandler(object sender, AddMessageEventArgs e);
        public event AddMessageEventHandler AddMessage;

        #region Properties

        /// <summary>
        /// Client of the current download, kept so that ProgressDlg_OnClosed can cancel it.
        /// </summary>
        private WebClientTO wc;

        private FormDownloadProgress progressDlg;

        /// <summary>
        /// Volatile because the dialog's close handler sets it while the download task reads it.
        /// </summary>
        private volatile bool _DownloadCanceled;

        private bool _showProgressWindow = true;

        public string LocalFileName { get; set; } = "UpdateSetup.exe";

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The folder is taken relative to AppData with leading backslashes trimmed, so "\Updates"
        /// and "Updates" both give "&lt;AppData&gt;\Updates". A null or empty folder uses AppData
        /// itself.
        /// </summary>
        public SoftwareUpdater(string softwareUpdateFolder, string softwareUpdateInfoUrl, bool showProgressWindow = true)
        {
            if(String.IsNullOrEmpty(softwareUpdateFolder))
            {
                _UpdateFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else
            {
                _UpdateFolderPath = String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), softwareUpdateFolder.TrimStart(new char[] { '\\' }));
            }

            _UpdatePackageInfo = new UpdatePackageInfo();
            _SoftwareVersionFileUrl = softwareUpdateInfoUrl;
            _showProgressWindow = showProgressWindow;

            if (_showProgressWindow)
            {
                progressDlg = new FormDownloadProgress();
                progressDlg.FormClosed += ProgressDlg_OnClosed;
            }

            // No handler can be attached before the constructor returns, so these messages reach
            // only an override of OnAddMessage.
            OnAddMessage("Software Update File Info URL: " + _SoftwareVersionFileUrl);
            OnAddMessage("Software Update Folder Path: " + _UpdateFolderPath);
        }

        public class AddMessageEventArgs : EventArgs
        {
            public string Message { get; set; }
            public AddMessageEventArgs(string Message)
            {
                this.Message = Message;
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Returns at once and runs the callback on a thread-pool task, not the UI thread, whether
        /// the check succeeds or fails.
        /// </summary>
        public void BeginCheckForUpdate(Action<SoftwareInfo, object> Callback, Object CallerData)
        {
            OnAddMessage("Software Update Begin Check For Update ...");
            // A fresh object, so a result already passed to an earlier callback is not
            // overwritten.
            _SoftwareInfo = new SoftwareInfo();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    OnAddMessage("Software Update Begin Check For Update [Inside Task] ...");

                    if (String.IsNullOrEmpty(_SoftwareVersionFileUrl))
                    {
                        throw new Exception("No Software Version File Url.");
                    }

                    WebClientTO wct = new WebClientTO(10000);
                    wct.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    // A new GUID query value together with the no-store cache policy makes each
                    // request miss any cached copy.
                    String sUrlToReadFrom = _SoftwareVersionFileUrl + "?r=" + string.Format("{0}", Guid.NewGuid());
                    OnAddMessage("Software Update Real URL: " + sUrlToReadFrom);
                    String sDownloadString = wct.DownloadString(sUrlToReadFrom);
                    OnAddMessage("Update File Info Downloaded.");

                    XElement x;

                    // The check is case-sensitive, and any URL not ending in ".xml" is parsed as
                    // JSON.
                    if (_SoftwareVersionFileUrl.EndsWith(".xml"))
                    {
                        OnAddMessage("XML File Parser Used.");
                        // A missing element throws and is caught by the general handler below,
                        // which marks the result failed.
                        x = XDocument.Parse(sDownloadString).Element("Software");
                        _SoftwareInfo.Id = x.Element("Id").Value;
                        _SoftwareInfo.Version = x.Element("Version").Value;
                        _SoftwareInfo.ReleaseDate = x.Element("ReleaseDate").Value;
                        _SoftwareInfo.SetupFileUrl = x.Element("SetupFileUrl").Value;
                        foreach (XElement item in x.Element("ChangesList").Elements("Item"))
                        {
                            // Empty and whitespace-only items are skipped.
                            if (item.Value.Trim() != "")
                            {
                                _SoftwareInfo.ChangesList.Add(item.Value);
                            }
                        }
                    }
                    else //JSON
                    {
                        OnAddMessage("JSON File Parser Used.");
                        dynamic json = JObject.Parse(sDownloadString);
                        _SoftwareInfo.Id = json.Id;
                        _SoftwareInfo.Version = json.Version;
                        _SoftwareInfo.ReleaseDate = json.ReleaseDate.ToString();
                        _SoftwareInfo.SetupFileUrl = json.SetupFileUrl.ToString();
                        // Each entry becomes a header line followed by its non-blank items, so
                        // {Version:"1.2", Items:["Fix A",""]} adds "Version:1.2" and "Fix A".
                        foreach (dynamic item in json.ChangesList)
                        {
                            _SoftwareInfo.ChangesList.Add(String.Format("Version:{0}", item.Version));
                            foreach (dynamic subitem in item.Items)
                            {
                                string subString = (string)subitem;
                                if (!String.IsNullOrWhiteSpace(subString))
                                {
                                    _SoftwareInfo.ChangesList.Add(subString);
                                }
                            }
                        }
                    }

                    // Reached only when download and parsing both complete.
                    _SoftwareInfo.IsFailed = false;
                }
                catch (WebException we)
                {
                    // Web errors are caught first; any other failure goes to the next handler.
                    OnAddMessage("Web Exceptions. Message: " + we.Message);
                    _SoftwareInfo.IsFailed = true;
                    _SoftwareInfo.Exception = we;
                }
                catch (Exception ge)
                {
                    OnAddMessage("General Exceptions. Message: " + ge.Message);
                    _SoftwareInfo.IsFailed = true;
                    _SoftwareInfo.Exception = ge;
                }
                finally
                {
                    OnAddMessage("Calling callback with extracted update information.");
                    // Runs in finally, so a non-null callback gets the info on success and on
                    // failure alike.
                    Callback?.Invoke(_SoftwareInfo, CallerData);
                }
            });
        }

        /// <summary>
        /// Static, so they are shared by all SoftwareUpdater instances, and DownloadComplete calls
        /// whatever the latest BeginDownloading stored.
        /// </summary>
        private static Action<UpdatePackageInfo, Object> _Callback;
        private static Object _CallerData;
        /// <summary>
        /// When the progress window is enabled, ShowDialog blocks this call until the dialog
        /// closes; otherwise the call returns as soon as the task is started.
        /// </summary>
        public void BeginDownloading(Action<UpdatePackageInfo, Object> Callback, Object CallerData)
        {
            _Callback = Callback;
            _CallerData = CallerData;
            _DownloadCanceled = false;

            Task.Factory.StartNew(() =>
            {
                String sPathToSaveFile = SetupFileLocalPath;
                try
                {
                    // If Update Folder not exist, create it.
                    if (!Directory.Exists(UpdateFolderPath))
                    {
                        Directory.CreateDirectory(UpdateFolderPath);
                    }

                    // If file already exist, then delete it before try to download it.
                    if (File.Exists(sPathToSaveFile))
                    {
                        // Removed first so that the target path holds only this download's result.
                        File.Delete(sPathToSaveFile);
                    }

                    // Begin async download process.
                    String sDownloadUrl = "https://" + _SoftwareInfo.SetupFileUrl;
                    // A new client per download; replacing the field makes a cancel target the
                    // current transfer.
                    wc = new WebClientTO(10000)
                    {
                        CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore),
                    };
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgress);
                    wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadComplete);
                    // Returns immediately, and the result arrives later through DownloadComplete.
                    wc.DownloadFileAsync(new Uri(sDownloadUrl), sPathToSaveFile);
                    // Clears flags left by an earlier download; DownloadComplete sets them again
                    // on cancel or error.
                    _UpdatePackageInfo.IsFailed = false;
                    _UpdatePackageInfo.IsCanceled = false;
                    _UpdatePackageInfo.PathToFile = sPathToSaveFile;
                    // A Cancel pressed before the client was made cancels it here.
                    if (_DownloadCanceled)
                    {
                        wc.CancelAsync();
                    }
                }
                catch (Exception e)
                {
                    _UpdatePackageInfo.IsFailed = true;
                    _UpdatePackageInfo.Exception = e;
                    // A failure before the transfer starts goes through the same completion path,
                    // so the dialog still closes and the callback still runs.
                    DownloadComplete(this, new System.ComponentModel.AsyncCompletedEventArgs(e, false, null));
                }
            });

            if (_showProgressWindow)
            {
                // Show progress dialog
                if(progressDlg == null || progressDlg.IsDisposed)
                {
                    progressDlg = new FormDownloadProgress();
                    progressDlg.FormClosed += ProgressDlg_OnClosed;
                }
                // Modal; ProgressClose in DownloadComplete, or the user closing the dialog, ends
                // this call.
                progressDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Throws when the last download failed; otherwise starts the file at PathToFile as a new
        /// process.
        /// </summary>
        public void BeginUpdateSetup()
        {
             // Start the setup program
            if (_UpdatePackageInfo.IsFailed)
            {
                throw new InvalidOperationException("Cannot start installer because it was not downloaded from web.");
            }
            Process.Start(_UpdatePackageInfo.PathToFile);
        }

        #endregion Public Methods

        #region Underlying Properties

        public string UpdateFolderPath { get { return _UpdateFolderPath; } }

        /// <summary>
        /// For example, "&lt;AppData&gt;\Updates\UpdateSetup.exe" with the default LocalFileName.
        /// </summary>
        public string SetupFileLocalPath { get { return UpdateFolderPath + "\\" + LocalFileName; } }

        #endregion Underlying Properties

        #region Events

        protected virtual void OnAddMessage(AddMessageEventArgs e)
        {
            AddMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Builds the event args from the text and raises AddMessage in the same way as the other
        /// overload.
        /// </summary>
        protected virtual void OnAddMessage(string Message)
        {
            AddMessageEventArgs e = new AddMessageEventArgs(Message);
            AddMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Runs for each progress report and passes the 0–100 percentage to the dialog.
        /// </summary>
        private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (_showProgressWindow)
            {
                // Update progress bar value to the percentage of download status.
                progressDlg.PerformStep(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// This method Call back on Download File Complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DownloadComplete(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Closing the dialog ends the modal ShowDialog in BeginDownloading.
            if (_showProgressWindow)
            {
                // Close the progress dialog
                progressDlg.ProgressClose();
            }

            // If the download was cancelled, mark the package as canceled
            if (e.Cancelled)
            {
                // A cancel alone leaves IsFailed as it was; only a reported error sets it.
                _UpdatePackageInfo.IsCanceled = true;
            }

            if (e.Error != null)
            {
                _UpdatePackageInfo.IsFailed = true;
                _UpdatePackageInfo.Exception = e.Error;
            }

            // store the callback in local variable to prevent nulls
            _Callback?.Invoke(_UpdatePackageInfo, _CallerData);
        }

        /// <summary>
        /// Only a Cancel result stops the download. If the client does not exist yet, the flag set
        /// here makes the download task cancel it once it is created.
        /// </summary>
        public void ProgressDlg_OnClosed(object sender, FormClosedEventArgs e)
        {
            // User click cancel
            if (progressDlg.DialogResult == DialogResult.Cancel)
            {
                _DownloadCanceled = true;
                wc?.CancelAsync();
            }
        }

        #endregion Events
    }

    /// <summary>
    /// Result of a download passed to the BeginDownloading callback and checked by
    /// BeginUpdateSetup.
    /// </summary>
    public class UpdatePackageInfo
    {
        public bool IsFailed { get; set; }

        public bool IsCanceled { get; set; }

        public Exception Exception { get; set; }

        public string PathToFile { get; set; }
    }
}
