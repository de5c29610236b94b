/*
 * Runs the window against a Publisher serving the sample publication, whose start-up sync
 * downloads every file under FOM by folder and document titles and writes the page and search
 * index. Each test then edits the publication's JSON or served files, calls Save so the server
 * serves the edit, and syncs or resets to check moves, deletions, new downloads, the status text
 * and the summary of changes. Failed downloads are retried through the answer callback, and
 * LocalStorage.OldFoldersMove is tested on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using EvvoMex.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvvoMex.Win.Tests
{
    public class SyncTests
    {
        static string Page(string basePath) => File.ReadAllText(Path.Combine(basePath, "system", "IAATOFOM.html"));

        /// <summary>
        /// Cuts the page from the heading "Summary of changes" up to just before the first
        /// "&lt;/ul&gt;&lt;/li&gt;" after it, so checks see only the changed documents; a page
        /// without the heading gives an empty string.
        /// </summary>
        static string Summary(string page)
        {
            int start = page.IndexOf("Summary of changes");
            return start < 0 ? "" : page.Substring(start, page.IndexOf("</ul></li>", start) - start);
        }

        [Fact]
        public void FirstSyncDownloadsAndSecondSyncMovesDeletesAndDownloadsChanges()
        {
            string basePath = Window.NewBaseFolder();
            // Local names follow FOM, then folder titles, then the document title, language and
            // .txt.
            string zodiac = Path.Combine(basePath, "FOM", "Operations", "Small Boats", "Zodiac Landings.en.txt");
            string wildlife = Path.Combine(basePath, "FOM", "Operations", "Wildlife Distances.en.txt");
            using (var publisher = new Publisher())
            {
                Window.Run(basePath, async form =>
                {
                    Assert.True(File.Exists(zodiac));
                    Assert.True(File.Exists(Path.Combine(basePath, "FOM", "Operations", "Small Boats", "Zodiac Landings.es.txt")));
                    Assert.True(File.Exists(Path.Combine(basePath, "FOM", "Reference", "Glossary.en.txt")));
                    Assert.Contains("Zodiac Landings", Page(basePath));
                    Assert.True(File.Exists(Path.Combine(basePath, "system", "Index", "segments.gen")));
                    // The sync done at the start has recorded revision 1.
                    Assert.Equal(1, MainForm.Manager.Settings.Revision);

                    // Unchanged documents are no longer served: downloading them again would fail.
                    File.Delete(publisher.FileName("Zodiac Landings"));
                    File.Delete(publisher.FileName("Zodiac Landings", "es"));
                    // Renaming the folder in the list should move the local folder instead of
                    // downloading its files, which the deleted served files would make fail.
                    publisher.Publication["Folders"].Single(f => (string)f["Title"] == "Small Boats")["Title"] = "Boats";
                    // A document missing from the list is deleted locally; the later check expects
                    // the Reference folder to be gone with it.
                    publisher.Document("Glossary").Remove();
                    var file = publisher.Document("Wildlife Distances")["Files"][0];
                    // FileName reads this revision, so the revised text is served under the
                    // revision-2 name, such as id-en-2.txt.
                    file["Revision"] = 2;
                    File.WriteAllText(publisher.FileName("Wildlife Distances"), "Revised: stay ten metres from penguins.");
                    // The size is matched to the rewritten file so the listed size agrees with
                    // what is served.
                    file["FileSize"] = new FileInfo(publisher.FileName("Wildlife Distances")).Length;
                    publisher.Save();

                    await form.SyncAsync();

                    Assert.False(File.Exists(zodiac));
                    Assert.True(File.Exists(Path.Combine(basePath, "FOM", "Operations", "Boats", "Zodiac Landings.en.txt")));
                    Assert.False(Directory.Exists(Path.Combine(basePath, "FOM", "Reference")));
                    Assert.Equal("Revised: stay ten metres from penguins.", File.ReadAllText(wildlife));
                    Assert.Equal(2, MainForm.Manager.Settings.Revision);
                    // The summary names the revised document but not the moved one.
                    Assert.Contains("Wildlife Distances", Summary(Page(basePath)));
                    Assert.DoesNotContain("Zodiac", Summary(Page(basePath)));
                    Assert.Equal("The manual is up to date.", form.StatusLabel.Text);
                    // A content search finds the revised file's id, so the index holds the new
                    // text.
                    Assert.Contains((Guid)file["DocumentFileID"], IndexManager.Search("revised", IndexManager.SearchOptions.BY_CONTENT));
                });
            }
        }

        [Fact]
        public void FolderThatCannotBeRenamedFailsTheSync()
        {
            string basePath = Window.NewBaseFolder();
            using (var publisher = new Publisher())
            {
                Window.Run(basePath, async form =>
                {
                    publisher.Publication["Folders"].Single(f => (string)f["Title"] == "Small Boats")["Title"] = "Boats";
                    publisher.Save();
                    // A file where the renamed folder goes.
                    File.WriteAllText(Path.Combine(basePath, "FOM", "Operations", "Boats"), "");

                    await form.SyncAsync();

                    // The blocked rename shows up only in the status label.
                    Assert.Equal("A folder of the manual could not be renamed.", form.StatusLabel.Text);
                });
            }
        }

        [Fact]
        public void FileWithoutASizeIsDownloadedWithTheRest()
        {
            string basePath = Window.NewBaseFolder();
            using (var publisher = new Publisher())
            {
                ((JObject)publisher.Document("Glossary")["Files"][0]).Remove("FileSize");
                publisher.Save();
                Window.Run(basePath, form =>
                {
                    Assert.True(File.Exists(Path.Combine(basePath, "FOM", "Reference", "Glossary.en.txt")));
                    // Every listed file counts as downloaded, including the one whose size was
                    // removed.
                    Assert.All(MainForm.Manager.Settings.Entry.Files, f => Assert.True(f.Downloaded, f.Title));
                    Assert.Equal("The manual is up to date.", form.StatusLabel.Text);
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public async Task FolderMovedToAMissingFolderKeepsItsFiles()
        {
            string from = Window.NewBaseFolder(), to = Path.Combine(Window.NewBaseFolder(), "Boats");
            File.WriteAllText(Path.Combine(from, "Zodiac Landings.en.txt"), "Land here.");

            // The destination is a folder that does not exist yet inside an existing one.
            await LocalStorage.OldFoldersMove(from, to);

            Assert.Equal("Land here.", File.ReadAllText(Path.Combine(to, "Zodiac Landings.en.txt")));
        }

        [Fact]
        public void ResetDeletesTheManualAndDownloadsItAnew()
        {
            string basePath = Window.NewBaseFolder();
            string glossary = Path.Combine(basePath, "FOM", "Reference", "Glossary.en.txt");
            using (var publisher = new Publisher())
            {
                Window.Run(basePath, async form =>
                {
                    // A copy of the published size would be kept by a sync that deleted nothing.
                    string published = File.ReadAllText(glossary);
                    // Text of the same length keeps the file's size, so only a reset that deletes
                    // the manual restores the published text.
                    File.WriteAllText(glossary, new string('x', published.Length));

                    await form.ResetAsync();

                    Assert.Equal(published, File.ReadAllText(glossary));
                    // The reset's own sync records revision 2.
                    Assert.Equal(2, MainForm.Manager.Settings.Revision);
                    Assert.Contains("Glossary", Summary(Page(basePath)));

                    // A reset that cannot fetch the list leaves the index without a list.
                    publisher.Dispose();
                    await form.ResetAsync();
                    string told = null;
                    form.Inform = message => told = message;
                    form.SearchBox.Text = "glossary";
                    form.Search();
                    Assert.Equal("There is no search index yet. Please sync first.", told);
                }, question => question.StartsWith("Delete"));
            }
        }

        [Fact]
        public void FailedFileIsOfferedForRetryAndFetchedOnceServed()
        {
            string basePath = Window.NewBaseFolder();
            using (var publisher = new Publisher())
            {
                string served = publisher.FileName("Glossary");
                string kept = Path.Combine(publisher.Folder, "kept.txt");
                // With the served file moved away, its download fails during the start.
                File.Move(served, kept);
                var questions = new List<string>();

                Window.Run(basePath, form =>
                {
                    // Exactly one retry question is asked, naming one failed file.
                    Assert.Equal(new[] { "1 files could not be downloaded. Retry them?" }, questions.Where(q => q.Contains("Retry")));
                    Assert.True(MainForm.Manager.Settings.Entry.Files.Single(f => f.Title == "Glossary").Downloaded);
                    Assert.True(File.Exists(Path.Combine(basePath, "FOM", "Reference", "Glossary.en.txt")));
                    return Task.CompletedTask;
                }, question =>
                {
                    questions.Add(question);
                    // Questions other than the retry, and messages, are answered no.
                    if (!question.Contains("Retry"))
                        return false;
                    // The file is served again before the yes, so the retry fetches it.
                    File.Move(kept, served);
                    return true;
                });
            }
        }
    }
}
