/*
 * Keeps a single running instance by way of a named pipe. Each start first tries for 500 ms to
 * connect as a client; if an instance answers, it writes its file path, or an empty line, and
 * exits. Otherwise it opens Form1 with the path. Once the form has loaded, a background thread
 * serves the pipe for the life of the process. A non-empty line goes to form.HandleFileUpload and
 * an empty one reaches the form as WM_SHOWME on the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace FileUploaderApp
{
    static class Program
    {
        private const string PipeName = "FileUploaderApp";

        [STAThread]
        static void Main(string[] args)
        {
            // Made absolute here because the running instance that may receive it has its own
            // current directory.
            string filePath = args.Length > 0 ? Path.GetFullPath(args[0]) : "";
            try
            {
                // A second start hands its file, or an empty line to show the window, to the running instance.
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Throws TimeoutException when no instance is listening, which falls through
                    // to starting this one.
                    client.Connect(500);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.WriteLine(filePath);
                    }
                    // Disposing the writer has flushed the line, so this start can exit.
                    return;
                }
            }
            catch (TimeoutException)
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 form = new Form1 { FilePath = filePath };
            // Listening begins at Load, when the form's handle exists, so Invoke and form.Handle
            // in Listen can be used.
            form.Load += (sender, e) => new Thread(() => Listen(form)) { IsBackground = true }.Start();
            Application.Run(form);
        }

        private static void Listen(Form1 form)
        {
            // The next server is made before one is closed: a start that connects meanwhile waits for it, and isn't lost.
            var next = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
            while (true)
            {
                using (var server = next)
                {
                    server.WaitForConnection();
                    next = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                    // One line is read per connection; anything after it is dropped.
                    string line = new StreamReader(server).ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Called on this listener thread, not the UI thread.
                        form.HandleFileUpload(line);
                    }
                    else
                    {
                        form.Invoke(new Action(() =>
                        {
                            Message m = Message.Create(form.Handle, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                            // The message goes straight to the form's window procedure during
                            // Invoke, not through the message queue.
                            form.WindowTarget.OnMessage(ref m);
                        }));
                    }
                }
            }
        }
    }
}
