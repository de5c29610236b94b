/*
 * Keeps a local copy of a published manual in step with a remote content server and renders it as
 * static HTML pages. A caller constructs it on an existing folder, runs AcquirePubID so that
 * AppManager names the remote file list, and calls Initialize to load the saved settings JSON and
 * draw the first page. GetDelta fetches the current list, compares it with the stored Entry and
 * refreshes the search index; ProcessDelta then applies that delta to disk, downloads files, bumps
 * the revision, saves settings and redraws the HTML. Settings, newFilesList and showSyncFlags are
 * shared between the download steps and the HTML builders, which mark newly downloaded content. A
 * separate path checks the published application version, downloads an update zip and hands
 * control to an external updater.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoMex.Shared.V2
{
    public class SyncManager
    {
        /// <summary>
        /// Root directory passed to the constructor; the constructor requires it to already exist.
        /// </summary>
        private string basePath;
        /// <summary>
        /// Set by Initialize to the settings.json file inside the system subfolder of basePath.
        /// </summary>
        private string settingsPath;
        /// <summary>
        /// Set by Initialize from basePath alone; GenerateHtml ensures this directory exists before
        /// writing pages.
        /// </summary>
        private string documentsFolderPath;
        /// <summary>
        /// Created lazily by SetClient and reused for every content-server request, with CdnUrl as
        /// its base address.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Becomes true in ProcessDelta when a non-retry pass deleted or downloaded anything;
        /// nothing in this class sets it back, so "new" markers keep showing for the life of this
        /// instance.
        /// </summary>
        private bool showSyncFlags;

        //Updater
        private string TempPathToUpdateApp = Path.Combine(Path.GetTempPath(), "FolderPublish");

        /// <summary>
        /// Content-server root, taken from an environment variable when one is set and otherwise
        /// from the built-in default; CdnUrl appends the manual subfolder to it.
        /// </summary>
        private string _CdnUrl = Environment.GetEnvironmentVariable("EVVOMEX_CDN_URL") ?? "https://gardatec.azureedge.net/brarivel/pub/";
        /// <summary>
        /// Admin service root used only by AcquirePubID, also overridable through an environment
        /// variable.
        /// </summary>
        private string AdminUrl = Environment.GetEnvironmentVariable("EVVOMEX_ADMIN_URL") ?? "https://iaatocdn.gardatec.com/";
        private string session_id = Guid.NewGuid().ToString();

        //actual folder name where fom are
        private string documentsFolderName = "FOM";
        /// <summary>
        /// Subfolder of basePath that holds settings.json, both generated HTML pages and the
        /// extracted deps folder.
        /// </summary>
        private string settingsFolder = "system";
        /// <summary>
        /// IDs of the files stored by the latest DownloadEntries run; that method clears it first,
        /// and GenerateHtml, HasNewContent and lista_rows_docs read it to mark new content.
        /// </summary>
        private List<Guid> newFilesList = new List<Guid>();

        /// <summary>
        /// Page template shared by the index and search pages: GenerateDefaultHtmlStruct fills
        /// {{content}} and {{versioninfo}}. Its script toggles nested lists on clicks inside #root
        /// and opens the dialog whose id is "d-" plus a button's data-docid, matching the markup
        /// lista_rows_docs emits. The relative deps/ links resolve because SaveHtml writes the page
        /// into the system folder and extracts the deps archive into system/deps.
        /// </summary>
        private string html = "<!DOCTYPE html>\r\n<html>\r\n    <head>\r\n        <meta charset=\"utf-8\">\r\n        <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\r\n        <title>BRARIVEL - FOM</title>\r\n        <meta name=\"description\" content=\"\">\r\n        <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n        <link rel=\"stylesheet\" href=\"deps/jquery-ui.min.css\"/>\r\n        <link rel=\"stylesheet\" href=\"deps/fonts/rubik.css\" />\r\n        <style>\r\n            html {\r\n                position: relative;\r\n                min-height: 100%; \r\n            }\r\n            .ui-widget, body {\r\n                font-family: Rubik, 'sans-serif';\r\n            }\r\n            body {\r\n                margin:0 0 20px 0;\r\n                padding:0;\r\n            }\r\n            footer {\r\n                position: absolute;\r\n                right: 0;\r\n                bottom: 0;\r\n                height: 20px;\r\n                overflow:hidden;\r\n                float:right;\r\n                background-color:white;\r\n                text-align: right;\r\n                font-size: x-small;\r\n                padding: 0 4px 0 4px;\r\n            }\r\n            h1{\r\n                font-size:36pt;\r\n                background-color:transparent;\r\n                margin:10px 0 0 0;\r\n                font-weight: normal !important;\r\n            }\r\n            h2{\r\n                font-size:20pt;\r\n                background-color:transparent;\r\n                margin-left: 20px;\r\n                color: rgba(4, 113, 180, 0.9); \r\n                padding:0;\r\n            }\r\n            ul {\r\n                list-style: none;\r\n                padding: 0;\r\n                padding-left:20px;\r\n            }\r\n            li {\r\n                background-color: rgba(240, 240, 240, 0.8);             \r\n                padding: 4px 0 4px 16px;           \r\n            }\r\n            .alt{\r\n                background-color: rgba(143, 184, 224, 0.5); /* 50% space blue */\r\n            }\r\n            a {  \r\n                color: #232c39;\r\n                  font-weight: bolder;\r\n                  text-decoration: none;\r\n            }\r\n            .logo {\r\n                width: 80px;\r\n            }\r\n            .folder {\r\n                color: #E3E3E3;\r\n                background-color: #0069b4;\r\n                display:block;\r\n                width: 100%;                \r\n                padding: 4px 0 4px 16px;\r\n                margin-left:-16px;\r\n                font-weight: bold !important;\r\n            }\r\n            .folder:hover {\r\n                cursor: pointer;\r\n            }\r\n            #root {\r\n                margin-right: 20px;\r\n            }\r\n            .nfo {\r\n                float:right;\r\n                margin-right: 4px;\r\n            }\r\n            #header {\r\n                width: 100%;\r\n                margin:0;\r\n                background:white;\r\n                color: #232d39; /* deep blue */\r\n                text-align: center;\r\n            }\r\n            .topImage {\r\n                \r\n                max-height:200px;\r\n            }\r\n            .headerImage{\r\n                background:white;\r\n                margin: auto; \r\n                width:auto;\r\n                text-align: center;\r\n            }\r\n            .new, .newf{\r\n                position: relative;\r\n            }\r\n            .new::before {\r\n                content: '';\r\n                position: absolute;\r\n                top: 0;\r\n                left: 0;\r\n                border-color: transparent;\r\n                border-style: solid;\r\n            }\r\n\r\n            .newf::before {\r\n                content: '';\r\n                position: absolute;\r\n                top: 4px;\r\n                left: 0;\r\n                border-color: transparent;\r\n                border-style: solid;\r\n            }\r\n\r\n            .new::before,\r\n            .newf::before  {\r\n                \r\n                border-width: 0.6em;\r\n                border-left-color: #d22;\r\n                border-top-color: #d22;\r\n            }\r\n            .summary .folder{\r\n                background-color: #e89750; /*orange*/\r\n                color:  #ffffff;\r\n            }\r\n            .rowtable {\r\n                width:100%;\r\n            }\r\n            .rowtable td {\r\n                font-weight: lighter !important;\r\n            }\r\n            .datecol {\r\n                width: 86px;\r\n                text-align: right;\r\n            }\r\n            .lang {\r\n                background-color: #232d39;\r\n                color: white !important;\r\n                text-align: center;\r\n                text-decoration: none;\r\n                display: inline-block;\r\n                border-radius: 5px;\r\n                text-transform: uppercase;\r\n                font-weight: lighter;\r\n                margin: 2px;\r\n                padding: 0.4em 0.4rem;\r\n                border-radius: 1rem;\r\n                box-shadow: 2px 3px 0px -1px rgba(0, 0, 0, 0.2);\r\n                font-size: 0.9rem;\r\n            }\r\n            .tdLang{\r\n                  width:20px;\r\n            }\r\n            .lang:hover, .lang:active {\r\n                background-color: #0069b4;\r\n                color: #FFFFFF !important;\r\n            }\r\n            .fileSubtitle {\r\n                font-size: x-small;\r\n                margin-top: 3px;\r\n                margin-bottom: 0;\r\n                padding: 0;              \r\n            }\r\n            .langlist {\r\n                margin-bottom: 20px;\r\n            }\r\n            .seealso {\r\n                display: flex;\r\n                flex-flow: column;\r\n            }\r\n            .seealso a {\r\n                padding: 4px;\r\n            }\r\n            .seealso > a:hover {\r\n              color: #0069b4;\r\n            }\r\n            .ui-widget-overlay {\r\n                background-color: #000;\r\n                opacity: 0.6 !important;\r\n            }\r\n            .ui-widget-header {\r\n                border: none;\r\n                background: transparent;\r\n            }\r\n            .ui-icon-closethick{\r\n                background-image: none!important;\r\n            }\r\n            .ui-dialog-titlebar-close {\r\n                text-indent: 0;\r\n                color:transparent;\r\n                width: 22px!important;;\r\n                background:none;\r\n                border:none;\r\n            }\r\n            .ui-dialog-titlebar-close:hover {\r\n                color:transparent;\r\n                background:none;\r\n                border:none;\r\n            }\r\n            .ui-button:before {\r\n                content:'\\00a0\\00d7';\r\n                color: black;\r\n                font-size: x-large;\r\n                display:inline-block;\r\n            }\r\n            .dialogcontent h3 {\r\n                text-align: center;\r\n                color: #232d39; /* deep blue */\r\n            }\r\n            .dialogcontent h3, .dialogcontent h4 {\r\n                margin-top: 0;\r\n                margin-bottom: 15px;\r\n                font-weight: initial !important;\r\n            }        \r\n            .dialogcontent > div > h4 {\r\n                font-weight: lighter !important;\r\n            }    \r\n            .dialogcontent > div {\r\n                font-weight: lighter !important;\r\n                border-top: 3px solid rgba(103, 117, 145,0.25);\r\n                padding: 5px;\r\n            }        \r\n            .dialogcontent > div:last-child {\r\n                box-shadow: none !important;\r\n            }\r\n            p.buttonLang {\r\n                padding: 0px 6px !important;\r\n            }\r\n            .buttonLang:hover {\r\n                cursor:  pointer;\r\n            }\r\n            .buttonLang.lang:hover {\r\n                background-color: #0069b4 !important;\r\n                color: #ffffff !important;\r\n            }\r\n        </style>\r\n    </head>\r\n    <body>\r\n        <div class=\"headerImage\">\r\n              <img class=\"topImage\" src=\"deps/header.png\" />\r\n        </div>\r\n        <table id=\"header\">\r\n            <tr>\r\n                <td>\r\n                    <h1>Field Operations Manual</h1>\r\n                </td>\r\n            </tr>\r\n        </table>\r\n        \r\n{{content}}\r\n<footer>\r\n{{versioninfo}}\r\n</footer>\r\n<script src=\"deps/jquery-3.6.0.min.js\"></script>\r\n<script src=\"deps/jquery-ui.min.js\"></script>\r\n<script>\r\n\r\n$('#root').on('click','.liOpen',function(e){\r\n    $(this).find('>ul').slideToggle();\r\n    e.stopPropagation();\r\n});\r\nvar activeDialog;\r\n$('#root').on('click','.buttonLang',function(e){\r\n    var id = $(this).data('docid');\r\n    id = '#d-' + id;\r\n    activeDialog = $(id).dialog({\r\n        \r\n        width: 600,\r\n        modal: true,\r\n        open: function() {\r\n            $(this).parent().focus();\r\n        }\r\n    });\r\n    e.stopPropagation();\r\n});\r\n$('body').on('click','.ui-widget-overlay',function(){\r\nactiveDialog.dialog('close');\r\n});\r\n$('#root').on('click','li',function(e){\r\n    e.stopPropagation();\r\n});\r\n</script>\r\n\r\n    </body>\r\n</html>\r\n";

        /// <summary>
        /// Persisted sync state; Initialize loads it and SaveSettings writes it back as JSON.
        /// </summary>
        public Settings Settings { get; private set; }
        /// <summary>
        /// Publisher descriptor filled by AcquirePubID. Its id picks the file-list and index file
        /// names, and GetOSVersion drives the update checks, so those calls need AcquirePubID to
        /// have succeeded first.
        /// </summary>
        public AppSyncManager AppManager { get; private set; }
        public IndexManager Indexer { get; }

        #region Public Fields

        /// <summary>
        /// Used as the HttpClient base address, so relative names resolve under this folder: with a
        /// root ending in "/", "FileData7.json" becomes root + "FOM/FileData7.json". The trailing
        /// slash keeps the FOM segment when the names are combined.
        /// </summary>
        public string CdnUrl => _CdnUrl + "FOM/";

        #endregion Public Fields

        /// <summary>
        /// Only validates and stores the path; Initialize must run before settings, paths or HTML
        /// are available.
        /// </summary>
        public SyncManager(string basePath)
        {
            // A null path and a path to a directory that does not exist are both rejected with the
            // same ArgumentException.
            if (basePath == null || !LocalStorage.DirectoryExists(basePath))
            {
                throw new ArgumentException("Invalid base path");
            }

            this.basePath = basePath;
            this.Indexer = new IndexManager();
        }

        /// <summary>
        /// The steps run in order: compute paths, hand them to LocalStorage, ensure the system
        /// folder exists, load or create settings, then render the index page.
        /// </summary>
        public async Task Initialize()
        {
            settingsPath = LocalStorage.CombinePath(basePath, settingsFolder, "settings.json");
            documentsFolderPath = LocalStorage.CombinePath(basePath);

            // Passes the base, documents and system folder paths to LocalStorage; SaveHtml later
            // builds the deps location from LocalStorage.BasePath.
            LocalStorage.SetDocumentFolderPath(basePath, documentsFolderPath, LocalStorage.CombinePath(basePath, settingsFolder));
            // The system folder must exist before settings.json is read here or created by
            // SaveSettings.
            LocalStorage.EnsureDirectoryExists(new DirectoryInfo(LocalStorage.CombinePath(basePath, settingsFolder)));

            // A missing or unreadable settings file gives null, so a fresh Settings object is used
            // instead; only settings loaded from disk get AddEntryProperties.
            Settings = await LocalStorage.GetDataFromPath<Settings>(settingsPath, "Settings");
            if (Settings != null)
            {
                Settings.AddEntryProperties();
            }
            else
            {
                Settings = new Settings();
            }

            // Entry is null on a first run, so GenerateHtml tries to fetch the file list; if that
            // fails, the page is written with empty content.
            await GenerateHtml();
        }

        #region nuevo

        /// <summary>
        /// Deletes every local file whose Downloaded flag is set, then drops the Entry. Nothing is
        /// saved here, so the caller must call SaveSettings to persist the reset. With Entry null,
        /// IsFirstRun turns true when Revision is also 0, and GenerateFolderHierarchy fetches a new
        /// list the next time HTML is built.
        /// </summary>
        public void ResetSettings()
        {
            // ToList takes a snapshot of the downloaded files before any deletion starts.
            foreach (var f in this.Settings.Entry.Files.Where(o => o.Downloaded).ToList())
            {
                LocalStorage.DeleteFile(f);
            }
            this.Settings.Entry = null;
        }

        /// <summary>
        /// Serializes the whole Settings object as indented JSON and overwrites settings.json,
        /// since Create mode truncates an existing file. SettingsSaved is raised only after the
        /// stream is closed, and any I/O or serialization error reaches the caller.
        /// </summary>
        public async Task SaveSettings()
        {
            try
            {
                string content = JsonConvert.SerializeObject(Settings, Formatting.Indented);
                using (Stream fs = await LocalStorage.GetFileStreamAsync(settingsPath, FileStreamMode.Create))
                {
                    await Helpers.WriteStringToStream(fs, content);
                }
                OnSettingsSaved();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public event EventHandler SettingsSaved;

        /// <summary>
        /// Raised after each successful save unless SuspendEvents is set.
        /// </summary>
        private void OnSettingsSaved()
        {
            if (SuspendEvents)
            {
                return;
            }
            SettingsSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// While true, it silences SettingsSaved and both kinds of FileDownloadProgress;
        /// TrackException still fires.
        /// </summary>
        public bool SuspendEvents { get; set; }

        //download entire entry again
        public async Task<EntryDelta> GetDelta(CancellationToken cancellationToken)
        {
            // GetDelta fetches the full remote file list; failure after the retries reaches the
            // caller as an exception. It then diffs the list against the stored Entry and
            // refreshes the search index, and any failure in that part returns null instead, so
            // callers must handle both outcomes.
            SyncModels newEntryModel;
            try
            {
                newEntryModel = await GetNewEntrySetting();
            }
            catch (Exception e)
            {
                throw e;
            }

            try
            {
                var delta = await EntryDelta.CreateNew(Settings.Entry, newEntryModel);
                // The index is downloaded again whenever files are to be added or removed;
                // otherwise DownloadIndexFiles skips it if the zip and segments.gen are already
                // present.
                delta.IndexDownloaded = await DownloadIndexFiles(delta.DownloadList.Any() || delta.DeleteList.Any());

                return delta;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes two attempts, swallowing each error, before throwing a message for the user. The
        /// name comes from the publisher id, so an id of 7 requests "FileData7.json"; a null
        /// AppManager fails before the first attempt.
        /// </summary>
        private async Task<SyncModels> GetNewEntrySetting()
        {
            string fileName = "FileData" + AppManager.id + ".json";
            var counter = 0;
            while (counter < 2)
            {
                try
                {
                    return SyncModels.GetNewFromStream(await GetDataFromClient(fileName));
                }
                catch (Exception)
                {
                }
                counter++;
            }

            throw new Exception("An error ocurred while getting the document list. Please make sure you have an active internet connection and try again.");
        }

        /// <summary>
        /// ProcessDelta renames changed folders, deletes removed files, adopts the new model, saves
        /// and downloads, then removes stray files. The finally block bumps the revision, saves and
        /// redraws the HTML even when a step throws. With retry set, the model already adopted on
        /// an earlier pass is kept and only the given download list is fetched again. It returns
        /// the files that failed to download.
        /// </summary>
        public async Task<List<DocumentFile>> ProcessDelta(EntryDelta delta, bool retry, CancellationToken token, bool processDownload = true)
        {
            var failedList = new List<DocumentFile>();
            try
            {
                // Every rename is attempted even after one fails; any failure then aborts before
                // files are deleted, though the finally block still runs.
                bool hasRename = true;
                foreach (var s in delta.ChangeFolders)
                {
                    // Renamed folders are matched by MetaFolderID and moved from the old path to
                    // the new model's path; a folder absent from the new model is left alone.
                    var f = delta.NewModel.Folders.FirstOrDefault(o => o.MetaFolderID == s.MetaFolderID);
                    if (f != null)
                    {
                        var result = await LocalStorage.RenameFolder(s.Path, f.Path);
                        if (hasRename && !result)
                        {
                            hasRename = false;
                        }
                    }
                }

                if (!hasRename)
                {
                    throw new IOException("A folder of the manual could not be renamed.");
                }

                foreach (var f in delta.DeleteList)
                {
                    LocalStorage.DeleteFile(f);
                }

                // On a retry the new model was already merged on the first pass, so merging it
                // again is skipped.
                if (!retry)
                {
                    Settings.RefreshByNewEntry(delta.NewModel);
                }

                // With processDownload false, nothing is saved or downloaded here, but cleanup and
                // the finally block still run.
                if (processDownload)
                {
                    // Saving before the downloads keeps the new entry on disk even if the batch is
                    // cancelled or fails part way.
                    await SaveSettings();
                    failedList = await DownloadEntries(delta.DownloadList, token);
                }
                // Only runs when every step above succeeded; it hands LocalStorage the expected
                // path of each file in the current entry.
                await DoFolderCleanup();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The revision goes up once per non-retry pass that changed anything, for example
                // from 3 to 4, and this also turns on the "new" markers.
                if (!retry && (delta.DeleteList.Any() || delta.DownloadList.Any()))
                {
                    showSyncFlags = true;
                    Settings.Revision++;
                }

                // This second save persists the revision and the Downloaded flags set by
                // DownloadEntries; the HTML is then redrawn from the updated state.
                await SaveSettings();
                await GenerateHtml();
            }
            return failedList;
        }

        /// <summary>
        /// Builds the destination path of each file in the entry and passes the list to
        /// LocalStorage.FolderCleanup.
        /// </summary>
        private async Task DoFolderCleanup()
        {
            await LocalStorage.FolderCleanup(Settings.Entry.Files.Select(e => LocalStorage.GetDestFilePath(e)).ToList());
        }

        /// <summary>
        /// DownloadEntries fetches files one at a time, streaming each in 80 KB chunks and
        /// reporting progress after every chunk. Cancellation stops the whole batch; a file
        /// cancelled part way is deleted and is not counted as failed. A failed file is removed
        /// from the totals: with files of 100 and 50 bytes (total 150), if the second fails after
        /// 20 bytes, the downloaded count drops back by 20 and the total becomes 100.
        /// </summary>
        public async Task<List<DocumentFile>> DownloadEntries(List<DocumentFile> documents, CancellationToken token)
        {
            // A file with no known size adds 0, so the batch total can be lower than the bytes
            // actually received.
            long batchSize = documents.Sum(o => o.FileSize.GetValueOrDefault());
            int filesDownloaded = 0;
            double batchBytesDownloaded = 0;

            // Clearing here means only files from the latest run are marked new in the HTML.
            newFilesList.Clear();

            var failedList = new List<DocumentFile>();

            foreach (DocumentFile doc in documents)
            {
                // Checked before each file; files never started because of cancellation are
                // neither downloaded nor listed as failed.
                if (token.IsCancellationRequested)
                {
                    break;
                }
                double totalRead = 0;
                try
                {
                    // Each file is requested by its internal name relative to CdnUrl.
                    using (Stream stream = await GetDataFromClient(doc.InternalFileName()))
                    {
                        //we will copy from stream to stream
                        byte[] buffer = new byte[81920];
                        // Set when cancellation arrives mid-file, so the partial file can be
                        // removed once its stream is closed.
                        bool downloadAborted = false;
                        using (Stream outStream = await LocalStorage.GetFileStreamAsync(doc))
                        {
                            int bytesRead;
                            // The loop ends on a zero-byte read, so progress is also reported once
                            // for that final empty read.
                            do
                            {
                                if (token.IsCancellationRequested)
                                {
                                    downloadAborted = true;
                                    break;
                                }

                                // try to read
                                bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                                // Only the bytes actually read are written, so a short last chunk
                                // does not copy stale buffer contents.
                                await outStream.WriteAsync(buffer, 0, bytesRead);
                                totalRead += bytesRead;

                                batchBytesDownloaded += bytesRead;
                                OnFileDownloadProgress(documents.Count, filesDownloaded, batchSize, batchBytesDownloaded, doc.VisualFileName(), doc.FileSize.GetValueOrDefault(), totalRead, failedList.Count);
                            } while (bytesRead > 0);
                        }

                        // Placed outside the output using block, so the stream is already closed
                        // when the partial file is deleted; the break then ends the batch.
                        if (downloadAborted)
                        {
                            LocalStorage.DeleteFile(doc);
                            break;
                        }

                        // A completed file is recorded as new, counted and flagged Downloaded; the
                        // flag reaches disk with the next SaveSettings.
                        newFilesList.Add(doc.DocumentFileID);
                        filesDownloaded++;
                        doc.Downloaded = true;
                        OnFileDownloadProgress(documents.Count, filesDownloaded, Interlocked.Read(ref batchSize), batchBytesDownloaded, doc.VisualFileName(),
                            doc.FileSize.GetValueOrDefault(), totalRead, failedList.Count);
                    }
                }
                catch (Exception e)
                {
                    // Errors are reported through TrackException and the loop moves on to the next
                    // file; the failed file's partial bytes are removed from the running totals.
                    OnTrackException(e);
                    failedList.Add(doc);
                    batchBytesDownloaded -= totalRead;
                    batchSize -= doc.FileSize.GetValueOrDefault();
                    OnFileDownloadProgress(documents.Count, filesDownloaded, Interlocked.Read(ref batchSize), batchBytesDownloaded, doc.VisualFileName(),
                           doc.FileSize.GetValueOrDefault(), totalRead, failedList.Count);
                }
            }
            return failedList;
        }

        /// <summary>
        /// Reports download errors as non-terminating; SuspendEvents does not silence it.
        /// </summary>
        public event UnhandledExceptionEventHandler TrackException;

        private void OnTrackException(Exception ex)
        {
            TrackException?.Invoke(this, new UnhandledExceptionEventArgs(ex, false));
        }

        /// <summary>
        /// Shared by per-file batch progress and single-zip progress, which use different
        /// DownloadProgressEventArgs constructors.
        /// </summary>
        public event DownloadProgressDelegate FileDownloadProgress;

        public void OnFileDownloadProgress(int totalFiles, int totalFilesDownloaded, double totalBatchSize, double totalBatchDownloaded,
              string currentFileName, double currentFileSize, double currentFileDownloaded, int failedCount)
        {
            if (SuspendEvents)
            {
                return;
            }

            FileDownloadProgress?.Invoke(this, new DownloadProgressEventArgs(totalFiles, totalFilesDownloaded, totalBatchSize, totalBatchDownloaded,
                 currentFileName, currentFileSize, currentFileDownloaded, failedCount));
        }

        /// <summary>
        /// Used by GetZipAndExtractToDirectory for the index and update archives, which report only
        /// a label, a total and a downloaded count.
        /// </summary>
        public void OnZipFileDownloadProgress(string fileName, double totalSize, double downloadedSize)
        {
            if (SuspendEvents)
            {
                return;
            }

            FileDownloadProgress?.Invoke(this, new DownloadProgressEventArgs(fileName, totalSize, downloadedSize));
        }

        /// <summary>
        /// The client and its base address are fixed on first use; later calls reuse the same
        /// instance.
        /// </summary>
        private void SetClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(CdnUrl);
            }
        }

        /// <summary>
        /// Returns the whole response so the caller can check the status code and read
        /// Content-Length.
        /// </summary>
        private async Task<HttpResponseMessage> GetClientResponse(string fileName)
        {
            SetClient();
            return await httpClient.GetAsync(fileName);
        }

        /// <summary>
        /// HttpClient.GetStreamAsync throws on a non-success status, so failures surface in the
        /// callers' catch blocks.
        /// </summary>
        private async Task<Stream> GetDataFromClient(string fileName)
        {
            SetClient();
            return await httpClient.GetStreamAsync(fileName);
        }

        /// <summary>
        /// Makes up to three attempts, each with a new client, a 5 second timeout and the admin
        /// base address. It fetches a fixed publisher record as JSON and stores it as AppManager.
        /// Failures are written to the console, and after three of them it returns false with
        /// AppManager left as it was.
        /// </summary>
        public async Task<bool> AcquirePubID()
        {
            var contador = 0;
            while (contador < 3)
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    client.BaseAddress = new Uri(AdminUrl);
                    try
                    {
                        string appID = "2";

                        var jsondata = await client.GetStringAsync("api/publisher/" + appID);

                        var manager = JsonConvert.DeserializeObject<AppSyncManager>(jsondata);
                        this.AppManager = manager;

                        return true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Connectivity to CDN admin failed");
                        Console.WriteLine(e);
                    }
                }
                contador++;
            }

            return false;
        }

        private async Task<bool> DownloadIndexFiles(bool documentsChanged)
        {
            // With a publisher id of 7 the archive is "FileData7-Index.zip", stored in
            // IndexManager.IndexPath and extracted there.
            string fileName = "FileData" + AppManager.id + "-Index.zip";
            var path = System.IO.Path.Combine(IndexManager.IndexPath, fileName);
            // The download is skipped only when nothing changed, the zip exists and segments.gen
            // also exists, which shows the archive was extracted.
            if (!documentsChanged && System.IO.File.Exists(path) && System.IO.File.Exists(Path.Combine(IndexManager.IndexPath, "segments.gen")))
            {
                return true;
            }

            return await GetZipAndExtractToDirectory(fileName, path, IndexManager.IndexPath, "Search index");
        }

        public bool CheckUpdateAppVersion()
        {
            if (AppManager.GetOSVersion == null)
            {
                return false;
            }
            Version AppVersion = Version.Parse(AppManager.GetOSVersion.Version);
            Version LocalVersion = Assembly.GetExecutingAssembly().GetName().Version;

            return AppVersion > LocalVersion;
        }

        /// <summary>
        /// Downloads the update archive named by GetOSVersion into the temporary update folder and
        /// extracts it there; everything else in that folder is deleted first.
        /// </summary>
        public async Task<bool> DownloadUpdater()
        {
            string path = Path.Combine(TempPathToUpdateApp, AppManager.GetOSVersion.ZipFileName);
            string fileName = AppManager.GetOSVersion.ZipFileName;
            return await GetZipAndExtractToDirectory(fileName, path, TempPathToUpdateApp, "Application update", true);
        }

        /// <summary>
        /// Launches the extracted updater without waiting for it, then invokes closeApp so the
        /// running program exits. Spaces in basePath become '#' so it passes as one unquoted
        /// argument, turning "C:\My Docs" into "C:\My#Docs". Any exception, or a missing updater or
        /// application file, returns false without closing.
        /// </summary>
        public bool ExecuteUpdater(Action closeApp)
        {
            try
            {
                string exeName = Assembly.GetExecutingAssembly().ManifestModule.Name;

                string executor = Path.Combine(TempPathToUpdateApp, "publishWin", "FOMUpdater.exe");
                string arguments = $"{exeName} \"{TempPathToUpdateApp}\" {basePath.Replace(" ", "#")}";

                var UpdaterDownloaded = CheckForExecuteAppUpdater(executor, Path.Combine(TempPathToUpdateApp, exeName));
                if (!UpdaterDownloaded)
                {
                    return false;
                }
                ExecuteProcess(executor, arguments);
                closeApp.Invoke();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both the updater executable and the new copy of the running module must be present in
        /// the temporary folder.
        /// </summary>
        private bool CheckForExecuteAppUpdater(string UpdaterPath, string appTempPath)
        {
            var updaterDownload = File.Exists(UpdaterPath);
            if (!updaterDownload)
            {
                return false;
            }
            //validate if update app was download
            var appDownload = File.Exists(appTempPath);
            if (!appDownload)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetZipAndExtractToDirectory makes two attempts to download the archive to
        /// destZipFilePath with progress, then empties destDirPath apart from the archive and
        /// extracts it. Errors in an attempt are swallowed; the finally block counts every attempt,
        /// and false is returned after two failures.
        /// </summary>
        private async Task<bool> GetZipAndExtractToDirectory(string sourcefileName, string destZipFilePath, string destDirPath, string progressFileName, bool hasExecFiles = false)
        {
            LocalStorage.EnsureDirectoryExists(new DirectoryInfo(destDirPath));
            var contador = 0;
            while (contador < 2)
            {
                try
                {
                    using (var response = await GetClientResponse(sourcefileName))
                    {
                        response.EnsureSuccessStatusCode();
                        double totalLength = 0;
                        // Content-Length is looked up case-insensitively; when it is missing or
                        // unparsable, totalLength stays 0 and progress reports a total of 0.
                        var headers = response.Content.Headers.FirstOrDefault(h => h.Key.Equals("Content-Length", StringComparison.CurrentCultureIgnoreCase));
                        if (headers.Value != null)
                        {
                            double.TryParse(headers.Value.First(), out totalLength);
                        }

                        using (var stZip = await response.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[81920];
                            // Counts received bytes as an int, so progress values beyond
                            // int.MaxValue cannot be shown.
                            int totalBytesRead = 0;
                            using (FileStream fs = new FileStream(destZipFilePath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                int bytesRead;
                                do
                                {
                                    bytesRead = await stZip.ReadAsync(buffer, 0, buffer.Length);
                                    totalBytesRead += bytesRead;
                                    await fs.WriteAsync(buffer, 0, bytesRead);

                                    OnZipFileDownloadProgress(progressFileName, totalLength, totalBytesRead);
                                } while (bytesRead > 0);
                            }
                        }

                        // Clearing first removes stale content from earlier extractions and lets
                        // ExtractToDirectory succeed, since that overload throws if a target file
                        // already exists.
                        var subDirectories = Directory.GetDirectories(destDirPath);
                        foreach (var subDir in subDirectories)
                        {
                            Directory.Delete(subDir, true);
                        }

                        foreach (var filePath in Directory.GetFiles(destDirPath, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Keeps the archive just written by matching on its file name; both
                            // callers place it directly in destDirPath under that name.
                            if (!filePath.EndsWith(sourcefileName, StringComparison.CurrentCulture))
                            {
                                File.Delete(filePath);
                            }
                        }

                        ZipFile.ExtractToDirectory(destZipFilePath, destDirPath);

                        return true;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    contador++;
                }
            }

            return false;
        }

        /// <summary>
        /// UseShellExecute follows execFileMac, no console window is shown, and a working directory
        /// is set only when given. ExecuteUpdater uses the defaults, so the child process starts
        /// without the shell and is not awaited.
        /// </summary>
        private static void ExecuteProcess(string fileNameOrCommand, string arguments, bool execFileMac = false, string workingDirectory = "", bool waitForExit = false)
        {
            var p = new Process();
            p.StartInfo.UseShellExecute = execFileMac;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = fileNameOrCommand;
            p.StartInfo.Arguments = arguments;
            if (workingDirectory != "")
            {
                p.StartInfo.WorkingDirectory = workingDirectory;
            }
            p.Start();
            if (waitForExit)
            {
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Fetches the file list first when no entry is stored; if that fails, it returns null and
        /// the page is rendered empty. The root is the first folder without a parent reference.
        /// </summary>
        public async Task<FOMFolder> GenerateFolderHierarchy()
        {
            if (this.Settings.Entry == null)
            {
                try
                {
                    this.Settings.Entry = await GetNewEntrySetting();
                }
                catch (Exception)
                {
                    return null;
                }
            }

            //top folder = folders that have MetaFolderRef property  null
            MetaFolder topFolder = this.Settings.Entry.Folders.FirstOrDefault(f => f.MetaFolderRef == null);
            return CreateAddChildFolders(topFolder);
        }

        /// <summary>
        /// Builds the tree depth-first: documents are sorted by PrincipalTitle and child folders by
        /// Title before recursing into each child.
        /// </summary>
        private FOMFolder CreateAddChildFolders(MetaFolder parentFolder)
        {
            var fomFolder = new FOMFolder()
            {
                Name = parentFolder.Title
            };
            fomFolder.Documents = this.Settings.Entry.Documents.Where(d => d.FolderRef == parentFolder.MetaFolderID).OrderBy(d => d.PrincipalTitle).ToList();

            //child folders
            var childFolders = this.Settings.Entry.Folders.Where(f => f.MetaFolderRef == parentFolder.MetaFolderID).OrderBy(f => f.Title);
            foreach (var childfolder in childFolders)
            {
                var childFomFolder = CreateAddChildFolders(childfolder);
                fomFolder.SubFolders.Add(childFomFolder);
            }
            return fomFolder;
        }

        public string DocumentsFolderPath => documentsFolderPath;

        /// <summary>
        /// True only when no revision has been applied and no entry is stored, as before the first
        /// sync or after ResetSettings on a never-synced instance.
        /// </summary>
        public bool IsFirstRun => Settings.Revision == 0 && Settings.Entry == null;

        /// <summary>
        /// Builds the folder tree, optionally prepends a change summary, wraps the markup in the
        /// template and writes system/IAATOFOM.html, extracting deps beside it.
        /// </summary>
        public async Task GenerateHtml()
        {
            FOMFolder rootfolder = await GenerateFolderHierarchy();

            if (showSyncFlags)
            {
                // Adds one summary entry per downloaded file, using that file's MetaDocumentObj.
                var changedFiles = Settings.Entry.Files?.Where(o => newFilesList.Any(f => f == o.DocumentFileID)).ToList();
                if (changedFiles.Count > 0)
                {
                    var newFolder = new FOMFolder { Name = "Summary of changes", Summary = true };
                    newFolder.Documents.AddRange(changedFiles.Select(d => d.MetaDocumentObj));
                    // Inserting at index 0 puts the summary first; GenerateFolder styles it with
                    // the summary class and a scrolling height limit.
                    rootfolder.SubFolders.Insert(0, newFolder);
                }
            }
            LocalStorage.EnsureDirectoryExists(new DirectoryInfo(documentsFolderPath));
            string generatedHtml = GenerateDefaultHtmlStruct(GenerateFolder(rootfolder, true));
            SaveHtml(GetHtmlPath(), generatedHtml);
        }

        /// <summary>
        /// Writes the search or filter result page to IAATOFOMFilter.html, listing only the entry
        /// files whose IDs are given. When isSearch is set, files in firstLanguageRef come first,
        /// then the rest by ascending LanguageRef: with 3 as first language, refs 1, 3, 2, 3 come
        /// out as 3, 3, 1, 2. Otherwise files keep the entry's order.
        /// </summary>
        public void GenerateFilterHtml(List<Guid> filesIds, bool isSearch = false, int firstLanguageRef = 1)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<h2>Search Result</h2>");
            sb.AppendLine("<ul>");
            var lstFiles = Settings.Entry.Files.Where(f => filesIds.Contains(f.DocumentFileID));
            if (isSearch)
            {
                lstFiles = lstFiles.OrderByDescending(i => i.LanguageRef == firstLanguageRef).ThenBy(i => i.LanguageRef);
            }
            lstFiles = lstFiles.ToList();
            bool alt = false;
            foreach (var d in lstFiles)
            {
                // Alternate rows get the alt class for striping.
                string altClass = alt ? "alt" : "";

                // td flags
                string langClass = "<td class=\"tdLang\"><a class=\"lang\" href=\"" + GetDocPathLink(d) + "\">" + d.LanguageShort + "</a></td>";
                // The subtitle drops a leading manual folder prefix, so "FOM\Safety\Boats" shows
                // as "Safety\Boats" when the separator is a backslash.
                string shownFolderPath = d.FolderPath;
                string documentsFolderPrefix = documentsFolderName + Path.DirectorySeparatorChar;
                if (shownFolderPath.StartsWith(documentsFolderPrefix))
                {
                    shownFolderPath = shownFolderPath.Remove(0, documentsFolderPrefix.Length);
                }

                string tittleClass = "<td><a href=\"" + GetDocPathLink(d) + "\">" + d.MyTitleOrDefault + "</a><br><p class=\"fileSubtitle\">" + shownFolderPath + "</p></td>";
                // The short date pattern follows the current culture.
                string dateClass = $"<td class=\"datecol\">{ d.LastModifiedUtc:d}</td>";
                string finalString = "<tr>" + langClass + tittleClass + dateClass + "</tr>";
                sb.AppendLine("<li class=\"" + altClass + "\"><table class=\"rowtable\">" + finalString + "</table></li>");
                alt = !alt;
            }
            sb.AppendLine("</ul>");
            string generatedHtml = GenerateDefaultHtmlStruct(sb.ToString());
            SaveHtml(GetHtmlFilterPath(), generatedHtml);
        }

        public string GetHtmlPath()
        {
            return LocalStorage.CombinePath(basePath, settingsFolder, "IAATOFOM.html");
        }

        public string GetHtmlFilterPath()
        {
            return LocalStorage.CombinePath(basePath, settingsFolder, "IAATOFOMFilter.html");
        }

        /// <summary>
        /// Returns an empty string when no file in the entry has that ID.
        /// </summary>
        public string GetDocumentPathByID(Guid documentFileID)
        {
            DocumentFile document = Settings.Entry.Files.FirstOrDefault(o => o.DocumentFileID == documentFileID);

            if (document != null)
            {
                return LocalStorage.GetDestFilePath(document);
            }
            return ""; // document not found.
        }

        /// <summary>
        /// GenerateFolder renders recursively. The root becomes the ul with id "root" that the page
        /// script listens on; other folders become an li with a folder label and a hidden nested
        /// list. Subfolders come before documents.
        /// </summary>
        private string GenerateFolder(FOMFolder dir, bool isRoot)
        {
            // A null tree, such as when the file list could not be fetched, gives empty page
            // content.
            if (dir == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            if (isRoot)
            {
                sb.AppendLine("<ul id=\"root\">");
            }
            else
            {
                var liCssClass = "";
                // Summary wins over the new-content marker. Any non-empty folder also gets liOpen
                // so clicks toggle it, e.g. a filled summary becomes "summary liOpen".
                if (dir.Summary)
                {
                    liCssClass = "summary";
                }
                else if (showSyncFlags && HasNewContent(dir))
                {
                    liCssClass = "newf";
                }

                if (dir.SubFolders.Count > 0 || dir.Documents.Count > 0)
                {
                    liCssClass += " liOpen";
                }

                var summarizeClass = dir.Summary ? "max-height: 500px; overflow:auto;" : "";
                sb.AppendLine("<li class=\"" + liCssClass + "\"><span class=\"folder\">" + dir.Name + "</span><ul style=\"display:none;" + summarizeClass + "\">");
            }

            foreach (var subdir in dir.SubFolders)
            {
                sb.AppendLine(GenerateFolder(subdir, false));
            }
            // The StringBuilder is passed by reference so document rows and their dialogs are
            // appended into this folder's list.
            lista_rows_docs(dir.Documents, ref sb, dir.Summary);

            if (isRoot)
            {
                sb.AppendLine("</ul>");
            }
            else
            {
                sb.AppendLine("</ul></li>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns false while Revision is 0. Otherwise it is true when any document in this folder
        /// or any folder below has a file in newFilesList.
        /// </summary>
        private bool HasNewContent(FOMFolder f)
        {
            if (Settings.Revision == 0)
            {
                return false;
            }

            if (f.Documents.Any(e => e.Files.Any(a => newFilesList.Any(o => o == a.DocumentFileID))))
            {
                return true;
            }

            foreach (var item in f.SubFolders)
            {
                if (HasNewContent(item))
                {
                    return true;
                }
            }

            return false;
        }

        private string GenerateDefaultHtmlStruct(string str)
        {
            AssemblyName name = GetType().Assembly.GetName();
            var copyright = GetType().Assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true).FirstOrDefault() as AssemblyCopyrightAttribute;

            return html.Replace("{{content}}", str)
                       .Replace("{{versioninfo}}", string.Format("FOM Sync v{0}. Powered by <a href=\"http://www.gardatec.com\">GardaTec</a>. {1}.", name.Version, copyright.Copyright));
        }

        /// <summary>
        /// Copies the embedded deps archive to the given file in 16 KB chunks through a memory
        /// buffer.
        /// </summary>
        private void WriteDepZipToFile(string filename)
        {
            //deps
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = "EvvoMex.Win.Resources.deps.zip";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // Buffer size
                byte[] buffer = new byte[16384];

                using (MemoryStream ms = new MemoryStream())
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }

                    System.IO.File.WriteAllBytes(filename, ms.ToArray());
                }
            }
        }

        /// <summary>
        /// SaveHtml writes the page, then extracts the embedded deps archive into the system
        /// folder's deps directory, overwriting existing files, and deletes the temporary zip. Any
        /// failure is rethrown as an ApplicationException whose message asks the user to check
        /// write permissions.
        /// </summary>
        private void SaveHtml(string path, string content)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                LocalStorage.EnsureDirectoryExists(info.Directory);

                //html
                System.IO.File.WriteAllText(path, content);

                var zipFilePath = System.IO.Path.GetTempFileName();
                //deps stuff
                WriteDepZipToFile(zipFilePath);

                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(zipFilePath, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Each entry keeps its relative path under deps, and its directory is
                        // created before extraction.
                        var depFilePath = System.IO.Path.Combine(LocalStorage.CombinePath(LocalStorage.BasePath, settingsFolder, "deps"), entry.FullName);
                        var depDirectoryPath = System.IO.Path.GetDirectoryName(depFilePath);

                        if (!System.IO.Directory.Exists(depDirectoryPath))
                        {
                            System.IO.Directory.CreateDirectory(depDirectoryPath);
                        }

                        // Entries with an empty Name are directory entries; only their folders are
                        // created.
                        if (entry.Name != "")
                        {
                            entry.ExtractToFile(depFilePath, true);
                        }
                    }
                }

                System.IO.File.Delete(zipFilePath);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Cannot generate content. Please make sure you have permissions to write to the system folder. Details: " + e.Message);
            }
        }

        /// <summary>
        /// The link carries the file ID rather than a file path, an ID GetDocumentPathByID can
        /// resolve, e.g. "MyProt:\" followed by the GUID where the separator is a backslash.
        /// </summary>
        private string GetDocPathLink(DocumentFile f)
        {
            return string.Format("MyProt:{0}{1}", Path.DirectorySeparatorChar, f.DocumentFileID);
        }

        /// <summary>
        /// Emits one row per document, linked to its default file. Documents with several files,
        /// see-also links or a brief also get a "+" button and a hidden dialog. The dialogs are
        /// collected separately and appended after all rows. Rows alternate the alt class, and a
        /// row is marked new when flags are on, the folder is not the summary and its default file
        /// was downloaded in the last run.
        /// </summary>
        private void lista_rows_docs(List<MetaDocument> lstDocuments, ref StringBuilder sb, bool dirSummary)
        {
            bool alt = false;
            StringBuilder htmlBuilder = new StringBuilder();
            foreach (MetaDocument d in lstDocuments)
            {
                var fPrincipal = d.GetDefaultDocument();
                List<string> classes = new List<string>();
                if (alt)
                {
                    classes.Add("alt");
                }

                if (showSyncFlags && !dirSummary && newFilesList.Any(f => f == fPrincipal.DocumentFileID))
                {
                    classes.Add("new");
                }

                string popupButton = "";

                if (d.Files.Count > 1 || d.SeeAlsoDocuments.Count > 0 || !string.IsNullOrWhiteSpace(d.Brief))
                {
                    // The button's data-docid and the dialog id "d-" plus the same MetaDocumentID
                    // must match for the page script to open the right dialog.
                    popupButton = string.Format(@"<p data-docid=""{0}"" class=""buttonLang lang"" style=""padding: 3px 10px; margin-left: 10px;"">+</p>", d.MetaDocumentID);
                    htmlBuilder.AppendLine(string.Format(@"<div id=""d-{0}"" class=""dialog"" style=""display:none;""><div class=""dialogcontent"">", d.MetaDocumentID));
                    htmlBuilder.AppendLine("<h3>" + d.PrincipalTitle + "</h3>");
                    if (!string.IsNullOrWhiteSpace(d.Brief))
                    {
                        htmlBuilder.AppendLine("<h4>Brief</h4><p>");
                        // Each line of the brief is followed by a <br /> so its line breaks show
                        // in HTML.
                        using (System.IO.StringReader reader = new System.IO.StringReader(d.Brief))
                        {
                            string readString;
                            while ((readString = reader.ReadLine()) != null)
                            {
                                htmlBuilder.Append(readString).Append("<br />");
                            }
                        }
                        htmlBuilder.AppendLine("</p>");
                    }

                    //language div
                    if (d.Files.Count > 1)
                    {
                        htmlBuilder.AppendLine("<div class=\"langlist\"><h4>Translations</h4>");
                        // Translations are ordered by the language index from Settings.
                        foreach (var sitem in d.Files.OrderBy(l => Settings.GetLangIndex(l.LanguageRef)))
                        {
                            htmlBuilder.AppendLine("<a class=\"lang\" href=\"" + GetDocPathLink(sitem) + "\">" + sitem.LanguageShort + "</a>");
                        }
                        htmlBuilder.AppendLine("</div>");
                    }

                    //See Also
                    if (d.SeeAlsoDocuments.Count > 0)
                    {
                        htmlBuilder.AppendLine("<div class=\"seealso\"><h4>See Also</h4>");
                        foreach (var sitem in d.SeeAlsoDocuments.OrderBy(l => l.PrincipalTitle))
                        {
                            htmlBuilder.AppendLine("<a href=\"" + GetDocPathLink(sitem.GetDefaultDocument()) + "\">" + sitem.PrincipalTitle + "</a>");
                        }
                        htmlBuilder.AppendLine("</div>");
                    }

                    htmlBuilder.AppendLine("</div></div>");
                }

                string tittleClass = $"<tr><td><a href=\"{GetDocPathLink(fPrincipal)}\">{d.PrincipalTitle}</a>{popupButton}</td><td class=\"datecol\">{fPrincipal.LastModifiedUtc:d}</td></tr>";

                sb.AppendLine("<li class=\"" + string.Join(" ", classes) + "\"><table class=\"rowtable\">" + tittleClass + "</table></li>");
                alt = !alt;
            }
            // The dialogs go into the same list as the rows, after all rows, and stay hidden until
            // opened.
            sb.AppendLine(htmlBuilder.ToString());
        }

        #endregion
    }
}
