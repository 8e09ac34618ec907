/*
 * Tests Config against real encrypted config files. Each case writes XML beside the test binaries,
 * encrypts it the way the updaters do and reads it back. The checks cover validity, flags, timeout
 * and password, and the upgrade and web service URL lists that Config derives. The domain case
 * answers identity lookups from local test servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Encryption;
using Upgrade;
using Xunit;

namespace Security.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Writes a plain config beside the tests, encrypts it as the updaters do and reads it with
        /// Config, its upgrade server set to the given one.
        /// </summary>
        internal static void Initialize(string body, string upgradeServer, string rootAttributes = "")
        {
            // Every case here and in UpgradeTests writes this same file, which relies on the tests
            // running one at a time.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestConfig.xml");
            File.WriteAllText(path, "<Configuration" + rootAttributes + ">" + body + "</Configuration>");
            EncryptionKey.encryptedConfig(path);
            // This is set before Initialize, which builds the list of upgrade URLs from it.
            Config.OSSUpgradeServerUrl = upgradeServer;
            Config.Initialize("TestConfig.xml");
        }

        [Fact]
        public void ReadsTheEncryptedConfigBack()
        {
            // The password is stored encrypted, and Config.Password must return the plain text.
            string password = new Encrypt("YOUR_PASSWORD_KEY").EncryptString("s3cret");
            Config.OSSUpgradeServerUrl_Pre = "http://127.0.0.1:1/pre";
            Initialize("<Enabled>true</Enabled><TimeOut>1234</TimeOut><Password>" + password + "</Password>" +
                "<UpgradeServerUrls><UpgradeServerUrl>http://127.0.0.1:2/a</UpgradeServerUrl></UpgradeServerUrls>" +
                "<Servers><Server IP=\"127.0.0.1\" /><Server DNS=\"localhost\" /></Servers>",
                "http://127.0.0.1:1/oss", " EvnName=\"test\"");

            byte[] stored = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestConfig.xml"));
            // Encrypting in place leaves no readable root element in the file.
            Assert.DoesNotContain("Configuration", Encoding.UTF8.GetString(stored));
            Assert.True(Config.IsConfigValid);
            Assert.True(Config.Enabled);
            // With EvnName test, the first upgrade URL is the OSSUpgradeServerUrl_Pre value plus
            // /test, followed by the configured URLs.
            Assert.Equal(new[] { "http://127.0.0.1:1/pre/test", "http://127.0.0.1:2/a" }, Config.UpgradeServerUrls);
            // The web service URLs are the configured upgrade URLs, then each Server's IP or DNS
            // name as http on port 8080.
            Assert.Equal(new[] { "http://127.0.0.1:2/a", "http://127.0.0.1:8080", "http://localhost:8080" }, Config.WebServiceUrls);
            Assert.Equal(1234, Config.ConnectTimeOutMS);
            Assert.Equal("s3cret", Config.Password);

            // EvnName PRO uses the OSS URL as it is, "no" reads as disabled, and a missing TimeOut
            // gives 30000 ms.
            Initialize("<Enabled>no</Enabled>", "http://127.0.0.1:1/oss", " EvnName=\"PRO\"");
            Assert.False(Config.Enabled);
            Assert.Equal(new[] { "http://127.0.0.1:1/oss" }, Config.UpgradeServerUrls);
            Assert.Equal(30000, Config.ConnectTimeOutMS);
        }

        [Fact]
        public void AMissingOrUnreadableConfigIsNotValid()
        {
            Config.Initialize("NoSuchConfig.xml");
            Assert.False(Config.IsConfigValid);

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestConfig.xml");
            // A readable file whose root is not Configuration is also invalid.
            File.WriteAllText(path, "<Settings><Enabled>true</Enabled></Settings>");
            Config.Initialize("TestConfig.xml");
            Assert.False(Config.IsConfigValid);
        }

        [Fact]
        public void TheDomainOfTheIdentityJoinsTheFirstUpgradeUrl()
        {
            using (var server = new TestServer())
            {
                // The domain lookup for Identity shop-42 is a request for /query/domain/shop-42 at
                // the root of the upgrade server's host, not under its /files path, and the answer
                // d42 is appended to the OSS URL.
                server.Files["/query/domain/shop-42"] = Encoding.UTF8.GetBytes("d42");
                Initialize("<Enabled>true</Enabled><Authorization Identity=\"shop-42\" />" +
                    "<UpgradeServerUrls><UpgradeServerUrl>" + server.Url + "/files</UpgradeServerUrl></UpgradeServerUrls>",
                    "http://127.0.0.1:1/oss");
                Assert.Equal("http://127.0.0.1:1/oss/d42", Config.UpgradeServerUrls.First());

                // A longer answer from another server, which comes later, keeps the domain found.
                using (var slow = new TestServer())
                using (var answered = new ManualResetEventSlim())
                {
                    // The event makes the slow server answer only after the fast one has, and then
                    // 500 ms later.
                    server.BeforeReply = path => answered.Set();
                    slow.BeforeReply = path => { answered.Wait(5000); Thread.Sleep(500); };
                    slow.Files["/query/domain/shop-42"] = Encoding.UTF8.GetBytes("an error page, not a domain");
                    Initialize("<Enabled>true</Enabled><Authorization Identity=\"shop-42\" /><UpgradeServerUrls>" +
                        "<UpgradeServerUrl>" + slow.Url + "</UpgradeServerUrl><UpgradeServerUrl>" + server.Url + "</UpgradeServerUrl>" +
                        "</UpgradeServerUrls>", "http://127.0.0.1:1/oss");
                    Assert.Equal("http://127.0.0.1:1/oss/d42", Config.UpgradeServerUrls.First());
                }

                // No server knows this identity, so every lookup gets 404, and Initialize throws
                // and leaves the config invalid.
                var ex = Assert.Throws<Exception>(() => Initialize("<Enabled>true</Enabled><Authorization Identity=\"unknown\" />" +
                    "<UpgradeServerUrls><UpgradeServerUrl>" + server.Url + "</UpgradeServerUrl></UpgradeServerUrls>",
                    "http://127.0.0.1:1/oss"));
                Assert.Equal("无法获取Domain，停止升级", ex.Message);
                Assert.False(Config.IsConfigValid);
            }
        }
    }
}
