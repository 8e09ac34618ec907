/*
 * Loads upgrade settings once, from a static constructor, out of an XML file beside the running
 * program, and exposes them as static properties. Initialize decides whether to read the file as
 * plain XML or to AES-decrypt it. It then fills the enable flag, the web service and upgrade
 * server URL lists, the password and the connect timeout. The first upgrade URL is built from a
 * storage base, an optional environment name and a domain that GetDomain fetches by querying the
 * web service URLs in parallel. IsConfigValid reports whether this succeeded; most failures are
 * swallowed, but a failed domain lookup is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Linq;
using System.Reflection;
using Encryption;

namespace Upgrade
{
    public class Config
    {
        static Config()
        {
            // Runs before any static member is first used. A rethrown domain failure therefore
            // surfaces to that first caller as a TypeInitializationException.
            Initialize("TalretecConfig.xml");
        }

        public static bool Enabled { get; private set; }

        public static List<string> UpgradeServerUrls { get; private set; }

        public static List<string> WebServiceUrls { get; private set; }

        public static int ConnectTimeOutMS { get; private set; }

        public static string Password { get; private set; }

        public static bool IsConfigValid { get; private set; }

        /// <summary>
        /// Only when both flags are true is the file read as encrypted straight away; if either is
        /// false, a plain XML load is tried first.
        /// </summary>
        public static bool EncryptMode = true;

        public static bool Encrypted = true;
        public static string OSSUpgradeServerUrl = "http://upgrade-storage.example";
        public static string OSSUpgradeServerUrl_Pre = "http://upgrade-storage-pre.example";

        public static void Initialize(string configFileName) 
        {
            try
            {
                //偷懒实现导入DebugMode值的功能。
                var debugModeAssembly = Assembly.Load("DebugMode");
                if (debugModeAssembly != null)
                {
                    var type = debugModeAssembly.GetType("DebugMode.ConfigFileSettings");
                    if (type != null)
                    {
                        var field = type.GetField("EncryptMode", BindingFlags.Static | BindingFlags.Public);
                        if (field != null)
                        {
                            var val = field.GetValue(null);
                            EncryptMode = (bool)val;
                        }
                    }
                }
            }
            catch (Exception) { }

            string configFullNameFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName);

            // Without the file, every setting stays at its default and no URL lists are created.
            if (!System.IO.File.Exists(configFullNameFilePath))
            {
                IsConfigValid = false;
                return;
            }
            try
            {
                XDocument xDoc = null;
                bool docLoaded = false;

                // A parse failure here leaves docLoaded false and falls through to decryption.
                if (!EncryptMode || !Encrypted)
                {
                    try
                    {
                        xDoc = XDocument.Load(configFullNameFilePath);
                        docLoaded = true;
                    }
                    catch (Exception) { }
                }


                // Reached when encryption is expected or the plain load failed. In the second case
                // the decrypted XML is saved back as plain text, so the next start loads it
                // directly.
                if (!docLoaded)
                {
                    var xmlBuffer = System.IO.File.ReadAllBytes(configFullNameFilePath);
                    var aes = new AES(EncryptionKey.configKey);
                    xmlBuffer = aes.Decrypt(xmlBuffer);

                    xDoc = XDocument.Load(new MemoryStream(xmlBuffer));
                    docLoaded = true;
                    if (!EncryptMode || !Encrypted)
                    {
                        xDoc.Save(configFullNameFilePath);
                    }
                }

                var root = xDoc.Root;

                // A missing or empty Enabled node means disabled; an unparsable value also ends
                // false, because TryParse sets its out value to false.
                var enabledStr = tryReadXmlNodeValue(root, "Enabled");

                if (string.IsNullOrEmpty(enabledStr))
                {
                    Enabled = false;
                }
                else
                {
                    bool enabled;
                    Boolean.TryParse(enabledStr, out enabled);
                    Enabled = enabled;
                }

                // WebServiceUrls starts from the UpgradeServerUrls children and then gains one
                // entry per non-blank IP or DNS attribute under the first Servers element, each
                // given an http scheme and port 8080.
                WebServiceUrls = tryReadXmlNodeListValue(root, "UpgradeServerUrls", "UpgradeServerUrl");

                if (WebServiceUrls == null)
                {
                    WebServiceUrls = new List<string>();
                }

                var webProxyServerIPs = tryReadXmlNodeListAttributes(root, "Servers", "IP");
                if (webProxyServerIPs != null)
                {
                    foreach (var ip in webProxyServerIPs)
                    {
                        if (!string.IsNullOrWhiteSpace(ip))
                        {
                            WebServiceUrls.Add(@"http://" + ip + ":8080");
                        }
                    }
                }

                var webProxyServerDNSs = tryReadXmlNodeListAttributes(root, "Servers", "DNS");
                if (webProxyServerDNSs != null)
                {
                    foreach (var dns in webProxyServerDNSs)
                    {
                        if (!string.IsNullOrWhiteSpace(dns))
                        {
                            WebServiceUrls.Add(@"http://" + dns + ":8080");
                        }
                    }
                }

                // Read again from the same nodes, so this is a separate list from WebServiceUrls.
                // The storage URL built below is inserted at index 0, making it the first entry.
                UpgradeServerUrls = tryReadXmlNodeListValue(root, "UpgradeServerUrls", "UpgradeServerUrl");

                if (UpgradeServerUrls == null)
                {
                    UpgradeServerUrls = new List<string>();
                }
                var url = OSSUpgradeServerUrl;
                // EvnName is an attribute of the root element itself. Any non-blank value other
                // than PRO, compared case-insensitively, switches to the pre base with the name
                // appended as a path segment.
                var evn = tryReadXmlAttributeValue(root, "EvnName"); 
                if (!string.IsNullOrWhiteSpace(evn) && evn.ToUpper() !="PRO")
                {
                    OSSUpgradeServerUrl_Pre = OSSUpgradeServerUrl_Pre + "/" + evn;
                    url = OSSUpgradeServerUrl_Pre;
                }
                // The domain lookup runs only when Identity is neither blank nor -1. The domain
                // then replaces a {DOMAIN} placeholder or, if non-blank, is appended as a path
                // segment.
                var identity = tryReadXmlNodeAttributeValue(root, "Authorization", "Identity");
                if (!string.IsNullOrWhiteSpace(identity)&& identity !="-1")
                {
                    var domain = GetDomain(identity);
                    if (url.Contains("{DOMAIN}"))
                    {
                        url = url.Replace("{DOMAIN}", domain);
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(domain))
                        {
                            url = url + "/" + domain;
                        }
                    }
                }
                UpgradeServerUrls.Insert(0, url);

                Password = tryReadXmlNodeValue(root, "Password");

                // The stored value is Base64 TripleDES text; one that cannot be decrypted becomes
                // an empty string, because DecryptString swallows errors.
                if (!string.IsNullOrEmpty(Password))
                {
                    Encrypt encrypt = new Encrypt("YOUR_PASSWORD_KEY");
                    Password = encrypt.DecryptString(Password);
                }

                // The timeout is in milliseconds and defaults to 30000 when missing or not an
                // integer; zero or negative values are kept as parsed.
                var timeOutStr = tryReadXmlNodeValue(root, "TimeOut");
                if (!string.IsNullOrEmpty(timeOutStr))
                {
                    int tmp;
                    if (Int32.TryParse(timeOutStr, out tmp))
                    {
                        ConnectTimeOutMS = tmp;
                    }
                    else
                    {
                        ConnectTimeOutMS = 30000;
                    }
                }
                else
                {
                    ConnectTimeOutMS = 30000;
                }

                IsConfigValid = true;
            }
            catch(Exception ex){
                // The domain failure is recognised by its exact message text; every other
                // exception is swallowed.
                IsConfigValid = false;
                if(ex.Message=="无法获取Domain，停止升级"){
                    LogHelper.LogMsg("无法获取Domain，停止升级");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Finds the first element with this name anywhere under the root and returns the text of
        /// each of its child elements in document order. Returns null when that element is missing
        /// or has no children.
        /// </summary>
        private static List<string> tryReadXmlNodeListValue(XElement parentNode, string nodeListPath, string nodePath)
        {
            var xNodeList = parentNode.Descendants(nodeListPath).FirstOrDefault();
            if (xNodeList == null || !xNodeList.HasElements)
            {
                return null;
            }

            var urls = new List<string>();
            foreach (var xNode in xNodeList.Elements())
            {
                urls.Add(xNode.Value);
            }

            return urls;
        }

        /// <summary>
        /// Collects the named attribute, matched case-insensitively, from each child of the first
        /// matching element; children without it are skipped.
        /// </summary>
        private static List<string> tryReadXmlNodeListAttributes(XElement parentNode, string nodeListPath, string attribName)
        {
            var xNodeList = parentNode.Descendants(nodeListPath).FirstOrDefault();
            if (xNodeList == null || !xNodeList.HasElements)
            {
                return null;
            }

            var result = new List<string>();

            foreach (var xNode in xNodeList.Elements())
            {
                if (xNode != null && xNode.HasAttributes)
                {
                    var attrib = xNode.Attributes().ToList().FirstOrDefault(x => string.Compare(x.Name.LocalName, attribName, true) == 0);
                    if (attrib != null)
                    {
                        result.Add(attrib.Value);
                    }
                }
            }

            return result;
        }

        private static string tryReadXmlNodeValue(XElement parentNode, string nodePath)
        {
            // Searches at any depth and takes the first match; callers check for null or empty
            // text in the same way.
            var xNode = parentNode.Descendants(nodePath).FirstOrDefault();

            if (xNode != null)
            {
                return xNode.Value;
            }

            return null;
        }

        private static string tryReadXmlNodeAttributeValue(XElement parentNode, string nodePath, string attribName)
        {
            var xNode = parentNode.Descendants(nodePath).FirstOrDefault();

            if (xNode != null && xNode.HasAttributes)
            {
                var attrib = xNode.Attributes().ToList().FirstOrDefault(x => string.Compare(x.Name.LocalName, attribName, true) == 0);
                if (attrib != null)
                {
                    return attrib.Value;
                }
            }

            return null;
        }
        /// <summary>
        /// Reads an attribute of the given element itself, not of a descendant.
        /// </summary>
        private static string tryReadXmlAttributeValue(XElement parentNode, string attribName)
        {

            if (parentNode != null && parentNode.HasAttributes)
            {
                var attrib = parentNode.Attributes().ToList().FirstOrDefault(x => string.Compare(x.Name.LocalName, attribName, true) == 0);
                if (attrib != null)
                {
                    return attrib.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls /query/domain/{identity} on the scheme and host of each web service URL in
        /// parallel, trying up to twice per URL with a 10 second timeout. A 200 response with a
        /// body of at most 10 characters becomes the domain and stops the loop. Other workers also
        /// quit once the shared variable changes. If nothing succeeds, domain stays "error" and the
        /// method throws.
        /// </summary>
        private static string GetDomain(string identity)
        {
            string domain = "error";
            Parallel.ForEach(WebServiceUrls, (url, pls) =>
            {
                int i = 0;
                while (i++ < 2)
                {
                    string baseurl = string.Empty;
                    if (domain != "error" && domain.Length <= 10)
                    {
                        break;
                    }
                    try
                    {

                        // Keeps only the scheme, host and port of the configured URL, so any path
                        // in it is dropped.
                        var uriSchemeAndServer = new Uri(url).GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

                        baseurl = uriSchemeAndServer;

                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriSchemeAndServer + "/query/domain/" + identity);

                        LogHelper.LogMsg(string.Format("准备获取Domain，WebServiceUrl:{0}", request.RequestUri.ToString()));

                        request.Method = "GET";
                        request.Timeout = 10000;

                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                            {
                                var body = reader.ReadToEnd();
                                // A blank body is accepted too. A blank domain passes the final
                                // check, and Initialize then appends nothing or replaces {DOMAIN}
                                // with an empty string.
                                if (string.IsNullOrWhiteSpace(body) || (!string.IsNullOrWhiteSpace(body) && body.Length <= 10))
                                {
                                    domain = body;
                                    pls.Stop();
                                    LogHelper.LogMsg(string.Format("获取Domain【{0}】成功，WebServiceUrl:{1}", domain, request.RequestUri.ToString()));
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        LogHelper.LogMsg(string.Format("获取Domain失败,WebServiceUrl:{1},异常堆栈:{0}", ex.StackTrace, baseurl + "/query/domain/" + identity));
                    }
                }
            });
            // Example: a 12-character body is rejected on both tries, domain stays "error", and
            // this exception follows.
            if (domain == "error" || domain.Length > 10)
            {
                throw new Exception("无法获取Domain，停止升级");
            }
            return domain;
        }
    }
}
