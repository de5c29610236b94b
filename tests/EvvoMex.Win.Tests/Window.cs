using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using EvvoMex.Win;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoMex.Win.Tests
{
    /// <summary>
    /// Runs the main window on a thread of its own with a message loop, as the program does,
    /// and runs a test's steps on that loop once the start is done.
    /// </summary>
    static class Window
    {
        public static string NewBaseFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "evvomex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Points the program's publisher API and CDN at this machine.
        /// </summary>
        public static void PointServersAt(int port)
        {
            Environment.SetEnvironmentVariable("EVVOMEX_ADMIN_URL", $"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("EVVOMEX_CDN_URL", $"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// A port on this machine that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static readonly Control loop = StartLoop();

        /// <summary>
        /// Windows Forms under Mono keeps posting awaited work to the first thread that ran a
        /// message loop, so every window of the tests lives on one such thread.
        /// </summary>
        private static Control StartLoop()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        /// <summary>
        /// Starts the window as Program.Main does and runs the steps once its start is done;
        /// answer stands for the user's yes or no, and is also handed what the window tells.
        /// </summary>
        public static void Run(string basePath, Func<MainForm, Task> steps, Func<string, bool> answer = null, params string[] args)
        {
            EvvoMex.Shared.Helpers.args = args;
            answer = answer ?? (question => false);
            var done = new TaskCompletionSource<bool>();
            loop.BeginInvoke(new Action(() =>
            {
                var form = new MainForm(basePath) { Ask = answer, Inform = message => answer(message) };
                form.Shown += async (s, e) =>
                {
                    try
                    {
                        await form.Started;
                        await steps(form);
                        done.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        done.SetException(ex);
                    }
                    finally
                    {
                        if (!form.IsDisposed)
                            form.Close();
                    }
                };
                form.Show();
            }));
            if (!done.Task.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The window's steps did not finish.");
        }
    }
}
