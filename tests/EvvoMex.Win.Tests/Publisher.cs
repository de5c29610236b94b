using System;
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace EvvoMex.Win.Tests
{
    /// <summary>
    /// A copy of the sample publication served by the stand-in server, with the program pointed
    /// at it.
    /// </summary>
    sealed class Publisher : IDisposable
    {
        public readonly string Folder = Window.NewBaseFolder();
        public readonly JObject Publication;
        private readonly StubServer.Server server;

        public Publisher()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Publication = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "FileData1.json")));
            int port = Window.FreePort();
            server = new StubServer.Server(Folder, port);
            server.Start();
            Window.PointServersAt(port);
        }

        public JToken Document(string title) => Publication["Documents"].Single(d => (string)d["Title"] == title);

        /// <summary>
        /// The served name of a document's file in a language: its id, language and revision.
        /// </summary>
        public string FileName(string title, string language = "en")
        {
            var document = Document(title);
            var file = document["Files"].Single(f => (int)f["LanguageRef"] == (language == "en" ? 1 : 2));
            return Path.Combine(Folder, $"{document["MetaDocumentID"]}-{language}-{file["Revision"]}.txt");
        }

        public void Save() => File.WriteAllText(Path.Combine(Folder, "FileData1.json"), Publication.ToString());

        public void Dispose() => server.Stop();
    }
}
