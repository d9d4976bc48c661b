/*
 * Runs the built FileUploaderApp.exe under mono against the stub HTTP server, which a class
 * fixture starts once. Each test gets its own data folder through XDG_DATA_HOME and writes
 * settings.json there before starting the program. Results are checked through
 * previousuploads.json and by downloading each logged URL and comparing bytes. Forms opened in
 * this process run on one STA thread fed by a queue, and private fields are reached by reflection.
 * The program's named pipe serves both to hand files over and, with an empty line, to wait until
 * an instance is listening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace FileUploaderApp.Tests
{
    // Starts the stand-in in stubs/ for the tests and points the built program beside them at it.
    public class StubServer : IDisposable
    {
        /// <summary>
        /// Upload URLs are checked against this prefix, so the server address in the copied config
        /// must match it.
        /// </summary>
        public const string Url = "http://127.0.0.1:5099";
        /// <summary>
        /// Passed as --store, so tests can look on disk for anything the server received.
        /// </summary>
        public readonly string Store = ProgramTests.NewFolder();
        private readonly Process process;

        public StubServer()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The program reads FileUploaderApp.exe.config and this process reads the test config,
            // so copying makes both use the same server settings.
            File.Copy(Path.Combine(baseDir, "FileUploaderApp.Tests.dll.config"), Path.Combine(baseDir, "FileUploaderApp.exe.config"), true);
            // The relative path expects the test output five folders below the repository root and
            // the stubs built in Debug.
            string stub = Path.GetFullPath(Path.Combine(baseDir, "../../../../../stubs/bin/Debug/net10.0/Stubs.dll"));
            // The login tests rely on the password given here.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{stub}\" --urls {Url} --user demo --password secret --store \"{Store}\" --Logging:LogLevel:Default Warning") { UseShellExecute = false });
            using (var client = new HttpClient())
            {
                // Any answer counts, even an error status, since only a faulted request means the
                // server isn't up yet; after 30 s the wait gives up silently.
                ProgramTests.Poll(() => client.GetAsync(Url + "/own/login/test").ContinueWith(t => !t.IsFaulted).Result);
            }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    // Each test runs the built program (or its forms, in this process) with a data folder of its own.
    public class ProgramTests : IClassFixture<StubServer>, IDisposable
    {
        private readonly StubServer stub;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string dataHome = NewFolder();
        private readonly List<Process> started = new List<Process>();

        public ProgramTests(StubServer stub)
        {
            this.stub = stub;
            // Processes started afterwards inherit this; the tests expect the program's files in
            // the FileUploaderApp folder beneath it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            // A program left running would keep the pipe and take the next test's files as a
            // second start.
            foreach (Process process in started.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private string AppData => Path.Combine(dataHome, "FileUploaderApp");

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uploader-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// DoEvents keeps forms on the calling thread processing messages, so awaited continuations
        /// can run while waiting. The final check after 30 s is the result.
        /// </summary>
        public static bool Poll(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return done();
        }

        private static string MakeFile(string name, long size = 0)
        {
            string path = Path.Combine(NewFolder(), name);
            // The GUID makes each file's bytes unique, so a download match can't come from another
            // file.
            File.WriteAllText(path, name + Guid.NewGuid());
            if (size > 0)
            {
                using (FileStream stream = File.OpenWrite(path))
                {
                    // Extends the file with zeros to exactly size bytes; 200L * 1024 * 1024 + 1
                    // gives 209715201.
                    stream.SetLength(size);
                }
            }
            return path;
        }

        private void WriteSettings(Settings settings)
        {
            Directory.CreateDirectory(AppData);
            File.WriteAllText(Path.Combine(AppData, "settings.json"), JsonConvert.SerializeObject(settings));
        }

        private T ReadJson<T>(string name)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(AppData, name)));
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                // A missing or half-written file reads as nothing, so Poll simply tries again.
                return default(T);
            }
        }

        private List<UploadInfo> Uploads => ReadJson<List<UploadInfo>>("previousuploads.json") ?? new List<UploadInfo>();

        private Process StartApp(params string[] files)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileUploaderApp.exe");
            // Each file path is quoted on its own; the process is kept so Dispose can kill it.
            Process process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"" + string.Concat(files.Select(f => $" \"{f}\""))) { UseShellExecute = false });
            started.Add(process);
            return process;
        }

        // Waits until the running instance takes what a second start hands it; this one asks it to show its window.
        // The instance listens once it has loaded, so a file given at start has been dealt with or sent by then.
        private static void WaitForRunningInstance()
        {
            using (var client = new NamedPipeClientStream(".", "FileUploaderApp", PipeDirection.Out))
            {
                client.Connect(30000);
                using (var writer = new StreamWriter(client))
                {
                    writer.WriteLine();
                }
            }
        }

        private string WaitForUpload(string file)
        {
            string name = Path.GetFileName(file);
            // Single then also fails if the file was logged more than once.
            Assert.True(Poll(() => Uploads.Any(u => u.FileName == name)), name + " was not logged");
            string url = Uploads.Single(u => u.FileName == name).Url;
            using (var client = new WebClient())
            {
                // Fetches the logged URL and requires the server to return exactly the file's
                // bytes.
                Assert.Equal(File.ReadAllBytes(file), client.DownloadData(url));
            }
            return url;
        }

        // Mono's WinForms posts every await's continuation to the first thread that made a control, so all
        // the forms these tests open live on one thread.
        private static readonly BlockingCollection<Action> uiActions = StartUiThread();

        /// <summary>
        /// Drains the queue forever on one background STA thread, so it never keeps the test run
        /// alive.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var actions = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in actions.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return actions;
        }

        /// <summary>
        /// Blocks until the action has run on the UI thread, then rethrows any exception with its
        /// original stack, so assertion failures surface in the test.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                uiActions.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Looks only among the form's direct children by Name.
            return (T)form.Controls[name];
        }

        [Theory]
        [InlineData("cylebex.top", "own")]
        [InlineData("temp.sh", "tempsh")]
        [InlineData("dro.pm", "dropm")]
        [InlineData("catbox.moe", "catbox")]
        public void FileGivenAtStartIsUploadedToTheChosenServiceAndLogged(string service, string prefix)
        {
            WriteSettings(new Settings { ServiceOption = service });
            string file = MakeFile("report.txt");
            StartApp(file);
            // The prefix in each case is the stub path for that service, so the URL shows which
            // protocol was used.
            Assert.StartsWith($"{StubServer.Url}/{prefix}/", WaitForUpload(file));
        }

        [Theory]
        [InlineData("setup.exe", 0)]
        [InlineData("notes.doc", 0)]
        [InlineData("movie.bin", 200L * 1024 * 1024 + 1)]
        public void RefusedFileIsNotSent(string name, long size)
        {
            WriteSettings(new Settings { ServiceOption = "catbox.moe" });
            StartApp(MakeFile(name, size));
            // The refused file has been dealt with by now, so once the allowed one is logged a
            // refused upload would also have shown.
            WaitForRunningInstance();
            string allowed = MakeFile("allowed.txt");
            StartApp(allowed);
            WaitForUpload(allowed);
            Assert.DoesNotContain(Uploads, u => u.FileName == name);
            // Checks the server's store as well as the log, so a send that went unlogged also
            // fails.
            Assert.Empty(Directory.GetFiles(stub.Store, name, SearchOption.AllDirectories));
        }

        [Fact]
        public void SecondStartHandsItsFileToTheRunningInstance()
        {
            StartApp();
            WaitForRunningInstance();
            string[] files = { MakeFile("handed.txt"), MakeFile("handed at once.txt") };
            // ToList launches every second start before any is waited on, so the two handoffs can
            // reach the listener almost together.
            foreach (Process second in files.Select(file => StartApp(file)).ToList())
            {
                Assert.True(second.WaitForExit(10000), "the second start did not exit");
            }
            Array.ForEach(files, file => WaitForUpload(file));
        }

        [Fact]
        public void ProgressIsReportedAsTheBodyIsSent()
        {
            var sent = new List<HttpProgressEventArgs>();
            var handler = new ProgressMessageHandler(new HttpClientHandler());
            handler.HttpSendProgress += (sender, e) => sent.Add(e);
            using (var client = new HttpClient(handler))
            using (var content = new MultipartFormDataContent { { new ByteArrayContent(new byte[10000]), "file", "progress.bin" } })
            {
                Assert.True(client.PostAsync(StubServer.Url + "/tempsh/upload", content).Result.IsSuccessStatusCode);
                // Integer percentages; 5000 of 10000 bytes gives 50. They must arrive more than
                // twice, never go down, and end at 100.
                List<long> percentages = sent.Select(e => e.BytesTransferred * 100 / e.TotalBytes.Value).ToList();
                Assert.True(percentages.Count > 2);
                Assert.Equal(percentages.OrderBy(p => p), percentages);
                Assert.Equal(100, percentages.Last());

                // A body read from a stream that can't tell its length is sent with no total, and a request with no body goes through.
                sent.Clear();
                // CryptoStream can't report a length; its Base64 output of 7500 bytes is 7500 / 3
                // * 4 = 10000 bytes.
                client.PostAsync(StubServer.Url + "/tempsh/upload", new StreamContent(new CryptoStream(new MemoryStream(new byte[7500]), new ToBase64Transform(), CryptoStreamMode.Read))).Wait();
                Assert.Equal(10000, sent.Last().BytesTransferred);
                Assert.All(sent, e => Assert.Null(e.TotalBytes));
                Assert.True(client.GetAsync(StubServer.Url + "/own/login/test").Result.IsSuccessStatusCode);
            }
        }

        private static string XDoTool(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read before waiting so a full output pipe can't stall the process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void CancelStopsEveryUploadThatIsRunning()
        {
            // 100 MiB each keeps both uploads running long enough to click Cancel.
            string first = MakeFile("first.bin", 100L * 1024 * 1024), second = MakeFile("second.bin", 100L * 1024 * 1024);
            StartApp(first);
            WaitForRunningInstance();
            Assert.True(StartApp(second).WaitForExit(10000), "the second start did not exit");
            // Once the handed-over upload has begun beside the first, Cancel (at its place in the window) is clicked.
            Thread.Sleep(1000);
            string window = XDoTool("search --name \"^Upload Progress$\"").Split('\n')[0];
            // 280,59 is relative to the window, the place of Cancel in the layout this test
            // expects.
            XDoTool($"mousemove --window {window} 280 59 click 1");
            // Two windows titled Canceled, one for each running upload.
            Assert.True(Poll(() => XDoTool("search --name \"^Canceled$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length == 2));
            Assert.Empty(Uploads);
        }

        [Fact]
        public void FileCreatedInAWatchedSubfolderIsUploaded()
        {
            string folder = NewFolder();
            string subfolder = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
            WriteSettings(new Settings { FoldersToWatch = { folder }, IncludeSubfolders = true });
            StartApp();
            WaitForRunningInstance();
            string gone = Path.Combine(subfolder, "gone.txt");
            File.WriteAllText(gone, "deleted before its upload");
            // A file that vanishes before its upload must not stop the watcher; the later file
            // proves it still works.
            File.Delete(gone);
            string file = Path.Combine(subfolder, "new.txt");
            File.WriteAllText(file, "watched");
            WaitForUpload(file);
        }

        [Fact]
        public void OnlyWatchedFoldersThatNoLongerExistAreDropped()
        {
            string kept = NewFolder();
            WriteSettings(new Settings { FoldersToWatch = { kept, Path.Combine(kept, "gone") } });
            StartApp();
            // Waits until the program has rewritten settings.json with the folder that was never
            // created removed.
            Assert.True(Poll(() => ReadJson<Settings>("settings.json")?.FoldersToWatch.SequenceEqual(new[] { kept }) == true));

            // A watcher whose buffer overflowed lost some events, but its folder is still there to watch.
            OnUiThread(() =>
            {
                using (var form = new Form1())
                {
                    // Single asserts exactly one watcher, for the folder that still exists.
                    var watcher = ((List<FileSystemWatcher>)typeof(Form1).GetField("watchers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Single();
                    MethodInfo raiseError = typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance);
                    var overflow = new ErrorEventArgs(new InternalBufferOverflowException());
                    // Raised on another thread so a modal message box would block there and fail
                    // the 5 s wait, instead of hanging the UI thread.
                    Assert.True(Task.Run(() => raiseError.Invoke(watcher, new object[] { overflow })).Wait(5000), "a message was shown");
                }
            });
            Assert.Equal(new[] { kept }, ReadJson<Settings>("settings.json").FoldersToWatch);
        }

        [Fact]
        public void WhatTheSettingsDialogSavesIsWhatTheProgramUses()
        {
            string folder = NewFolder();
            OnUiThread(() =>
            {
                using (var form = new SettingsForm())
                {
                    // PerformClick only clicks a button that can be selected, which needs the form
                    // shown.
                    form.Show();
                    Find<ListBox>(form, "listBoxFolders").Items.Add(folder);
                    Find<ComboBox>(form, "comboBoxService").SelectedItem = "temp.sh";
                    // Writes settings.json in the same data folder the program started next reads.
                    Find<Button>(form, "buttonSave").PerformClick();
                }
            });
            StartApp();
            WaitForRunningInstance();
            string file = Path.Combine(folder, "watched.txt");
            File.WriteAllText(file, "watched");
            Assert.StartsWith(StubServer.Url + "/tempsh/", WaitForUpload(file));
        }

        [Fact]
        public void PreviousUploadsWindowListsWhatTheProgramLogged()
        {
            string file = MakeFile("listed.txt");
            StartApp(file);
            string url = WaitForUpload(file);
            OnUiThread(() =>
            {
                using (var form = new PreviousUploadsForm())
                {
                    form.Show();
                    DataGridView grid = Find<DataGridView>(form, "dataGridViewUploads");
                    // The data folder is fresh, so the grid holds exactly this one upload.
                    Assert.Equal(new[] { url }, grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells["Url"].Value));
                }
            });
        }

        private static void LogIn(string password, Func<LoginForm, bool> done)
        {
            using (var form = new LoginForm())
            {
                form.Show();
                Find<TextBox>(form, "textBoxUsername").Text = "demo";
                Find<TextBox>(form, "textBoxPassword").Text = password;
                Find<Button>(form, "buttonLogin").PerformClick();
                // Polling pumps messages so the click handler's awaited request can finish; the
                // status label becomes the failure message.
                Assert.True(Poll(() => done(form)), Find<Label>(form, "labelStatus").Text);
            }
        }

        [Fact]
        public void EmptyFieldOrWrongPasswordIsRefusedAndNothingIsSaved()
        {
            // An empty password is refused before any request; the wrong one gets a 401 from the
            // stub server.
            OnUiThread(() => LogIn("", form => Find<Label>(form, "labelStatus").Text.StartsWith("Enter a user name")));
            OnUiThread(() => LogIn("wrong", form => Find<Label>(form, "labelStatus").Text.StartsWith("Login refused")));
            Assert.False(LoginForm.IsLoggedIn);
            Assert.False(File.Exists(Path.Combine(AppData, "auth.json")));
        }

        [Fact]
        public void LoginIsSavedAndRestoredAtStartAndLogOutDeletesIt()
        {
            string authPath = Path.Combine(AppData, "auth.json");
            OnUiThread(() =>
            {
                LogIn("secret", form => form.DialogResult == DialogResult.OK);
                Assert.True(File.Exists(authPath));

                // As at a new start: no login in memory until Form1 restores it from auth.json.
                LoginForm.IsLoggedIn = false;
                // A new container drops the cookies from the login just made, so only auth.json
                // can supply them.
                LoginForm.CookieContainer = new CookieContainer();
                using (var form = new Form1())
                {
                    var menuItem = (ToolStripMenuItem)typeof(Form1).GetField("loginToolStripMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // Log Out appears once the login has been restored from auth.json.
                    Assert.True(Poll(() => menuItem.Text == "Log Out"));
                    menuItem.PerformClick();
                    Assert.False(File.Exists(authPath));
                    Assert.True(Poll(() => menuItem.Text == "Log In"));
                }
            });
        }
    }
}
