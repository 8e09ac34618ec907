/*
 * Turns an app-list XML stream into AppInfo objects, one for each App element that passes
 * validation. Parse loads the whole document, and readAppInfo checks each App's Type, Id and Name.
 * readAppFiles and readFileNode collect its File entries and apply either strict or lenient rules.
 * Apps that fail any check are dropped silently rather than reported.
 */
namespace Upgrade
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.IO;

    public class AppListParser
    {
        /// <summary>
        /// Rewinds the stream to position 0 before reading, so the stream must be seekable. The XML
        /// settings forbid DTDs and external resolution, and elements are matched case-sensitively.
        /// </summary>
        public static List<AppInfo> Parse(Stream xmlStream, bool strictCheck)
        {
            List<AppInfo> apps = new List<AppInfo>();
            xmlStream.Position = 0;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XDocument docNode;
            using (XmlReader reader = XmlReader.Create(xmlStream, settings))
            {
                docNode = XDocument.Load(reader);
            }

            var appNodes = docNode.Descendants("App").ToList();
            foreach (XElement appNode in appNodes)
            {
                AppInfo app = readAppInfo(appNode, strictCheck);
                if (app != null)
                {
                    apps.Add(app);
                }
            }

            return apps;
        }

        /// <summary>
        /// Returns null unless Type parses as an AppType, Id and Name are non-empty, and at least
        /// one File entry is valid. Version, EntryDll and StartupWindow may stay null.
        /// </summary>
        private static AppInfo readAppInfo(XElement appNode, bool strictCheck)
        {
            string typeStr = readXmlNode(appNode, "Type");
            string id = readXmlNode(appNode, "Id");
            string name = readXmlNode(appNode, "Name");
            string version = readXmlNode(appNode, "Version");
            string entryDll = readXmlNode(appNode, "EntryDll");
            string startupWindow = readXmlNode(appNode, "StartupWindow");

            AppType type;
            AppInfo appInfo = null;
            // Enum.TryParse here is case-sensitive and also accepts numeric strings.
            if (!string.IsNullOrEmpty(typeStr) && Enum.TryParse<AppType>(typeStr, out type))
            {
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                {
                    List<AppFile> files = readAppFiles(appNode, strictCheck);
                    if (files.Count > 0)
                    {
                        appInfo = new AppInfo();
                        appInfo.Type = type;
                        appInfo.ID = id;
                        appInfo.Name = name;
                        appInfo.Version = version;
                        appInfo.EntryDll = entryDll;
                        appInfo.StartupWindow = startupWindow;
                        appInfo.Files = files;
                        // OriFiles starts empty. AppHelper.GetAppFolder fills it later from the
                        // installed manifests.
                        appInfo.OriFiles = new List<AppFile>();
                    }
                }
            }

            return appInfo;
        }

        private static AppFile readAppIcon(XElement appNode, bool strictCheck)
        {
            XElement iconNode = appNode.Descendants("Icon").FirstOrDefault();
            return readFileNode(iconNode, strictCheck);
        }

        private static AppFile readAppDescription(XElement appNode, bool strictCheck)
        {
            XElement iconNode = appNode.Descendants("Description").FirstOrDefault();
            return readFileNode(iconNode, strictCheck);
        }

        private static List<AppFile> readAppFiles(XElement appNode, bool strictCheck)
        {
            List<AppFile> files = new List<AppFile>();
            // Descendants also picks up File elements nested deeper inside the App element.
            // Invalid entries are skipped, not reported.
            var fileNodes = appNode.Descendants("File").ToList();
            foreach (XElement fileNode in fileNodes)
            {
                AppFile file = readFileNode(fileNode, strictCheck);
                if (file != null)
                {
                    files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// Strict mode needs a name, a ZippedSize that parses to a positive long, and an MD5. Any
        /// name containing Files.version is exempt from the MD5 rule. For example, ZippedSize "0"
        /// or "abc" fails strict mode. Lenient mode needs only a name and keeps the size at 0 when
        /// parsing fails.
        /// </summary>
        private static AppFile readFileNode(XElement fileNode, bool strictCheck)
        {
            if (fileNode == null)
            {
                return null;
            }

            AppFile file = null;
            string fileName = readXmlNode(fileNode, "Name");
            string zippedSizeStr = readXmlNode(fileNode, "ZippedSize");
            string md5 = readXmlNode(fileNode, "MD5");

            long zippedSize;
            bool ok = long.TryParse(zippedSizeStr, out zippedSize);

            bool valid = false;
            if (strictCheck)
            {
                valid = !string.IsNullOrEmpty(fileName) && ok && zippedSize > 0 && (fileName.Contains("Files.version") || !string.IsNullOrEmpty(md5));
            }
            else
            {
                valid = !string.IsNullOrEmpty(fileName);
            }


            if (valid)
            {
                // The third argument is the directory part of the name, for example "bin" for
                // "bin\a.dll" and the empty string for a bare file name.
                file = new AppFile(fileName, md5, Path.GetDirectoryName(fileName), zippedSize);
            }

            return file;
        }

        /// <summary>
        /// Returns null for a missing element or attribute.
        /// </summary>
        private static string readXmlNode(XElement xmlNode, string attributeName)
        {
            if (xmlNode == null)
            {
                return null;
            }

            if (xmlNode.Attribute(attributeName) == null)
            {
                return null;
            }

            return xmlNode.Attribute(attributeName).Value;
        }


    }
}
