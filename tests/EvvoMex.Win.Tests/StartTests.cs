/*
 * Starts the main window with the servers pointed at a port where nothing listens, so the start
 * cannot reach a publisher. The tests check that the start still writes the manual's page and its
 * dependency files under the system folder, and that search is refused until a sync has built an
 * index. They also check that a page that cannot be written is reported at the start through the
 * answer callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Xunit;

namespace EvvoMex.Win.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowStartsManagerAndWritesPageWithDeps()
        {
            string basePath = Window.NewBaseFolder();
            // A free port has no listener, so the start's fetch fails and the status label reports
            // that the server could not be reached.
            Window.PointServersAt(Window.FreePort());
            Window.Run(basePath, form =>
            {
                Assert.NotNull(MainForm.Manager);
                Assert.Equal(Path.Combine(basePath, "system", "IAATOFOM.html"), MainForm.Manager.GetHtmlPath());
                Assert.Contains("could not be reached", form.StatusLabel.Text);
                Assert.Equal(MainForm.Manager.GetHtmlPath(), form.ShownPage);

                string told = null;
                // Inform is replaced after the start, so told catches only what Search reports.
                form.Inform = message => told = message;
                form.SearchBox.Text = "zodiac";
                form.Search();
                Assert.Equal("There is no search index yet. Please sync first.", told);
                return Task.CompletedTask;
            });
            // These files are checked after Run returns, once the window has been closed.
            Assert.Contains("Field Operations Manual", File.ReadAllText(Path.Combine(basePath, "system", "IAATOFOM.html")));
            foreach (var dep in new[] { "jquery-3.6.0.min.js", "jquery-ui.min.js", "jquery-ui.min.css", "fonts/rubik.css", "header.png" })
                Assert.True(File.Exists(Path.Combine(basePath, "system", "deps", dep)), dep);
        }

        [Fact]
        public void PageThatCannotBeWrittenIsToldAtTheStart()
        {
            string basePath = Window.NewBaseFolder();
            // A folder where the page goes makes writing it fail.
            Directory.CreateDirectory(Path.Combine(basePath, "system", "IAATOFOM.html"));
            Window.PointServersAt(Window.FreePort());
            var told = new List<string>();
            // Window.Run routes both questions and messages to this callback; returning false
            // answers no to any question.
            Window.Run(basePath, form => Task.CompletedTask, message =>
            {
                told.Add(message);
                return false;
            });
            Assert.Contains(told, message => message.StartsWith("Cannot generate content."));
        }
    }
}
