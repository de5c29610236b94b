/*
 * Signature of handlers that receive a sender and download progress arguments.
 */
namespace EvvoMex.Shared
{
    public delegate void DownloadProgressDelegate(object sender, DownloadProgressEventArgs e);
}
