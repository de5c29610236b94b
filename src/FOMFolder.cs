using System.Collections.Generic;

namespace EvvoMex.Shared
{
    /// <summary>
    /// One folder of the generated page, with its documents and subfolders.
    /// </summary>
    public class FOMFolder
    {
        public string Name { get; set; }
        public List<MetaDocument> Documents { get; set; } = new List<MetaDocument>();
        public List<FOMFolder> SubFolders { get; set; } = new List<FOMFolder>();

        /// <summary>
        /// True for the "Summary of changes" folder.
        /// </summary>
        public bool Summary { get; set; }
    }
}
