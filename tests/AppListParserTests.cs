/*
 * Checks how AppListParser reads an application list from XML. Strict parsing drops incomplete
 * files, along with an application whose only file fails those checks. Lenient parsing needs only
 * a file name, and a DOCTYPE is refused.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Upgrade;
using Xunit;

namespace Security.Tests
{
    public class AppListParserTests
    {
        /// <summary>
        /// Under strict parsing only a.dll, bin\b.dll and Files.version remain in Main. The other
        /// files lack an MD5, a size or a name, or have size 0, while Files.version passes without
        /// an MD5. Other and No id are dropped in both modes, and Bad only in strict mode.
        /// </summary>
        private const string AppList = @"<Apps>
  <App Type=""Platform"" Id=""Main"" Name=""Main program"" Version=""2.0"" EntryDll=""Upgrade.dll"" StartupWindow=""MainWindow"">
    <File Name=""a.dll"" MD5=""AA"" ZippedSize=""10"" />
    <File Name=""bin\b.dll"" MD5=""BB"" ZippedSize=""20"" />
    <File Name=""Files.version"" ZippedSize=""5"" />
    <File Name=""nomd5.dll"" ZippedSize=""5"" />
    <File Name=""empty.dll"" MD5=""CC"" ZippedSize=""0"" />
    <File Name=""nosize.dll"" MD5=""DD"" />
    <File MD5=""EE"" ZippedSize=""5"" />
  </App>
  <App Type=""Unknown"" Id=""Other"" Name=""Other""><File Name=""x.dll"" MD5=""AA"" ZippedSize=""1"" /></App>
  <App Type=""Platform"" Name=""No id""><File Name=""x.dll"" MD5=""AA"" ZippedSize=""1"" /></App>
  <App Type=""Platform"" Id=""Bad"" Name=""Bad files""><File Name=""x.dll"" ZippedSize=""1"" /></App>
</Apps>";

        private static AppInfo[] Parse(string xml, bool strict)
        {
            return AppListParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml)), strict).ToArray();
        }

        [Fact]
        public void StrictCheckKeepsOnlyCompleteFilesAndApps()
        {
            var app = Assert.Single(Parse(AppList, true));
            Assert.Equal(AppType.Platform, app.Type);
            Assert.Equal("Main", app.ID);
            Assert.Equal("2.0", app.Version);
            Assert.Equal(new[] { "a.dll", @"bin\b.dll", "Files.version" }, app.Files.Select(f => f.FileName));
            Assert.Equal(10, app.Files.First().ZippedSize);
            Assert.Empty(app.OriFiles);
            Assert.True(app.EntryDllFileExist());
            Assert.Equal("MainWindow", app.StartupWindow);
        }

        [Fact]
        public void LenientCheckNeedsOnlyAFileName()
        {
            var apps = Parse(AppList, false);
            Assert.Equal(new[] { "Main", "Bad" }, apps.Select(a => a.ID));
            // Six of Main's seven files remain; only the one without a name is dropped.
            Assert.Equal(6, apps[0].Files.Count());
        }

        [Fact]
        public void ADoctypeIsRefused()
        {
            // The DOCTYPE is refused even in lenient mode.
            Assert.Throws<XmlException>(() => Parse("<!DOCTYPE Apps [<!ENTITY e \"x\">]><Apps />", false));
        }
    }
}
