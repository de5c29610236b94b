using System.Collections.Generic;
using System.Linq;

namespace EvvoMex.Shared
{
    /// <summary>
    /// The user's saved state, kept as system/settings.json by SyncManager.SaveSettings.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The last document list fetched; null until one has been fetched.
        /// </summary>
        public SyncModels Entry { get; set; }

        public int Revision { get; set; }

        /// <summary>
        /// The user's languages, best first.
        /// </summary>
        public List<MetaLanguage> MyLanguagesOrden { get; set; } = new List<MetaLanguage>();

        /// <summary>
        /// Rebuilds the derived fields of a loaded Entry.
        /// </summary>
        public void AddEntryProperties()
        {
            Entry?.AddMyProperties();
        }

        public void RefreshByNewEntry(SyncModels newEntry)
        {
            Entry = newEntry;
        }

        /// <summary>
        /// Position of the language in MyLanguagesOrden, where 0 is best. Unlisted languages give
        /// 50, as DocumentFile.GetIndexLanguage does.
        /// </summary>
        public int GetLangIndex(int languageRef)
        {
            var language = MyLanguagesOrden.FirstOrDefault(l => l.MetaLanguageID == languageRef);
            if (language == null)
                return 50;

            return MyLanguagesOrden.IndexOf(language);
        }
    }
}
