/*
 * Hosts the manual in a browser and drives SyncManager from the window. On Load, StartAsync builds
 * the shared static Manager, shows the saved page and enables the tool bar, then asks the
 * publisher, offers an update and may sync. SyncAsync fetches and applies a delta, retrying failed
 * files while the user agrees, then redraws the page; reset, search and language changes also end
 * by handing a page path to ShowPage. Navigations to the MyProt scheme are caught and opened as
 * local files. Ask, Inform and OpenDocument are replaceable fields, so callers can capture what
 * the user would see.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using EvvoMex.Shared;
using EvvoMex.Shared.V2;

namespace EvvoMex.Win
{
    /// <summary>
    /// The main window: the generated manual page in a browser, a tool bar and a status bar.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Static so code outside the form, such as the tests, can reach it; StartAsync replaces it
        /// on each Load, and the tool bar handlers rely on Load having set it.
        /// </summary>
        public static SyncManager Manager;

        private const string PublisherUnreachable = "The publisher could not be reached. The saved manual is shown.";

        private readonly string basePath;
        /// <summary>
        /// A new source is made for each SyncAsync; the Cancel button is enabled only while a sync
        /// runs, and it cancels the current one.
        /// </summary>
        private CancellationTokenSource cancellation;

        /// <summary>
        /// Starts disabled and is enabled only after Manager.Initialize succeeds, so no button can
        /// reach Manager before then; after a failed Initialize it stays disabled.
        /// </summary>
        private readonly FlowLayoutPanel toolBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Enabled = false };
        internal readonly Button SyncButton = new Button { Text = "Sync", AutoSize = true };
        internal readonly Button CancelSyncButton = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        internal readonly Button ResetButton = new Button { Text = "Reset", AutoSize = true };
        internal readonly Button HomeButton = new Button { Text = "Home", AutoSize = true };
        internal readonly TextBox SearchBox = new TextBox { Width = 200 };
        internal readonly ComboBox SearchOption = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        internal readonly Button SearchButton = new Button { Text = "Search", AutoSize = true };
        internal readonly ComboBox LanguageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        internal readonly WebBrowser Browser = new WebBrowser { Dock = DockStyle.Fill };
        internal readonly ToolStripStatusLabel StatusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        internal readonly ToolStripProgressBar ProgressBar = new ToolStripProgressBar();

        /// <summary>
        /// Asks the user a yes or no question.
        /// </summary>
        internal Func<string, bool> Ask;

        /// <summary>
        /// Tells the user something.
        /// </summary>
        internal Action<string> Inform;

        /// <summary>
        /// Opens a local document with the system's default program.
        /// </summary>
        internal Action<string> OpenDocument = path => Process.Start(path);

        /// <summary>
        /// The start: settings loaded, the page shown, the publisher asked, the update offered
        /// and the first sync.
        /// </summary>
        internal Task Started { get; private set; }

        /// <param name="basePath">The folder that holds FOM/ and system/: the program's own.</param>
        public MainForm(string basePath)
        {
            this.basePath = basePath;
            Text = "Field Operations Manual";
            ClientSize = new Size(1024, 720);
            // Set here rather than in field initialisers because they use this form as the dialog
            // owner; a caller can replace either afterwards.
            Ask = question => MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo) == DialogResult.Yes;
            Inform = message => MessageBox.Show(this, message, Text);

            // In the order of IndexManager.SearchOptions: BY_NAME, BY_CONTENT, BY_BOTH.
            SearchOption.Items.AddRange(new object[] { "Name", "Content", "Name and content" });
            // Search passes SelectedIndex + 1 as the SearchOptions value, so this default of 2
            // searches name and content.
            SearchOption.SelectedIndex = 2;
            toolBar.Controls.AddRange(new Control[] { SyncButton, CancelSyncButton, ResetButton, HomeButton, SearchBox, SearchOption, SearchButton,
                new Label { Text = "Language:", AutoSize = true, Anchor = AnchorStyles.Left }, LanguageBox });
            var statusStrip = new StatusStrip();
            statusStrip.Items.AddRange(new ToolStripItem[] { StatusLabel, ProgressBar });
            // Browser is added first so that, once the tool bar docks at the top and the status
            // strip at the bottom, its Fill takes only the space left between them.
            Controls.Add(Browser);
            Controls.Add(toolBar);
            Controls.Add(statusStrip);

            // Started keeps the start task so it can be awaited from outside; it is null until
            // Load fires.
            Load += async (s, e) => await (Started = StartAsync());
            SyncButton.Click += async (s, e) => await SyncAsync();
            CancelSyncButton.Click += (s, e) => cancellation.Cancel();
            ResetButton.Click += async (s, e) => await ResetAsync();
            HomeButton.Click += (s, e) => ShowPage(Manager.GetHtmlPath());
            SearchButton.Click += (s, e) => Search();
            SearchBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Search(); };
            // FillLanguages also fires this when it sets SelectedItem; ChooseLanguage returns
            // early for null or for the language already first, so refilling the box does not
            // rewrite the page.
            LanguageBox.SelectedIndexChanged += async (s, e) => await ChooseLanguage(LanguageBox.SelectedItem as MetaLanguage);
            Browser.Navigating += OnBrowserNavigating;
        }

        private async Task StartAsync()
        {
            // A new manager on each start; download progress goes to the status bar, and the
            // exceptions it reports are only written to the console.
            Manager = new SyncManager(basePath);
            Manager.FileDownloadProgress += OnFileDownloadProgress;
            Manager.TrackException += (s, e) => Console.WriteLine(e.ExceptionObject);
            try
            {
                // If Initialize fails, the message is shown and the start stops with no page shown
                // and the tool bar still disabled.
                await Manager.Initialize();
            }
            catch (Exception e)
            {
                Inform(e.Message);
                return;
            }
            ShowPage(Manager.GetHtmlPath());
            FillLanguages();
            toolBar.Enabled = true;

            // Without the publisher the saved page stays usable; no update is offered and no first
            // sync runs.
            if (!await Manager.AcquirePubID())
            {
                StatusLabel.Text = PublisherUnreachable;
                return;
            }

            if (Manager.CheckUpdateAppVersion() && Ask("A new version of the program is available. Update now?"))
            {
                // Close is handed to ExecuteUpdater; only when both the download and the launch
                // return true does the start end here, and any false falls through to the message
                // and the program carries on.
                if (await Manager.DownloadUpdater() && Manager.ExecuteUpdater(Close))
                {
                    return;
                }
                Inform("The update could not be installed. The program goes on with this version.");
            }

            StatusLabel.Text = "Ready.";
            // A first run, or Helpers.ForceSync, syncs at once; otherwise syncs start only from
            // the button.
            if (Manager.IsFirstRun || Helpers.ForceSync)
            {
                await SyncAsync();
            }
        }

        /// <summary>
        /// Brings the local manual in step with the publication, offering to retry failed files.
        /// </summary>
        internal async Task SyncAsync()
        {
            // SetSyncing runs before the try and is undone in finally, so every return below
            // re-enables Sync and Reset and disables Cancel.
            SetSyncing(true);
            cancellation = new CancellationTokenSource();
            try
            {
                // When Manager has no AppManager, AcquirePubID is called first, and a false result
                // ends the sync with the offline message.
                if (Manager.AppManager == null && !await Manager.AcquirePubID())
                {
                    StatusLabel.Text = PublisherUnreachable;
                    return;
                }

                EntryDelta delta;
                try
                {
                    // Errors while fetching the delta end the sync with their message in the
                    // status bar; a null delta ends it with a generic retry hint.
                    delta = await Manager.GetDelta(cancellation.Token);
                }
                catch (Exception e)
                {
                    StatusLabel.Text = e.Message;
                    return;
                }

                if (delta == null)
                {
                    StatusLabel.Text = "The sync failed. Please try again.";
                    return;
                }

                // The files ProcessDelta returns are wrapped so Failed and FailedList can be read.
                // On each retry only the failed files stay in DownloadList and true is passed in
                // place of false: if 3 files fail, the user is asked about 3; if 1 of them fails
                // again, about 1; a no ends the loop.
                var result = new DeltaProcessingCompleteEventArgs((await Manager.ProcessDelta(delta, false, cancellation.Token)).ToArray());
                while (result.Failed && Ask($"{result.FailedList.Length} files could not be downloaded. Retry them?"))
                {
                    delta.DownloadList = result.FailedList.ToList();
                    result = new DeltaProcessingCompleteEventArgs((await Manager.ProcessDelta(delta, true, cancellation.Token)).ToArray());
                }

                // Cancellation is checked first, so a cancelled sync says so even when files also
                // failed. The language box and page are refreshed on all three outcomes, but not
                // after the early returns above.
                StatusLabel.Text = cancellation.IsCancellationRequested ? "The sync was cancelled."
                    : result.Failed ? $"{result.FailedList.Length} files could not be downloaded."
                    : "The manual is up to date.";
                FillLanguages();
                ShowPage(Manager.GetHtmlPath());
            }
            catch (Exception e)
            {
                // Any other error, including one from ProcessDelta, only lands in the status bar;
                // finally still resets the buttons.
                StatusLabel.Text = e.Message;
            }
            finally
            {
                SetSyncing(false);
            }
        }

        internal async Task ResetAsync()
        {
            if (!Ask("Delete the downloaded manual and download it again?"))
            {
                return;
            }

            // Settings are reset only when a document list exists but saved either way; a failed
            // save stops before the sync.
            if (Manager.Settings.Entry != null)
            {
                Manager.ResetSettings();
            }
            try
            {
                await Manager.SaveSettings();
            }
            catch (Exception e)
            {
                Inform(e.Message);
                return;
            }
            await SyncAsync();
        }

        /// <summary>
        /// Follows the page's document links (MyProt:{separator}{DocumentFileID}) to the local
        /// file; other links navigate as usual.
        /// </summary>
        internal void OnBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Uri lower-cases the scheme, so the comparison ignores case; any other scheme is left
            // to navigate as usual.
            if (!e.Url.Scheme.Equals("MyProt", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Navigation is cancelled before the lookup, so even an unknown id never reaches the
            // browser.
            e.Cancel = true;
            // For MyProt:\{id} the text after the colon is \{id}, and trimming slashes of either
            // kind leaves the id. An unparsable id stays Guid.Empty and is looked up as such.
            Guid.TryParse(e.Url.OriginalString.Substring(e.Url.Scheme.Length + 1).Trim('/', '\\'), out Guid id);
            string path = Manager.GetDocumentPathByID(id);
            // An empty path means no file has that id; a path with no file on disk means the file
            // is listed but not yet downloaded.
            if (path == "")
            {
                Inform("The document was not found.");
            }
            else if (!File.Exists(path))
            {
                Inform("The document has not been downloaded yet. Please sync.");
            }
            else
            {
                OpenDocument(path);
            }
        }

        internal void Search()
        {
            List<Guid> ids;
            try
            {
                // Errors from the search, such as invalid terms, are shown and stop here.
                ids = IndexManager.Search(SearchBox.Text, (IndexManager.SearchOptions)(SearchOption.SelectedIndex + 1));
            }
            catch (Exception e)
            {
                Inform(e.Message);
                return;
            }

            // A null result, or no document list, means there is nothing to search yet.
            if (ids == null || Manager.Settings.Entry == null)
            {
                Inform("There is no search index yet. Please sync first.");
                return;
            }

            var firstLanguage = Manager.Settings.MyLanguagesOrden.FirstOrDefault();
            // Results are written for the user's first language, or for language 1 when the list
            // is empty.
            Manager.GenerateFilterHtml(ids, true, firstLanguage?.MetaLanguageID ?? 1);
            ShowPage(Manager.GetHtmlFilterPath());
        }

        private void FillLanguages()
        {
            var entry = Manager.Settings.Entry;
            if (entry == null)
            {
                return;
            }

            // The box is refilled from the current entry, and the entry's own MetaLanguage with
            // the first preferred ID is selected; with no preferred language nothing matches and
            // no item is selected.
            LanguageBox.Items.Clear();
            LanguageBox.Items.AddRange(entry.Languages.ToArray());
            var first = Manager.Settings.MyLanguagesOrden.FirstOrDefault();
            LanguageBox.SelectedItem = entry.Languages.FirstOrDefault(l => l.MetaLanguageID == first?.MetaLanguageID);
        }

        /// <summary>
        /// Makes the language the user's first and writes the page anew with its files.
        /// </summary>
        internal async Task ChooseLanguage(MetaLanguage language)
        {
            var order = Manager.Settings.MyLanguagesOrden;
            if (language == null || order.FirstOrDefault()?.MetaLanguageID == language.MetaLanguageID)
            {
                return;
            }

            // Removing by ID before inserting keeps one entry per language: [en, es] with es
            // chosen becomes [es, en], and a language not yet listed is simply added in front.
            order.RemoveAll(l => l.MetaLanguageID == language.MetaLanguageID);
            order.Insert(0, language);
            try
            {
                // Settings are saved before the page is regenerated; on failure the message is
                // shown and the browser keeps the page it had.
                await Manager.SaveSettings();
                await Manager.GenerateHtml();
            }
            catch (Exception e)
            {
                Inform(e.Message);
                return;
            }
            ShowPage(Manager.GetHtmlPath());
        }

        private void SetSyncing(bool syncing)
        {
            // Called at the start and end of each sync, so both leave an empty, non-scrolling bar.
            SyncButton.Enabled = ResetButton.Enabled = !syncing;
            CancelSyncButton.Enabled = syncing;
            ProgressBar.Style = ProgressBarStyle.Blocks;
            ProgressBar.Value = 0;
        }

        private void OnFileDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            StatusLabel.Text = e.StatusText;
            // An indeterminate report switches to a scrolling bar and leaves Value as it was.
            ProgressBar.Style = e.ProgressIndeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            if (!e.ProgressIndeterminate)
            {
                ProgressBar.Value = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// The page last handed to the browser.
        /// </summary>
        internal string ShownPage { get; private set; }

        internal void ShowPage(string path)
        {
            // Recorded before Navigate so the requested page can be checked without waiting for
            // the browser to load it.
            ShownPage = path;
            Browser.Navigate(path);
        }
    }
}
