/*
 * Defines the metadata types for synced documents: languages, a folder tree linked by parent
 * references, documents, and their files per language and revision. Members marked JsonIgnore are
 * not read from the JSON; SyncModels.AddMyProperties fills them later. Members that use
 * MetaDocumentObj or LanguageShort depend on that step having run. A document's default file is
 * chosen from the user's language order in settings when settings are available.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using System.IO;
using Newtonsoft.Json.Converters;

namespace EvvoMex.Shared
{
    #region Meta model for FOMSync
    /// <summary>
    /// Class that represent a language.
    /// </summary>
    public class MetaLanguage
    {
        public int MetaLanguageID { get; set; }
        public string LanguageName { get; set; }
        public string LanguageShort { get; set; }

        public override string ToString()
        {
            return LanguageName;
        }
    }

    /// <summary>
    /// Class that represent a folder structure.
    /// </summary>
    public class MetaFolder
    {
        public Guid MetaFolderID { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// No value marks the root folder; otherwise this holds the ID of the parent folder.
        /// </summary>
        public Guid? MetaFolderRef { get; set; }
    }

    /// <summary>
    /// Class that represent a Document.
    /// </summary>
    public class MetaDocument
    {
        public Guid MetaDocumentID { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Uses the default file's title, falling back to the document title when that is null.
        /// </summary>
        public string PrincipalTitle { get { return GetDefaultDocument().Title ?? Title; } }
        public string Extension { get; set; }
        public string Brief { get; set; }
        public Guid FolderRef { get; set; }
        public List<DocumentFile> Files { get; set; } = new List<DocumentFile>();

        public List<Guid> SeeAlso { get; set; } = new List<Guid>();

        /// <summary>
        /// Filled from SeeAlso after loading, and lists only the IDs that matched a document.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<MetaDocument> SeeAlsoDocuments { get; set; } = new List<MetaDocument>();

        public DocumentFile GetDefaultDocument()
        {
            var mySettings = Helpers.GetSettings();
            if (mySettings != null)
            {
                // The first language in the user's order that has a file wins.
                foreach (var l in mySettings.MyLanguagesOrden)
                {
                    var doc = Files.FirstOrDefault(f => f.LanguageRef == l.MetaLanguageID);
                    if (doc != null)
                    {
                        return doc;
                    }
                }
            }

            // Without settings or a match, the English file is used, then the first file, and null
            // when there are no files.
            return Files.FirstOrDefault(f => f.LanguageShort == "en") ?? Files.FirstOrDefault();
        }

        [JsonIgnore]
        public bool IsDownloaded
        {
            get
            {
                return GetDefaultDocument().Downloaded;
            }
        }

        [JsonIgnore]
        public int Revision
        {
            get
            {
                // The newest revision among the document's files.
                return Files.Select(f => f.Revision).Max();
            }
        }

        [JsonIgnore]
        public bool HasSeeAlsoDocuments
        {
            get
            {
                return SeeAlsoDocuments.Count > 0;
            }
        }
    }
    #endregion

    #region Model for FOMSync
    /// <summary>
    /// Class that represent a Document file, i.e. tech or ua documents in different revision and language.
    /// </summary>
    public class DocumentFile : ModelBase
    {
        public Guid DocumentFileID { get; set; }
        public int LanguageRef { get; set; }
        public int Revision { get; set; }
        public string Title { get; set; }
        public string Brief { get; set; }
        public string FileCode { get; set; }

        private bool downloaded;

        public long? FileSize { get; set; }
        public DateTime LastModifiedUtc { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Downloaded {
            get
            {
                return downloaded;
            }

            set {
                downloaded = value;
                // Raises a change notification named Downloaded on every set, even when the value
                // is unchanged.
                OnPropertyChanged("Downloaded");
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public MetaDocument MetaDocumentObj { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string FolderPath { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string LanguageShort { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public int FolderOrder { get; set; }

        public string InternalFileName()
        {
            // For example, with Extension .pdf, LanguageShort en and Revision 3 this gives
            // {document ID}-en-3.pdf.
            return string.Format("{0}-{1}-{2}{3}",MetaDocumentObj.MetaDocumentID, LanguageShort, Revision, MetaDocumentObj.Extension);
        }

        public string VisualFileName()
        {
            // For example, title Guide, LanguageShort en and Extension .pdf give Guide.en.pdf.
            // LocalStorage cleans this name before putting it in a path.
            return MetaDocumentObj.Title + "." + LanguageShort + MetaDocumentObj.Extension;
        }

        public int GetIndexLanguage()
        {
            var mySettings = Helpers.GetSettings();
            if (mySettings != null)
            {
                return mySettings.GetLangIndex(LanguageRef);
            }

            // Without settings, every file gets 50 rather than a rank from GetLangIndex.
            return 50;
        }

        /// <summary>
        /// Falls back to the document's PrincipalTitle, which itself prefers the default file's
        /// title.
        /// </summary>
        public string MyTitleOrDefault { get => Title ?? MetaDocumentObj.PrincipalTitle; }
    }
    #endregion
}
