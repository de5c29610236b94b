/*
 * Checks the program update path against a stub Publisher. A higher version in the listing is
 * offered, downloaded into a FolderPublish folder, and the updater started with the executable
 * name, update folder and base path. The updater writes those arguments to an args file that the
 * tests poll for. A folder path with a space must arrive as one argument, and equal or lower
 * versions must not be offered at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace EvvoMex.Win.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// A fixed folder shared by all runs, which the assembly's disabled parallelization keeps
        /// to one test at a time.
        /// </summary>
        static readonly string UpdateFolder = Path.Combine(Path.GetTempPath(), "FolderPublish");

        [Fact]
        public void HigherVersionIsDownloadedAndTheUpdaterStartedBeforeTheWindowCloses()
        {
            string basePath = Window.NewBaseFolder();
            string startedWith = Path.Combine(UpdateFolder, "publishWin", "FOMUpdater.args.txt");
            using (new Publisher())
            {
                var questions = new List<string>();
                Window.Run(basePath, form =>
                {
                    // Answering yes to the update closes the window during the start, so it is
                    // already disposed when the steps run.
                    Assert.True(form.IsDisposed);
                    Assert.True(MainForm.Manager.IsFirstRun);
                    return Task.CompletedTask;
                }, question =>
                {
                    questions.Add(question);
                    return true;
                });

                Assert.Equal(new[] { "A new version of the program is available. Update now?" }, questions);
                Assert.True(File.Exists(Path.Combine(UpdateFolder, "EvvoMex.Win.exe")));
                // The updater starts separately and writes its arguments later, so the file is
                // polled up to 100 times at 100 ms, about ten seconds.
                for (int i = 0; i < 100 && !File.Exists(startedWith); i++)
                    Thread.Sleep(100);
                // One line per argument: executable name, update folder, base path.
                Assert.Equal(new[] { "EvvoMex.Win.exe", UpdateFolder, basePath }, File.ReadAllLines(startedWith));
            }
        }

        [Fact]
        public void UpdateFolderWithASpaceReachesTheUpdaterAsOneArgument()
        {
            string folder = Path.Combine(Window.NewBaseFolder(), "user name", "FolderPublish");
            string startedWith = Path.Combine(folder, "publishWin", "FOMUpdater.args.txt");
            using (new Publisher())
            {
                Window.Run(Window.NewBaseFolder(), async form =>
                {
                    // The private TempPathToUpdateApp field is set through reflection so the
                    // updater goes to a path containing "user name".
                    typeof(EvvoMex.Shared.V2.SyncManager).GetField("TempPathToUpdateApp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(MainForm.Manager, folder);
                    Assert.True(await MainForm.Manager.DownloadUpdater());
                    Assert.True(MainForm.Manager.ExecuteUpdater(() => { }));
                });
            }
            for (int i = 0; i < 100 && !File.Exists(startedWith); i++)
                Thread.Sleep(100);
            // The second argument is the update folder; a whole path on one line means the space
            // did not split it.
            Assert.Equal(folder, File.ReadAllLines(startedWith)[1]);
        }

        [Fact]
        public void EqualOrLowerVersionIsNotOffered()
        {
            using (var publisher = new Publisher())
            {
                // publisher.json is rewritten before each run so each version is checked on its
                // own start.
                foreach (string version in new[] { "1.0.0", "0.9.1" })
                {
                    File.WriteAllText(Path.Combine(publisher.Folder, "publisher.json"),
                        "{ \"id\": \"1\", \"Versions\": [ { \"OS\": 1, \"Version\": \"" + version + "\", \"ZipFileName\": \"EvvoMexWin.zip\" } ] }");
                    var questions = new List<string>();
                    Window.Run(Window.NewBaseFolder(), form =>
                    {
                        Assert.False(MainForm.Manager.CheckUpdateAppVersion());
                        // With no update offered, the start goes on to sync and records revision
                        // 1.
                        Assert.Equal(1, MainForm.Manager.Settings.Revision);
                        return Task.CompletedTask;
                    }, question =>
                    {
                        questions.Add(question);
                        return true;
                    });
                    // Not even the update question is asked.
                    Assert.Empty(questions);
                }
            }
        }
    }
}
