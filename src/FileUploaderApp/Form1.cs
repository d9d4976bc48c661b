/*
 * Runs a tray-resident window that watches configured folders and uploads each new file, or a file
 * passed in, to the file-hosting service chosen in settings.json under the local application data
 * folder. Folder watchers raise OnNewFile, which waits and then calls UploadFile. UploadFile reads
 * the service option, checks size and extension limits, posts the file through a
 * progress-reporting handler, copies the returned URL to the clipboard and appends it to
 * previousuploads.json. Settings and the uploads log are JSON files in that folder and are reread
 * on each use. Every upload reads its token from one shared cancellation source, and UI updates
 * from worker threads go through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileUploaderApp
{
    /// <summary>
    /// Small progress window that mostly lives in the notification area. Closing only hides it, and
    /// the tray menu offers show, settings, previous uploads, updater, login toggle and exit.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Holds one watcher per watched folder that exists. It is rebuilt from settings.json
        /// whenever settings are loaded, and OnWatcherError shrinks it when a folder becomes
        /// unreachable.
        /// </summary>
        private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Set just before each post. The progress handler divides bytes sent by the time since
        /// this moment to get the speed.
        /// </summary>
        private DateTime _uploadStartTime;
        /// <summary>
        /// Stays false so that closing the window only hides it. The Exit menu item sets it to true
        /// before Application.Exit so the close goes through.
        /// </summary>
        private bool isExiting = false;
        /// <summary>
        /// CancelUpload cancels this source, and the next UploadFile call swaps in a fresh one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Guards the read-modify-write of previousuploads.json in LogUpload.
        /// </summary>
        private readonly object _uploadsLock = new object();
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelSpeed;
        private System.Windows.Forms.Label labelPercentage;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem previousUploadsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showMenuItem;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.ToolStripMenuItem loginToolStripMenuItem;

        /// <summary>
        /// Order matters here. Controls must exist before LoadSettings, because it may show a
        /// message box and wires watchers whose handlers use them. Saved auth is loaded before the
        /// login check so its cookies can be sent.
        /// </summary>
        public Form1()
        { 
            InitializeComponent();

            // Load persistent authentication
            LoginForm.LoadAuth();

            LoadSettings();
            // SetupWatchers disposes the watchers LoadSettings just made and rebuilds them from
            // the file LoadSettings may have pruned, so each listed folder ends with a single
            // watcher.
            SetupWatchers();

            // Created here, so the first UploadFile finds an uncancelled source and keeps it.
            _cancellationTokenSource = new CancellationTokenSource();

            FormClosing += new FormClosingEventHandler(Form1_FormClosing);

            // Determine initial text for loginToolStripMenuItem based on current IsLoggedIn state
            UpdateLoginMenuItemAsync();
        }
        private void ResetCancellationTokenSource()
        {
            // Uploads that run at the same time share one source, so Cancel stops them all; only a cancelled one is replaced.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            // Reached only when there is no source or it was cancelled. The old source is disposed
            // before it is replaced.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
            }
            _cancellationTokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// Returns the FileUploaderApp folder under local application data, creating it if missing.
        /// Every caller can then read or write settings.json, auth.json or previousuploads.json
        /// there without checking first.
        /// </summary>
        internal static string GetLocalAppDataPath()
        {
            string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileUploaderApp");
            if (!Directory.Exists(localAppData))
            {
                Directory.CreateDirectory(localAppData);
            }
            return localAppData;
        }

        /// <summary>
        /// Path handed in before the form loads. Form1_Load uploads it if it is set.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Unless Exit was chosen, the close is cancelled and the window hidden, leaving the tray
        /// icon as the way back.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isExiting)
            {
                e.Cancel = true;
                this.Hide();
                notifyIcon1.Visible = true;
            }
        }

        /// <summary>
        /// Creates a watcher for each listed folder that still exists and drops the rest from
        /// settings.json. It rewrites the file and tells the user once for the whole batch. Nothing
        /// happens when the file is missing.
        /// </summary>
        private void LoadSettings()
        {
            string localAppData = GetLocalAppDataPath();
            string settingsFilePath = Path.Combine(localAppData, "settings.json");
            if (File.Exists(settingsFilePath))
            {
                string json = File.ReadAllText(settingsFilePath);
                var settings = JsonConvert.DeserializeObject<Settings>(json);
                List<string> watchersRemoved = new List<string>();
                foreach (string folderPath in settings.FoldersToWatch)
                {
                    if (Directory.Exists(folderPath))
                    {
                        AddWatcher(folderPath, settings.IncludeSubfolders);
                    }
                    else
                    {
                        // Missing folders are collected here and removed after the loop, because
                        // removing from FoldersToWatch while enumerating it would throw.
                        watchersRemoved.Add(folderPath);
                    }
                }
                if (watchersRemoved.Count > 0)
                {
                    foreach (string folder in watchersRemoved)
                    {
                        settings.FoldersToWatch.Remove(folder);
                    }
                    File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                    MessageBox.Show($"Some watched folders were not found and have been removed from the watch list.", "Settings Updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

        }
        /// <summary>
        /// Replaces every current watcher with one per folder in settings.json. AddWatcher quietly
        /// skips folders that don't exist, and unlike LoadSettings nothing is written back to the
        /// file.
        /// </summary>
        private void SetupWatchers()
        {
            foreach (FileSystemWatcher watcher in watchers)
            {
                watcher.Dispose();
            }
            watchers.Clear();

            string localAppData = GetLocalAppDataPath();
            string settingsFilePath = Path.Combine(localAppData, "settings.json");

            if (File.Exists(settingsFilePath))
            {
                string json = File.ReadAllText(settingsFilePath);
                Settings settings = JsonConvert.DeserializeObject<Settings>(json);

                foreach (string folderPath in settings.FoldersToWatch)
                {
                    AddWatcher(folderPath, settings.IncludeSubfolders);
                }
            }

        }

        private void AddWatcher(string path, bool includeSubfolders)
        {
            // A folder that doesn't exist gets no watcher and no error.
            if (!Directory.Exists(path))
            {
                return;
            }

            // The wildcard '*.*' matches every file name. FileName and Size changes are tracked,
            // but only Created and Error are handled.
            FileSystemWatcher watcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName,
                Filter = "*.*",
                IncludeSubdirectories = includeSubfolders
            };
            watcher.NotifyFilter |= NotifyFilters.Size;

            // Created fires on a thread-pool thread, which is why the upload path marshals UI work
            // through Invoke.
            watcher.Created += new FileSystemEventHandler(OnNewFile);
            watcher.Error += new ErrorEventHandler(OnWatcherError);
            watcher.EnableRaisingEvents = true;

            watchers.Add(watcher);
        }
        /// <summary>
        /// Removes the exact string from FoldersToWatch and rewrites the file. A path spelled
        /// differently, such as with other casing, stays in the list.
        /// </summary>
        private void RemoveWatcherPath(string path)
        {
            string localAppData = GetLocalAppDataPath();
            string settingsFilePath = Path.Combine(localAppData, "settings.json");

            if (File.Exists(settingsFilePath))
            {
                string json = File.ReadAllText(settingsFilePath);
                Settings settings = JsonConvert.DeserializeObject<Settings>(json);

                if (settings.FoldersToWatch.Contains(path))
                {
                    settings.FoldersToWatch.Remove(path);
                    File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
                }
            }
        }
        /// <summary>
        /// A buffer overflow only means events were lost, so that watcher is kept. Any other error
        /// removes and disposes the watcher and drops its folder from settings.json.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            var exception = e.GetException();
            FileSystemWatcher watcher = sender as FileSystemWatcher;
            if (watcher != null && !(exception is InternalBufferOverflowException))
            {
                watchers.Remove(watcher);
                watcher.Dispose();

            
                RemoveWatcherPath(watcher.Path);

                MessageBox.Show($"The folder '{watcher.Path}' is no longer accessible and has been removed from the watch list.", "Watcher Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// This handler is async void, so exceptions from the upload are caught here and shown
        /// instead of escaping the event. The 3000 ms wait runs before UploadFile reads the new
        /// file's length and opens it.
        /// </summary>
        private async void OnNewFile(object sender, FileSystemEventArgs e)
        {
            try
            {
                await Task.Delay(3000);
                await UploadFile(e.FullPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while uploading " + e.Name + ": " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uploads a file given before the form was shown. Nothing happens when FilePath is null or
        /// empty.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            // Handle the file upload if a file path is provided
            if (!string.IsNullOrEmpty(FilePath))
            {
                await UploadFile(FilePath);
            }
        }
        /// <summary>
        /// Can be called from any thread. The window is brought up through Invoke, and the upload
        /// runs on a thread-pool task that isn't awaited, so this returns at once.
        /// </summary>
        public void HandleFileUpload(string filePath)
        {
            // Show the form
            this.Invoke(new Action(() =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.BringToFront();
            }));

            // Start the upload process
            Task.Run(async () => await UploadFile(filePath));
        }

        /// <summary>
        /// Chooses the service from settings and rejects files over that service's size limit, plus
        /// blocked extensions for catbox.moe. It then posts the file, copies the returned URL and
        /// logs it. Cancellation and failed statuses are reported in message boxes, while most
        /// other exceptions reach the caller.
        /// </summary>
        private async Task UploadFile(string filePath)
        {
            // Called first so a Cancel pressed during an earlier upload doesn't abort this one.
            ResetCancellationTokenSource(); 
            // Fallback when settings.json is missing or its ServiceOption is empty. This value
            // matches none of the three named branches below, so it ends in the OwnServerUrl
            // branch.
            string serviceOption = "cylebex.top"; 

            
            string localAppData = GetLocalAppDataPath();
            string settingsPath = Path.Combine(localAppData, "settings.json");

            if (File.Exists(settingsPath))
            {
                string json = File.ReadAllText(settingsPath);
                Settings settings = JsonConvert.DeserializeObject<Settings>(json);
                if (!string.IsNullOrEmpty(settings.ServiceOption))
                {
                    serviceOption = settings.ServiceOption;
                }
            }

            
            // Length throws if the file has vanished since the event fired.
            FileInfo fileInfo = new FileInfo(filePath);
            long fileSize = fileInfo.Length;

           
            long maxAllowedSize;
            if (serviceOption.Equals("cylebex.top", StringComparison.OrdinalIgnoreCase) || serviceOption.Equals("temp.sh", StringComparison.OrdinalIgnoreCase))
            {
                // The L suffix keeps the product a long. 4L * 1024 * 1024 * 1024 is 4,294,967,296
                // bytes, whereas the same product in int arithmetic would overflow.
                maxAllowedSize = 4L * 1024 * 1024 * 1024; //  4 GB
            }
            else if (serviceOption.Equals("dro.pm", StringComparison.OrdinalIgnoreCase))
            {
                maxAllowedSize = 2L * 1024 * 1024 * 1024; //  2 GB
            }
            else if (serviceOption.Equals("catbox.moe", StringComparison.OrdinalIgnoreCase))
            {
                // 200 * 1024 * 1024 comes to 209,715,200 bytes.
                maxAllowedSize = 200L * 1024 * 1024; //  200m
            }
            else
            {
                // Any other option, including the fallback, gets the same 4 GB cap.
                maxAllowedSize = 4L * 1024 * 1024 * 1024; //  4 GB
            }

            // Check the file size
            if (fileSize > maxAllowedSize)
            {
                // The limit is shown in raw bytes, for example 209715200 for the 200 MB case.
                ShowBalloonTip($"Unable to upload file to {serviceOption}", "File size too large. Maximum file size for this service is " + maxAllowedSize, ToolTipIcon.Error);
                return;
            }
            if (serviceOption.Equals("catbox.moe", StringComparison.OrdinalIgnoreCase))
            {
                // Lower-cased so that .EXE is caught too. A file with no extension gives an empty
                // string and passes.
                string extension = Path.GetExtension(filePath).ToLowerInvariant();
                // The StartsWith test on .doc covers .doc, .docx, .docm and any other extension
                // with that prefix.
                if (extension == ".exe" || extension == ".scr" || extension == ".cpl" || extension == ".jar" || extension.StartsWith(".doc"))
                {
                    ShowBalloonTip($"Unable to upload file to catbox.moe", "This service does not allow files with extensions .exe, .scr, .cpl, .doc*, and .jar.", ToolTipIcon.Error);
                    return;
                }
            }

            // Cookies from LoginForm are attached only when logged in, so an authenticated upload
            // carries the same session the login check uses.
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            if (LoginForm.IsLoggedIn)
            {
                httpClientHandler.CookieContainer = LoginForm.CookieContainer;
                httpClientHandler.UseCookies = true;
            }
            // Wrapping the cookie handler lets the progress events see every request sent through
            // clients built on it.
            ProgressMessageHandler handler = new ProgressMessageHandler(httpClientHandler);

            // May be raised off the UI thread, hence the Invoke. For example, 524,288 of 2,097,152
            // bytes gives 25%, and 1,048,576 bytes sent after 4 s shows 256.00 KB/s.
            handler.HttpSendProgress += (sender, args) =>
            {
                this.Invoke(new Action(() =>
                {
                    if (args.TotalBytes.HasValue && args.TotalBytes > 0)
                    {
                        // Multiplying before dividing keeps precision in long arithmetic. The int
                        // cast then takes a value of at most 100 whenever BytesTransferred doesn't
                        // exceed TotalBytes.
                        int progressPercentage = (int)(args.BytesTransferred * 100 / args.TotalBytes.Value);
                        progressBar1.Value = progressPercentage;
                        labelPercentage.Text = $"{progressPercentage}%";

                        TimeSpan elapsedTime = DateTime.Now - _uploadStartTime;
                        double uploadSpeedKBps = (args.BytesTransferred / elapsedTime.TotalSeconds) / 1024;
                        labelSpeed.Text = $"Upload speed: {uploadSpeedKBps:0.00} KB/s";
                    }
                    else
                    {
                        // An unknown or zero total leaves nothing to compute a share from, so the
                        // display resets.
                        progressBar1.Value = 0;
                        labelPercentage.Text = $"0%";
                        labelSpeed.Text = $"Upload speed: 0.00 KB/s";
                    }
                }));
            };

            // Enabled only now, after the early returns above, so those exits need no reset. Later
            // failure exits have to disable it again.
            this.Invoke(new Action(() =>
            {
                cancelButton.Enabled = true;
            }));
            // Use HttpClient with ProgressMessageHandler
            using (HttpClient client = new HttpClient(handler))
            {
                // A 30-minute timeout leaves room for large files. The dro.pm upload client sets
                // the same value.
                client.Timeout = TimeSpan.FromMinutes(30);
                _uploadStartTime = DateTime.Now;

                // dro.pm works in two steps. A GET to /api/v1/allocate returns a JSON array whose
                // first entry is a secret and second a suffix. The file is then posted with that
                // secret, and the public URL is the base plus the suffix.
                if (serviceOption.Equals("dro.pm", StringComparison.OrdinalIgnoreCase))
                {
                    // Step 1: Allocate a URL
                    var allocationHandler = new HttpClientHandler();
                    string responseContent = string.Empty;
                    // Plain handler with no progress events or cookies, so the allocation request
                    // doesn't move the bar.
                    using (var allocationClient = new HttpClient(allocationHandler))
                    {
                        var allocationResponse = await allocationClient.GetAsync(ConfigurationManager.AppSettings["DroPmUrl"] + "/api/v1/allocate");
                        if (!allocationResponse.IsSuccessStatusCode)
                        {
                            // Each failure exit in this branch disables the Cancel button itself,
                            // because it returns before the end of the method.
                            MessageBox.Show("Allocation failed for dro.pm.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            this.Invoke(new Action(() => cancelButton.Enabled = false));
                            return;
                        }
                        responseContent = await allocationResponse.Content.ReadAsStringAsync();
                    }

                    JArray jsonArray;
                    try
                    {
                        jsonArray = JArray.Parse(responseContent);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Failed to parse allocation response from dro.pm.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Invoke(new Action(() => cancelButton.Enabled = false));
                        return;
                    }

                    // Needs at least two non-empty entries. ["abc","x1"] gives secret abc and
                    // suffix x1, while ["abc"] or ["","x1"] is rejected.
                    if (jsonArray.Count < 2 || string.IsNullOrEmpty(jsonArray[0]?.ToString()) || string.IsNullOrEmpty(jsonArray[1]?.ToString()))
                    {
                        MessageBox.Show("Allocation response from dro.pm is invalid.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Invoke(new Action(() => cancelButton.Enabled = false));
                        return;
                    }

                    string secret = jsonArray[0].ToString();
                    string droSuffix = jsonArray[1].ToString();

                    // Step 2: Upload the file using the given secret
                    using (var uploadClient = new HttpClient(handler))
                    {
                        uploadClient.Timeout = TimeSpan.FromMinutes(30);
                        _uploadStartTime = DateTime.Now;

                        // The secret travels in the query string, alongside
                        // expireAfterDownload=false.
                        string uploadUrl = $"{ConfigurationManager.AppSettings["DroPmUrl"]}/fileman.php?secret={secret}&expireAfterDownload=false";

                        // Any existing User-Agent values are cleared first, then one fixed value
                        // is added.
                        uploadClient.DefaultRequestHeaders.UserAgent.Clear();
                        uploadClient.DefaultRequestHeaders.UserAgent.ParseAdd("Toro_king File Uploader App");

                        using (var content = new MultipartFormDataContent())
                        {
                            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                var fileContent = new StreamContent(fileStream);
                                content.Add(fileContent, "f", Path.GetFileName(filePath));

                                try
                                {
                                    // Uses the shared token, so the Cancel button ends this post
                                    // with OperationCanceledException.
                                    HttpResponseMessage response = await uploadClient.PostAsync(uploadUrl, content, _cancellationTokenSource.Token);
                                    var result = await response.Content.ReadAsStringAsync();
                                    // Success is judged only by the body being 1 after trimming;
                                    // the status code isn't consulted in this branch.
                                    if (result.Trim() == "1")
                                    {
                                        string finalUrl = $"{ConfigurationManager.AppSettings["DroPmUrl"]}/{droSuffix}";
                                        // Clipboard access has to happen on the UI thread, so it
                                        // runs inside Invoke. If it throws, the upload still
                                        // counts and a warning balloon is shown instead.
                                        this.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                Clipboard.SetText(finalUrl);
                                                ShowBalloonTip($"File uploaded to {serviceOption}", $"URL copied to clipboard.", ToolTipIcon.Info);
                                            }
                                            catch
                                            {
                                                ShowBalloonTip($"File uploaded to {serviceOption}", $"File uploaded, but failed to copy URL to clipboard.", ToolTipIcon.Warning);
                                            }
                                        }));
                                        // Logged outside Invoke, possibly from a worker thread.
                                        // LogUpload's lock keeps concurrent writers in turn.
                                        LogUpload(Path.GetFileName(filePath), finalUrl);
                                    }
                                    else
                                    {
                                        MessageBox.Show("File upload failed on dro.pm.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    MessageBox.Show("File upload canceled.", "Canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                    }
                }
                else if (serviceOption.Equals("temp.sh", StringComparison.OrdinalIgnoreCase))
                {
                    // The request also carries a submit field with the value Upload! next to the
                    // file. A successful body, trimmed, is taken as the file URL.
                    string uploadUrl = ConfigurationManager.AppSettings["TempShUrl"] + "/upload";

                    using (var content = new MultipartFormDataContent())
                    {
                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            var fileContent = new StreamContent(fileStream);
                            content.Add(fileContent, "file", Path.GetFileName(filePath));
                            content.Add(new StringContent("Upload!"), "submit");

                            try
                            {
                                var response = await client.PostAsync(uploadUrl, content, _cancellationTokenSource.Token);
                                var result = await response.Content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    string fileUrl = result.Trim();
                                    this.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            Clipboard.SetText(fileUrl);
                                            ShowBalloonTip($"File uploaded to {serviceOption}", $"URL copied to clipboard.", ToolTipIcon.Info);
                                        }
                                        catch
                                        {
                                            ShowBalloonTip($"File uploaded to {serviceOption}", $"File uploaded, but failed to copy URL to clipboard. You can see the URL in the previous uploads window.", ToolTipIcon.Warning);
                                        }
                                    }));
                                    LogUpload(Path.GetFileName(filePath), fileUrl);
                                }
                                else
                                {
                                    MessageBox.Show("File upload failed on temp.sh.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                MessageBox.Show("File upload canceled.", "Canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                }
                else if (serviceOption.Equals("catbox.moe", StringComparison.OrdinalIgnoreCase))
                {
                    // The request sends reqtype=fileupload and an empty userhash field, and a
                    // successful body, trimmed, is the file URL. HttpRequestException is reported
                    // here instead of reaching the caller.
                    string uploadUrl = ConfigurationManager.AppSettings["CatboxUrl"] + "/user/api.php";

                    using (var content = new MultipartFormDataContent())
                    {
                        content.Add(new StringContent("fileupload"), "reqtype");
                        content.Add(new StringContent(""), "userhash");

                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            var fileContent = new StreamContent(fileStream);
                            content.Add(fileContent, "fileToUpload", Path.GetFileName(filePath));

                            try
                            {
                                // Added to this upload's own client, which is disposed afterwards,
                                // so values don't pile up across uploads.
                                client.DefaultRequestHeaders.UserAgent.ParseAdd("Toro_king File Uploader App");

                                var response = await client.PostAsync(uploadUrl, content, _cancellationTokenSource.Token);
                                var result = await response.Content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    string fileUrl = result.Trim();
                                    this.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            Clipboard.SetText(fileUrl);
                                            ShowBalloonTip($"File uploaded to {serviceOption}", $"URL copied to clipboard.", ToolTipIcon.Info);
                                        }
                                        catch
                                        {
                                            ShowBalloonTip($"File uploaded to {serviceOption}", $"File uploaded, but failed to copy URL to clipboard. You can see the URL in the previous uploads window.", ToolTipIcon.Warning);
                                        }
                                    }));
                                    LogUpload(Path.GetFileName(filePath), fileUrl);
                                }
                                else
                                {
                                    MessageBox.Show("File upload failed on catbox.moe.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            catch (HttpRequestException ex)
                            {
                                MessageBox.Show("An error occurred while uploading to catbox.moe: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (OperationCanceledException)
                            {
                                MessageBox.Show("File upload canceled.", "Canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                }
                else
                {
                    // Default to custom server
                    string uploadUrl = ConfigurationManager.AppSettings["OwnServerUrl"] + "/upload";
                    string fieldName = "file";

                    using (var content = new MultipartFormDataContent())
                    {
                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            var fileContent = new StreamContent(fileStream);
                            content.Add(fileContent, fieldName, Path.GetFileName(filePath));

                            try
                            {
                                HttpResponseMessage response = await client.PostAsync(uploadUrl, content, _cancellationTokenSource.Token);

                                // The JSON body is read and parsed only on a success status.
                                if (response.IsSuccessStatusCode)
                                {
                                    var responseContent = await response.Content.ReadAsStringAsync();
                                    JObject jsonResponse = JsonConvert.DeserializeObject<JObject>(responseContent);

                                    // A missing file_url key yields the literal Unknown URL, which
                                    // is still copied and logged.
                                    string fileUrl = jsonResponse["file_url"]?.ToString() ?? "Unknown URL";
                                    this.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            Clipboard.SetText(fileUrl);
                                            // The balloon title here is fixed text, where the
                                            // other branches use serviceOption.
                                            ShowBalloonTip($"File uploaded to cylebex.top", $"URL copied to clipboard.", ToolTipIcon.Info);
                                        }
                                        catch
                                        {
                                            ShowBalloonTip($"File uploaded to cylebex.top", $"File uploaded, but failed to copy URL to clipboard. You can see the URL in the previous uploads window.", ToolTipIcon.Warning);
                                        }
                                    }));
                                    LogUpload(Path.GetFileName(filePath), fileUrl);
                                }
                                else
                                {
                                    MessageBox.Show("File upload failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                MessageBox.Show("File upload canceled.", "Canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                }
            }
            // Reached when a branch ends normally, whether it succeeded, failed or was cancelled,
            // and the button goes back to disabled.
            this.Invoke(new Action(() =>
            {
                cancelButton.Enabled = false;
            }));
        }
        /// <summary>
        /// Asks the server at OwnServerUrl/login/test, with saved cookies when logged in, and sets
        /// the menu text to Log Out or Log In from the loggedIn field. Any error, the 10 s timeout
        /// or a failed status leaves the text unchanged. The method is async void, so callers don't
        /// wait for it.
        /// </summary>
        private async void UpdateLoginMenuItemAsync()
        {
            try
            {
                // Prepare HTTP client with cookies
                var handler = new HttpClientHandler();
                if (LoginForm.IsLoggedIn)
                {
                    handler.CookieContainer = LoginForm.CookieContainer;
                    handler.UseCookies = true;
                }
                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var response = await client.GetAsync(ConfigurationManager.AppSettings["OwnServerUrl"] + "/login/test");
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var json = JsonConvert.DeserializeObject<JObject>(content);
                        // A missing loggedIn key counts as logged out.
                        bool loggedIn = json["loggedIn"] != null && (bool)json["loggedIn"];
                        loginToolStripMenuItem.Text = loggedIn ? "Log Out" : "Log In";
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        private void loginToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The comparison is case-insensitive, so the designer's initial text Log in counts as
            // Log In.
            if (string.Equals(loginToolStripMenuItem.Text, "Log In", StringComparison.OrdinalIgnoreCase))
            {
                // Show login form
                using (LoginForm loginForm = new LoginForm())
                {
                    // The menu is refreshed only when the dialog returns OK.
                    if (loginForm.ShowDialog() == DialogResult.OK)
                    {
                        // Refresh login state
                        UpdateLoginMenuItemAsync();
                    }
                }
            }
            else
            {
                // Toggle to Logout: clear authentication and update menu
                LoginForm.IsLoggedIn = false;
                LoginForm.Username = "";
                // Clear the cookie container by creating a new one:
                LoginForm.CookieContainer = new System.Net.CookieContainer();

                // Delete the saved auth file:
                string localAppData = GetLocalAppDataPath();
                // Deleting auth.json means the login is cleared on disk as well as in memory.
                string authPath = Path.Combine(localAppData, "auth.json");
                if (File.Exists(authPath))
                    File.Delete(authPath);

                    // Rather than setting the text directly, this asks the server again using the
                    // new empty cookie container.
                    UpdateLoginMenuItemAsync();
            }
        }
        private void previousUploadsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Shown modally, so the tray menu waits until it is closed.
            PreviousUploadsForm previousUploadsForm = new PreviousUploadsForm();
            previousUploadsForm.ShowDialog();
        }
        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Fixed install path; Process.Start throws if nothing is there.
            string updaterPath = @"C:\Program Files\FileUploaderApp\FileUploaderUpdater.exe";
            System.Diagnostics.Process.Start(updaterPath);
        }
        private void LogUpload(string fileName, string url)
        {
            // Each call adds exactly one entry, stamped with the current local time.
            UploadInfo uploadInfo = new UploadInfo
            {
                FileName = fileName,
                UploadDate = DateTime.Now,
                Url = url
            };

            // Uploads that end together each read, add to and write the list: one at a time, so none is lost.
            lock (_uploadsLock)
            {
                List<UploadInfo> uploads = LoadPreviousUploads();
                uploads.Add(uploadInfo);

                SaveUploads(uploads);
            }
        }

        /// <summary>
        /// Returns the saved list or, when no file exists yet, an empty list. It is internal and
        /// static so other forms can read the log without a Form1 instance.
        /// </summary>
        internal static List<UploadInfo> LoadPreviousUploads()
        {
            string localAppData = GetLocalAppDataPath();
            string uploadsFilePath = Path.Combine(localAppData, "previousuploads.json");

            if (File.Exists(uploadsFilePath))
            {
                string json = File.ReadAllText(uploadsFilePath);
                return JsonConvert.DeserializeObject<List<UploadInfo>>(json);
            }

            return new List<UploadInfo>();
        }

        /// <summary>
        /// Overwrites the whole file with the indented list. Its caller holds _uploadsLock so reads
        /// and writes don't interleave.
        /// </summary>
        private void SaveUploads(List<UploadInfo> uploads)
        {
            string localAppData = GetLocalAppDataPath();
            string uploadsFilePath = Path.Combine(localAppData, "previousuploads.json");
            string json = JsonConvert.SerializeObject(uploads, Formatting.Indented);
            File.WriteAllText(uploadsFilePath, json);
        }
        private void showMenuItem_Click(object sender, EventArgs e)
        {
            ShowForm();
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowSettings();
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            // Set first so the FormClosing raised by Application.Exit isn't cancelled. Hiding the
            // icon takes it out of the tray right away.
            isExiting = true;
            notifyIcon1.Visible = false;
            Application.Exit();
        }
        /// <summary>
        /// Marshals onto the UI thread, so tray clicks and window messages can both call it.
        /// </summary>
        private void ShowForm()
        {
            this.Invoke(new Action(() =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.BringToFront();
            }));
        }
        /// <summary>
        /// Restores the window when NativeMethods.WM_SHOWME arrives, then passes every message,
        /// that one included, to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_SHOWME)
            {
                ShowForm();
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// After OK, every watcher is disposed and LoadSettings rebuilds them from settings.json.
        /// Cancel leaves the watchers untouched.
        /// </summary>
        private void ShowSettings()
        {
            this.Invoke(new Action(() =>
            {
                SettingsForm settingsForm = new SettingsForm();

                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    foreach (FileSystemWatcher watcher in watchers)

                    {
                        watcher.Dispose();

                    }
                    watchers.Clear();
                    LoadSettings();

                }

            }));
        }

        /// <summary>
        /// Invoke lets worker-thread upload code call this. The balloon is requested for 1000 ms.
        /// </summary>
        private void ShowBalloonTip(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            this.Invoke(new Action(() =>
            {
            
                notifyIcon1.ShowBalloonTip(1000, title, text, icon);
            }));
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            CancelUpload();
        }


        /// <summary>
        /// Cancels the shared source, stopping every upload that is using its token. The next
        /// UploadFile call replaces the source.
        /// </summary>
        private void CancelUpload()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Disposes the designer components, which include the tray icon and its menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the Cancel button starts disabled and the window is fixed at 306 by
        /// 110. The tray icon is visible from the start, with its six-item menu wired to the
        /// handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelSpeed = new System.Windows.Forms.Label();
            this.labelPercentage = new System.Windows.Forms.Label();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.previousUploadsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loginToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cancelButton = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(225, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // labelSpeed
            // 
            this.labelSpeed.AutoSize = true;
            this.labelSpeed.Location = new System.Drawing.Point(12, 49);
            this.labelSpeed.Name = "labelSpeed";
            this.labelSpeed.Size = new System.Drawing.Size(127, 13);
            this.labelSpeed.TabIndex = 1;
            this.labelSpeed.Text = "Upload speed: 0.00 KB/s";
            // 
            // labelPercentage
            // 
            this.labelPercentage.AutoSize = true;
            this.labelPercentage.Location = new System.Drawing.Point(243, 22);
            this.labelPercentage.Name = "labelPercentage";
            this.labelPercentage.Size = new System.Drawing.Size(21, 13);
            this.labelPercentage.TabIndex = 2;
            this.labelPercentage.Text = "0%";
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Upload App";
            this.notifyIcon1.Visible = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showMenuItem,
            this.settingsToolStripMenuItem,
            this.previousUploadsToolStripMenuItem,
            this.checkForUpdatesToolStripMenuItem,
            this.loginToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(166, 136);
            // 
            // showMenuItem
            // 
            this.showMenuItem.Name = "showMenuItem";
            this.showMenuItem.Size = new System.Drawing.Size(165, 22);
            this.showMenuItem.Text = "Show";
            this.showMenuItem.Click += new System.EventHandler(this.showMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.settingsToolStripMenuItem.Text = "Settings";
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // previousUploadsToolStripMenuItem
            // 
            this.previousUploadsToolStripMenuItem.Name = "previousUploadsToolStripMenuItem";
            this.previousUploadsToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.previousUploadsToolStripMenuItem.Text = "Previous Uploads";
            this.previousUploadsToolStripMenuItem.Click += new System.EventHandler(this.previousUploadsToolStripMenuItem_Click);
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.checkForUpdatesToolStripMenuItem.Text = "Open Updater";
            this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
            // 
            // loginToolStripMenuItem
            // 
            this.loginToolStripMenuItem.Name = "loginToolStripMenuItem";
            this.loginToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.loginToolStripMenuItem.Text = "Log in";
            this.loginToolStripMenuItem.Click += new System.EventHandler(this.loginToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Enabled = false;
            this.cancelButton.Location = new System.Drawing.Point(203, 44);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(290, 71);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.labelPercentage);
            this.Controls.Add(this.labelSpeed);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(306, 110);
            this.MinimumSize = new System.Drawing.Size(306, 110);
            this.Name = "Form1";
            this.Text = "Upload Progress";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
