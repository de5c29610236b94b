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

        public static void Run(string basePath, Func<MainForm, Task> steps)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                var form = new MainForm(basePath);
                form.Shown += async (s, e) =>
                {
                    try
                    {
                        await form.Started;
                        await steps(form);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The window did not close.");
            if (error != null)
                throw new Exception("The window's steps failed.", error);
        }
    }
}
