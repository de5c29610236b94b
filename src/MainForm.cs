using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

using EvvoMex.Shared.V2;

namespace EvvoMex.Win
{
    /// <summary>
    /// The main window: the generated manual page in a browser, with a status bar.
    /// </summary>
    public class MainForm : Form
    {
        public static SyncManager Manager;

        private readonly string basePath;
        internal readonly WebBrowser Browser = new WebBrowser { Dock = DockStyle.Fill };
        internal readonly ToolStripStatusLabel StatusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        internal readonly ToolStripProgressBar ProgressBar = new ToolStripProgressBar();

        /// <summary>
        /// The start: settings loaded, the page shown and the publisher asked.
        /// </summary>
        internal Task Started { get; private set; }

        /// <param name="basePath">The folder that holds FOM/ and system/: the program's own.</param>
        public MainForm(string basePath)
        {
            this.basePath = basePath;
            Text = "Field Operations Manual";
            ClientSize = new Size(1024, 720);

            var statusStrip = new StatusStrip();
            statusStrip.Items.AddRange(new ToolStripItem[] { StatusLabel, ProgressBar });
            Controls.Add(Browser);
            Controls.Add(statusStrip);

            Load += async (s, e) => await (Started = StartAsync());
        }

        private async Task StartAsync()
        {
            Manager = new SyncManager(basePath);
            await Manager.Initialize();
            ShowPage(Manager.GetHtmlPath());

            if (!await Manager.AcquirePubID())
            {
                StatusLabel.Text = "The publisher could not be reached. The saved manual is shown.";
                return;
            }

            StatusLabel.Text = "Ready.";
        }

        /// <summary>
        /// The page last handed to the browser.
        /// </summary>
        internal string ShownPage { get; private set; }

        internal void ShowPage(string path)
        {
            ShownPage = path;
            Browser.Navigate(path);
        }
    }
}
