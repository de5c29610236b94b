 /*
  * Gathers static helpers used across the app: a command-line flag lookup, readable size text,
  * whole-stream string reads and writes, access to the running manager and its settings, and
  * synchronous file-system calls wrapped to look asynchronous.
  */
 using System;
 using System.IO;
 using System.Linq;
 using System.Threading.Tasks;
 
 using EvvoMex.Shared.V2;
 using EvvoMex.Win;
 
 namespace EvvoMex.Shared
 {
    public static class Helpers
    {
        /// <summary>
        /// Must be assigned before ForceSync is read, and ForceSync checks for the exact argument
        /// sync.
        /// </summary>
        public static string[] args;

        public static bool ForceSync
        {
            get { return args.Contains("sync"); }
        }

        public static string FormatFileSize(double size)
        {
            string[] sizes = { "bytes", "KB", "MB", "GB", "TB" };
            int order = 0;
            // Divides by 1024 while the value is strictly above 1024, e.g. 1536 becomes 1.50KB,
            // while exactly 1024 stays 1024.00bytes.
            while (size > 1024 && order < sizes.Length)
            {
                order++;
                size = size / 1024;
            }

            return String.Format("{0:0.00}{1}", size, sizes[order]);
        }

        public static string ReadStreamToString(Stream strm)
        {
            string ret;
            // Disposing the reader also closes the passed stream, so callers cannot reuse it
            // afterwards.
            using (StreamReader sr = new StreamReader(strm))
            {
                ret = sr.ReadToEnd();
            }

            return ret;
        }

        public static async Task WriteStringToStream(Stream strm, string str)
        {
            // As with reading, disposing the writer flushes and closes the given stream.
            using (StreamWriter writer = new StreamWriter(strm))
            {
                await writer.WriteAsync(str);
            }
        }

        public static SyncManager GetManager()
        {
            return MainForm.Manager;
        }

        public static Settings GetSettings()
        {
            var manager = GetManager();
            // Gives null while MainForm.Manager is null, so callers must handle a null result.
            if (manager == null)
                return null;
            return manager.Settings;
        }

        public static Task<FileInfo[]> GetFilesAsync(this DirectoryInfo d)
        {
            // Runs the listing synchronously and returns a task that is already complete, as do
            // the other Async wrappers here.
            return Task.FromResult(d.GetFiles());
        }

        public static Task<DirectoryInfo[]> GetFoldersAsync(this DirectoryInfo d)
        {
            return Task.FromResult(d.GetDirectories());
        }

        public static string GetPath(this FileInfo d)
        {
            return d.FullName;
        }

        public static string GetPath(this DirectoryInfo d)
        {
            return d.FullName;
        }

        public static Task DeleteAsync(this FileInfo d)
        {
            d.Delete();
            return Task.Delay(0);
        }

        public static Task DeleteAsync(this DirectoryInfo d)
        {
            d.Delete(true);
            return Task.Delay(0);
        }
    }
 }
