/*
 * Checks EntryDelta.CreateNew on small models built in code, with local copies written where
 * LocalStorage places each file. Model gives every document one English file of size 4 that shares
 * the document's id, in a subfolder whose title varies, so renaming that title moves the file's
 * path. Writing four characters makes a good copy; shorter text makes a bad one.
 */
using System;
using System.IO;
using System.Linq;

using EvvoMex.Shared;
using EvvoMex.Shared.V2;
using Xunit;

namespace EvvoMex.Win.Tests
{
    public class EntryDeltaTests
    {
        /// <summary>
        /// Fixed for the class, so the old and new models of one test refer to the same folders and
        /// files.
        /// </summary>
        static readonly Guid Root = Guid.NewGuid(), Sub = Guid.NewGuid();
        static readonly Guid Kept = Guid.NewGuid(), Removed = Guid.NewGuid(), Revised = Guid.NewGuid(), Short = Guid.NewGuid(), Missing = Guid.NewGuid(), Present = Guid.NewGuid();

        static SyncModels Model(string subTitle, params (Guid id, int revision)[] files)
        {
            var model = new SyncModels();
            model.Languages.Add(new MetaLanguage { MetaLanguageID = 1, LanguageName = "English", LanguageShort = "en" });
            model.Folders.Add(new MetaFolder { MetaFolderID = Root, Title = "FOM" });
            model.Folders.Add(new MetaFolder { MetaFolderID = Sub, Title = subTitle, MetaFolderRef = Root });
            foreach (var (id, revision) in files)
            {
                var doc = new MetaDocument { MetaDocumentID = id, Title = "Doc " + id.ToString("N").Substring(0, 6), Extension = ".txt", FolderRef = Sub };
                // FileSize 4 is the size a good copy must have: abcd written below matches, ab and
                // abc do not.
                doc.Files.Add(new DocumentFile { DocumentFileID = id, LanguageRef = 1, Revision = revision, FileSize = 4 });
                model.Documents.Add(doc);
            }
            // Derives the fields read below, such as Files and folder Paths, as
            // Settings.AddEntryProperties does for a loaded entry.
            model.AddMyProperties();
            return model;
        }

        static void WriteLocal(SyncModels model, Guid id, string text)
        {
            // The path comes from the model passed in, so the same id lands under Ops in the old
            // model and under Operations in the new one.
            string path = LocalStorage.GetDestFilePath(model.Files.Single(f => f.DocumentFileID == id));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void RenamedFolderMovesRemovedFileDeletesAndNewOrBadCopiesDownload()
        {
            string basePath = Window.NewBaseFolder();
            // Points LocalStorage at this test's own folder, so files from other tests cannot
            // count as local copies.
            LocalStorage.SetDocumentFolderPath(basePath, basePath, Path.Combine(basePath, "system"));

            // Kept keeps its revision and a 4-byte old copy, so it is not downloaded despite the
            // rename; Removed leaves the list; Revised changes revision; Short's old copy has 2
            // bytes; Missing has no copy; Present has no old file but 4 bytes at its new path.
            var oldEntry = Model("Ops", (Kept, 1), (Removed, 1), (Revised, 1), (Short, 1));
            foreach (var id in new[] { Kept, Removed, Revised })
                WriteLocal(oldEntry, id, "abcd");
            WriteLocal(oldEntry, Short, "ab");

            var newEntry = Model("Operations", (Kept, 1), (Revised, 2), (Short, 1), (Missing, 1), (Present, 1));
            WriteLocal(newEntry, Present, "abcd");

            var delta = EntryDelta.CreateNew(oldEntry, newEntry).Result;

            // Only the renamed subfolder is listed, with its old path; DownloadList keeps the new
            // list's order.
            Assert.Equal(new[] { Path.Combine("FOM", "Ops") }, delta.ChangeFolders.Select(f => f.Path));
            Assert.Equal(new[] { Removed }, delta.DeleteList.Select(f => f.DocumentFileID));
            Assert.Equal(new[] { Revised, Short, Missing }, delta.DownloadList.Select(f => f.DocumentFileID));
            Assert.Same(newEntry, delta.NewModel);
        }

        [Fact]
        public void FirstSyncKeepsOnlyCopiesOfTheRightSize()
        {
            string basePath = Window.NewBaseFolder();
            LocalStorage.SetDocumentFolderPath(basePath, basePath, Path.Combine(basePath, "system"));

            var newEntry = Model("Ops", (Present, 1), (Short, 1), (Missing, 1));
            WriteLocal(newEntry, Present, "abcd");
            WriteLocal(newEntry, Short, "abc");

            // With no old entry nothing is moved or deleted and only the size at the new path
            // decides: 4 bytes keep Present, while 3 bytes and no file send Short and Missing to
            // download.
            var delta = EntryDelta.CreateNew(null, newEntry).Result;

            Assert.Empty(delta.ChangeFolders);
            Assert.Empty(delta.DeleteList);
            Assert.Equal(new[] { Short, Missing }, delta.DownloadList.Select(f => f.DocumentFileID));
        }
    }
}
