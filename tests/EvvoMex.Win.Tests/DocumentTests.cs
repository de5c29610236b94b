/*
 * Runs MainForm on a folder from Window.NewBaseFolder while a Publisher is in use, and checks
 * document links, search and language choice. The tests replace Inform, and the first also
 * OpenDocument, with list adders, so messages and opened paths can be asserted instead of shown.
 * The helpers read the synced Entry through the static MainForm.Manager: File finds a file by
 * title, Link builds the link the page writes for it, and Results reads the result titles of the
 * search page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

using EvvoMex.Shared;
using Xunit;

namespace EvvoMex.Win.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// Single throws unless exactly one file in the entry has the title.
        /// </summary>
        static DocumentFile File(string title) => MainForm.Manager.Settings.Entry.Files.Single(f => f.Title == title);

        /// <summary>
        /// The form OnBrowserNavigating parses: on Windows, MyProt:\ followed by the id.
        /// </summary>
        static string Link(DocumentFile file) => $"MyProt:{Path.DirectorySeparatorChar}{file.DocumentFileID}";

        /// <summary>
        /// The titles of the search results page, in its order.
        /// </summary>
        static string[] Results() => Regex.Matches(System.IO.File.ReadAllText(MainForm.Manager.GetHtmlFilterPath()), "<td><a href=\"[^\"]*\">([^<]*)</a>")
            .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void LinkOpensTheLocalFileOrTellsWhyNot()
        {
            string basePath = Window.NewBaseFolder();
            using (new Publisher())
            {
                Window.Run(basePath, form =>
                {
                    var opened = new List<string>();
                    var told = new List<string>();
                    form.OpenDocument = opened.Add;
                    form.Inform = told.Add;
                    string zodiac = Path.Combine(basePath, "FOM", "Operations", "Small Boats", "Zodiac Landings.en.txt");
                    // The saved page must already carry the link before following it is tested.
                    Assert.Contains($"href=\"{Link(File("Zodiac Landings"))}\"", System.IO.File.ReadAllText(MainForm.Manager.GetHtmlPath()));

                    var follow = new WebBrowserNavigatingEventArgs(new Uri(Link(File("Zodiac Landings"))), "");
                    // A MyProt link is cancelled and opened from its local path under FOM.
                    form.OnBrowserNavigating(form.Browser, follow);
                    Assert.True(follow.Cancel);
                    Assert.Equal(new[] { zodiac }, opened);

                    // An unknown id, then a listed file deleted from disk, each give one message
                    // and open nothing.
                    form.OnBrowserNavigating(form.Browser, new WebBrowserNavigatingEventArgs(new Uri(Link(new DocumentFile { DocumentFileID = Guid.NewGuid() })), ""));
                    System.IO.File.Delete(zodiac);
                    form.OnBrowserNavigating(form.Browser, new WebBrowserNavigatingEventArgs(new Uri(Link(File("Zodiac Landings"))), ""));
                    Assert.Equal(new[] { "The document was not found.", "The document has not been downloaded yet. Please sync." }, told);
                    Assert.Single(opened);

                    // Other schemes are left to the browser.
                    var web = new WebBrowserNavigatingEventArgs(new Uri("http://127.0.0.1/"), "");
                    form.OnBrowserNavigating(form.Browser, web);
                    Assert.False(web.Cancel);
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public void SearchByNameContentOrBothListsTheDocuments()
        {
            string basePath = Window.NewBaseFolder();
            using (new Publisher())
            {
                Window.Run(basePath, form =>
                {
                    var told = new List<string>();
                    form.Inform = told.Add;

                    form.SearchBox.Text = "zodiac";
                    // Index 0 searches names only; zodiac matches the English and the Spanish
                    // title, English first.
                    form.SearchOption.SelectedIndex = 0;
                    form.Search();
                    Assert.Equal(MainForm.Manager.GetHtmlFilterPath(), form.ShownPage);
                    Assert.Equal(new[] { "Zodiac Landings", "Desembarcos en Zodiac" }, Results());

                    // Penguins appears only in a document's text, so only the content search,
                    // index 1, lists it.
                    form.SearchBox.Text = "penguins";
                    form.Search();
                    Assert.Empty(Results());
                    form.SearchOption.SelectedIndex = 1;
                    form.Search();
                    Assert.Equal(new[] { "Wildlife Distances" }, Results());

                    // Both words together, with name and content searched, give one result.
                    form.SearchBox.Text = "glossary krill";
                    form.SearchOption.SelectedIndex = 2;
                    form.Search();
                    Assert.Equal(new[] { "Glossary" }, Results());

                    // IndexManager throws on the empty text, and Search hands its message to
                    // Inform.
                    form.SearchBox.Text = "";
                    form.Search();
                    Assert.Equal(new[] { "Invalid search terms." }, told);
                    return Task.CompletedTask;
                });
            }
        }

        [Fact]
        public void ChosenLanguageIsLinkedAndListedFirst()
        {
            string basePath = Window.NewBaseFolder();
            using (new Publisher())
            {
                Window.Run(basePath, async form =>
                {
                    // Spanish comes from the synced Entry and must be offered in the box.
                    var spanish = MainForm.Manager.Settings.Entry.Languages.Single(l => l.LanguageShort == "es");
                    Assert.Contains(spanish, form.LanguageBox.Items.Cast<MetaLanguage>());

                    await form.ChooseLanguage(spanish);

                    string page = System.IO.File.ReadAllText(MainForm.Manager.GetHtmlPath());
                    // After the choice the page links the Spanish file, the English one is not
                    // linked before the dialog part of the page, and search results put Spanish
                    // first.
                    Assert.Contains($"href=\"{Link(File("Desembarcos en Zodiac"))}\">Desembarcos en Zodiac</a>", page);
                    Assert.DoesNotContain($"href=\"{Link(File("Zodiac Landings"))}\">", page.Substring(0, page.IndexOf("class=\"dialog\"")));
                    form.SearchBox.Text = "zodiac";
                    form.Search();
                    Assert.Equal(new[] { "Desembarcos en Zodiac", "Zodiac Landings" }, Results());
                });
            }
            // After the window closes, the saved settings still hold the chosen language by name.
            Assert.Contains("Español", System.IO.File.ReadAllText(Path.Combine(basePath, "system", "settings.json")));
        }
    }
}
