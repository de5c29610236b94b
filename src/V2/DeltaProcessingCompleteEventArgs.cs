/*
 * Reports the files that failed when delta processing completes. Failed is true only when the list
 * is neither null nor empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;


namespace EvvoMex.Shared.V2
{
    public class DeltaProcessingCompleteEventArgs
    {
        public DeltaProcessingCompleteEventArgs(DocumentFile[] failedList)
        {
            FailedList = failedList;
        }

        public DocumentFile[] FailedList { get; }
        public bool Failed
        {
            get
            {
                return FailedList?.Length > 0;
            }
        }
    }
}
