/*
 * Holds the sync metadata read from JSON and then links it together. AddMyProperties gives each
 * folder a path built from the root's title and numbers the folders in depth-first order. It fills
 * each document file's back-reference, folder path, folder order, language code and downloaded
 * flag, and collects all files into Files. It also turns each document's SeeAlso IDs into document
 * objects. LocalStorage paths must be set first, because the downloaded check builds each file's
 * local path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using System.IO;
using Newtonsoft.Json.Converters;

namespace EvvoMex.Shared
{
    public class SyncModels
    {
        public List<MetaLanguage> Languages { get; set; } = new List<MetaLanguage>();
        public List<MetaFolder> Folders { get; set; } = new List<MetaFolder>();
        public List<MetaDocument> Documents { get; set; } = new List<MetaDocument>();
        public List<DocumentFile> Files { get; set; } = new List<DocumentFile>();

        Dictionary<Guid, int> folderSortOrder;
        public static SyncModels GetNewFromStream(Stream strm)
        {
            var ret = JsonConvert.DeserializeObject<SyncModels>(Helpers.ReadStreamToString(strm));

            // The links are not in the JSON, so they are rebuilt right after deserializing; the
            // read also closes the stream.
            ret.AddMyProperties();

            return ret;
        }

        public void AddMyProperties()
        {
            folderSortOrder = new Dictionary<Guid, int>();
            // The root is the first folder without a parent reference, and its path is just its
            // title.
            var rootFolder = Folders.FirstOrDefault(f => !f.MetaFolderRef.HasValue);
            rootFolder.Path = rootFolder.Title;

            SetChildPathByParent(rootFolder);

            Files.Clear();
            foreach (var doc in Documents)
            {
                var myFolder = Folders.FirstOrDefault(f => f.MetaFolderID == doc.FolderRef);
                foreach (var f in doc.Files)
                {
                    f.MetaDocumentObj = doc;
                    f.FolderPath = myFolder.Path;
                    f.FolderOrder = GetFolderSortOrder(doc.FolderRef);

                    MetaLanguage idLanguage = Languages.FirstOrDefault(l => l.MetaLanguageID == f.LanguageRef);
                    if (idLanguage != null)
                        f.LanguageShort = idLanguage.LanguageShort;

                    // GetDestFilePath builds on FolderPath and LanguageShort, so it runs only
                    // after both are set. Downloaded is only ever set to true here.
                    string path = LocalStorage.GetDestFilePath(f);
                    if (LocalStorage.FileExists(path))
                    {
                        f.Downloaded = true;
                    }

                    Files.Add(f);
                }
                //now get seealso documents
                doc.SeeAlsoDocuments.Clear();
                // IDs with no matching document are skipped.
                foreach (var id in doc.SeeAlso)
                {
                    var seeAlsoDoc = Documents.FirstOrDefault(o => o.MetaDocumentID == id);
                    if (seeAlsoDoc != null)
                    {
                        doc.SeeAlsoDocuments.Add(seeAlsoDoc);
                    }
                }
            }
        }

        public int GetFolderSortOrder(Guid id)
        {
            try
            {
                return folderSortOrder[id];
            }
            catch
            {

                // Folders with no number, such as the root, get -1.
                return -1;
            }
        }

        void SetChildPathByParent(MetaFolder parentFolder)
        {
            foreach (var mf in Folders.Where(f => f.MetaFolderRef == parentFolder.MetaFolderID))
            {
                mf.Path = Path.Combine(parentFolder.Path, mf.Title);
                // Numbers grow in visit order. For root R with child A, whose child is A1, and
                // then child B: A gets 1, A1 gets 2 and B gets 3.
                folderSortOrder[mf.MetaFolderID] = folderSortOrder.Count + 1;
                SetChildPathByParent(mf);
            }
        }
    }
}
