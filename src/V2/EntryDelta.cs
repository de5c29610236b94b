using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvvoMex.Shared.V2
{
    /// <summary>
    /// What a sync must do to turn the local copy of the old document list into the new one.
    /// </summary>
    public class EntryDelta
    {
        public SyncModels NewModel { get; set; }

        /// <summary>
        /// Old folders, with their old Path, whose Path is another in the new list.
        /// </summary>
        public List<MetaFolder> ChangeFolders { get; set; } = new List<MetaFolder>();

        /// <summary>
        /// Old files that are no longer in the new list.
        /// </summary>
        public List<DocumentFile> DeleteList { get; set; } = new List<DocumentFile>();

        /// <summary>
        /// New files that have no good local copy.
        /// </summary>
        public List<DocumentFile> DownloadList { get; set; } = new List<DocumentFile>();

        public bool IndexDownloaded { get; set; }

        /// <summary>
        /// oldEntry is null on a first sync. A local copy is good when the old file with the same
        /// id has the same Revision, VisualFileName and folder and its size on disk, at the old
        /// path, equals FileSize; with no old file, when the size at the new path equals FileSize.
        /// </summary>
        public static async Task<EntryDelta> CreateNew(SyncModels oldEntry, SyncModels newEntry)
        {
            var delta = new EntryDelta { NewModel = newEntry };
            var oldFiles = oldEntry?.Files ?? new List<DocumentFile>();

            if (oldEntry != null)
            {
                foreach (var oldFolder in oldEntry.Folders)
                {
                    var newFolder = newEntry.Folders.FirstOrDefault(f => f.MetaFolderID == oldFolder.MetaFolderID);
                    if (newFolder != null && newFolder.Path != oldFolder.Path)
                    {
                        delta.ChangeFolders.Add(oldFolder);
                    }
                }
            }

            delta.DeleteList.AddRange(oldFiles.Where(o => !newEntry.Files.Any(n => n.DocumentFileID == o.DocumentFileID)));

            foreach (var newFile in newEntry.Files)
            {
                var oldFile = oldFiles.FirstOrDefault(o => o.DocumentFileID == newFile.DocumentFileID);
                bool goodCopy;
                if (oldFile == null)
                {
                    goodCopy = await LocalStorage.GetFileSize(newFile) == newFile.FileSize;
                }
                else
                {
                    goodCopy = oldFile.Revision == newFile.Revision
                        && oldFile.VisualFileName() == newFile.VisualFileName()
                        && oldFile.MetaDocumentObj.FolderRef == newFile.MetaDocumentObj.FolderRef
                        && await LocalStorage.GetFileSize(oldFile) == newFile.FileSize;
                }

                if (!goodCopy)
                {
                    delta.DownloadList.Add(newFile);
                }
            }

            return delta;
        }
    }
}
