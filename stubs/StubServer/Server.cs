// Stand-in for the publisher API and the CDN, which can't be reached here. It serves one folder
// of publisher data on 127.0.0.1: publisher.json as api/publisher/{id}, and the folder's files
// under FOM/. It builds the search index zip from the publication and its document files each
// time it is asked for, and at its start the update zip when publisher.json names a version.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Server
    {
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> built = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private string id;

        public Server(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "sample");
            new Server(folder, port).Start();
            Console.WriteLine($"Serving {Path.GetFullPath(folder)} on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            var publisher = JObject.Parse(File.ReadAllText(folder + "publisher.json"));
            id = (string)publisher["id"];

            var version = publisher["Versions"]?.FirstOrDefault(v => (int)v["OS"] == 1);
            if (version != null)
            {
                built[(string)version["ZipFileName"]] = BuildUpdateZip();
            }

            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            byte[] body = null;
            if (path.StartsWith("api/publisher/"))
            {
                body = Read("publisher.json");
            }
            else if (path.StartsWith("FOM/"))
            {
                string name = path.Substring("FOM/".Length);
                body = name == $"FileData{id}-Index.zip" ? BuildIndexZip(JObject.Parse(File.ReadAllText(folder + $"FileData{id}.json")))
                    : built.TryGetValue(name, out byte[] made) ? made : Read(name);
            }

            using (var response = context.Response)
            {
                if (body == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// A file of the folder, read when it is asked for; null when the folder lacks it.
        /// </summary>
        private byte[] Read(string name)
        {
            string path = Path.GetFullPath(folder + name);
            return path.StartsWith(folder) && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// One Lucene document a document file: its id stored as ID, its title as Name and its
        /// text as Contents.
        /// </summary>
        private byte[] BuildIndexZip(JObject publication)
        {
            string indexFolder = Path.Combine(Path.GetTempPath(), "stub-index-" + Guid.NewGuid().ToString("N"));
            using (var directory = FSDirectory.Open(indexFolder))
            using (var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48))
            using (var writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer)))
            {
                foreach (var document in publication["Documents"])
                {
                    foreach (var file in document["Files"])
                    {
                        var language = publication["Languages"].First(l => (int)l["MetaLanguageID"] == (int)file["LanguageRef"]);
                        byte[] text = Read($"{document["MetaDocumentID"]}-{language["LanguageShort"]}-{file["Revision"]}{document["Extension"]}");
                        writer.AddDocument(new Document
                        {
                            new StringField("ID", (string)file["DocumentFileID"], Field.Store.YES),
                            new TextField("Name", (string)file["Title"] ?? (string)document["Title"], Field.Store.YES),
                            new TextField("Contents", text == null ? "" : Encoding.UTF8.GetString(text), Field.Store.NO),
                        });
                    }
                }
                writer.Commit();
            }

            string zipPath = indexFolder + ".zip";
            ZipFile.CreateFromDirectory(indexFolder, zipPath);
            byte[] zip = File.ReadAllBytes(zipPath);
            File.Delete(zipPath);
            System.IO.Directory.Delete(indexFolder, true);
            return zip;
        }

        /// <summary>
        /// The program's exe at the zip's root and the updater as publishWin/FOMUpdater.exe.
        /// </summary>
        private static byte[] BuildUpdateZip()
        {
            string programExe = typeof(EvvoMex.Shared.V2.SyncManager).Assembly.Location;
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(programExe, Path.GetFileName(programExe));
                    zip.CreateEntryFromFile(typeof(FOMUpdater.Program).Assembly.Location, "publishWin/FOMUpdater.exe");
                }
                return stream.ToArray();
            }
        }
    }
}
