/*
 * Runs the whole upgrade against the folder that holds the test binaries. Each test installs
 * sample.txt and its Files.version manifest, and has a local server offer version 2 together with
 * an application list. It then checks and upgrades as the window does and inspects the files, the
 * backup and the task status. Each test gets its own server and a freshly written config that
 * points at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Upgrade;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The upgrade of the folder that holds the tests, from a server on 127.0.0.1.
    /// </summary>
    public class UpgradeTests : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly TestServer _server = new TestServer();

        public UpgradeTests()
        {
            // Files left by an earlier test are removed before the config is written.
            RemoveFiles();
            ConfigTests.Initialize("<Enabled>true</Enabled><TimeOut>5000</TimeOut>", _server.Url);
        }

        public void Dispose()
        {
            _server.Dispose();
            RemoveFiles();
        }

        /// <summary>
        /// File.Delete does nothing for a missing file, so this also works on a clean folder.
        /// </summary>
        private static void RemoveFiles()
        {
            foreach (var name in new[] { "sample.txt", "Files.version" })
                File.Delete(Path.Combine(Folder, name));
            foreach (var name in new[] { "Backup", "Upgrade" })
                if (Directory.Exists(Path.Combine(Folder, name)))
                    Directory.Delete(Path.Combine(Folder, name), true);
        }

        private static string Manifest(string md5)
        {
            return "<Files><File Name=\"sample.txt\" MD5=\"" + md5 + "\" /></Files>";
        }

        /// <summary>
        /// Installs sample.txt with its manifest, and serves version 2 of both with their AppList.
        /// </summary>
        private void Prepare(string installedMd5, bool serveSample = true)
        {
            File.WriteAllText(Path.Combine(Folder, "sample.txt"), "version 1");
            // The installed manifest's MD5 for sample.txt is compared with the list's V2, so V1
            // makes the file outdated and V2 makes it current.
            File.WriteAllText(Path.Combine(Folder, "Files.version"), Manifest(installedMd5));
            // Served files are zlib-compressed, and ZippedSize is the compressed length.
            byte[] sample = TestServer.ZLibCompress(Encoding.UTF8.GetBytes("version 2"));
            byte[] manifest = TestServer.ZLibCompress(Encoding.UTF8.GetBytes(Manifest("V2")));
            _server.Files["/AppList.xml"] = Encoding.UTF8.GetBytes(
                "<Apps><App Type=\"Platform\" Id=\"Main\" Name=\"Main\">" +
                "<File Name=\"sample.txt\" MD5=\"V2\" ZippedSize=\"" + sample.Length + "\" />" +
                "<File Name=\"Files.version\" ZippedSize=\"" + manifest.Length + "\" /></App></Apps>");
            if (serveSample)
                _server.Files["/Platform/Main/sample.txt.zip"] = sample;
            _server.Files["/Platform/Main/Files.version.zip"] = manifest;
        }

        /// <summary>
        /// Checks and upgrades as UpgradeWindow does, adding the names of the tasks' property changes to changes.
        /// </summary>
        private static AppUpgradeTask[] CheckAndUpgrade(List<string> changes = null)
        {
            var proxy = UpgradeProxy.GetInstance();
            Assert.True(proxy.TryRefreshAppList());
            var tasks = proxy.GetAppList().Where(app => app.Type == AppType.Platform)
                .Select(app => proxy.GenerateUpgradeTask(app, AppUpgradeTask.UpgradePart.All))
                .Where(task => task != null).ToArray();
            foreach (var task in tasks)
                task.PropertyChanged += (sender, e) => changes?.Add(e.PropertyName);
            // This runs synchronously, so the tasks are finished when they are returned.
            proxy.EnqueueUpgradeTasks(tasks);
            return tasks;
        }

        [Fact]
        public void AnOutdatedFileIsBackedUpAndReplacedThenItsManifest()
        {
            Prepare("V1");
            var changes = new List<string>();
            var task = Assert.Single(CheckAndUpgrade(changes));

            Assert.Equal(AppUpgradeTask.TaskStatus.Completed, task.Status);
            // ProcessedPercentage counts up to 1, not 100.
            Assert.Equal(1, task.ProcessedPercentage);
            Assert.Contains("Status", changes);
            Assert.Contains("ProcessedPercentage", changes);
            Assert.Contains("ReceivedSize", changes);
            // The manifest is upgraded after the file it describes.
            Assert.Equal(new[] { "sample.txt", "Files.version" }, task.UpgradeItems.Select(i => i.FileItem.FileName));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(Folder, "sample.txt")));
            Assert.Equal(Manifest("V2"), File.ReadAllText(Path.Combine(Folder, "Files.version")));
            // The replaced file is kept under Backup/<Type>/<Id>.
            Assert.Equal("version 1", File.ReadAllText(Path.Combine(Folder, "Backup", "Platform", "Main", "sample.txt")));
            // The new manifest records V2, so a second check finds nothing to do.
            Assert.Empty(CheckAndUpgrade());
        }

        [Fact]
        public void AnUpToDateFolderGivesNoTask()
        {
            Prepare("V2");
            Assert.Empty(CheckAndUpgrade());
            // The downloader returns the list's bytes as they were served, without decompressing
            // them.
            using (var reader = new StreamReader(new HttpFileDownloader(null).Download(_server.Url + "/AppList.xml")))
                Assert.StartsWith("<Apps>", reader.ReadToEnd());
        }

        [Fact]
        public void AFileTheServerLacksFailsTheDownloadAndKeepsTheInstalledFile()
        {
            Prepare("V1", serveSample: false);
            var task = Assert.Single(CheckAndUpgrade());

            // The failed download leaves both the file and its manifest as installed, so the next
            // check offers the same task.
            Assert.Equal(AppUpgradeTask.TaskStatus.DownloadFailed, task.Status);
            Assert.Equal(UpgradeFileItem.UpgradeStatus.DownloadFailed, task.UpgradeItems.First().Status);
            Assert.Equal("version 1", File.ReadAllText(Path.Combine(Folder, "sample.txt")));
            Assert.Equal(Manifest("V1"), File.ReadAllText(Path.Combine(Folder, "Files.version")));
        }

        [Fact]
        public void TheCheckFailsWithoutConfigOrServerAndSkipsADisabledUpgrade()
        {
            var proxy = UpgradeProxy.GetInstance();
            // A missing config fails the check before any server is contacted.
            Config.Initialize("NoSuchConfig.xml");
            Assert.False(proxy.TryRefreshAppList());

            ConfigTests.Initialize("<Enabled>true</Enabled><TimeOut>5000</TimeOut>", _server.Url);
            // The config is valid, but the server has no /AppList.xml, so every server fails.
            Assert.False(proxy.TryRefreshAppList());

            // A disabled upgrade succeeds with an empty list.
            ConfigTests.Initialize("<Enabled>false</Enabled>", _server.Url);
            Assert.True(proxy.TryRefreshAppList());
            Assert.Empty(proxy.GetAppList());
        }
    }
}
