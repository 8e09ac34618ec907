/*
 * Checks whether an app's files are already installed or downloaded, and builds the paths and
 * download URLs the upgrade uses. GetAppFolder scans the application base directory and every
 * subfolder not on its skip list for Files.version manifests. It stores every listed name and MD5
 * in app.OriFiles, each name given relative to the base directory. IsFileExists then compares an
 * expected AppFile's MD5 with that recorded entry and never hashes the file on disk, so
 * GetAppFolder must run before the installed check. Every path built from a file name or app ID
 * goes through CombineWithinFolder, which throws when the result would leave its base folder.
 */
namespace Upgrade
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
using System.Collections.Generic;

    internal class AppHelper
    {
        // 全局变量.
        private static string _appBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Resolves the file under appFolder with CombineWithinFolder, so a FileName that climbs
        /// out of the folder throws ArgumentException instead of returning false.
        /// </summary>
        public static bool IsFileLatestVersionInstalled(AppInfo app, AppFile file, string appFolder)
        {
            string fileFullPath = CombineWithinFolder(appFolder, file.FileName);
            return IsFileExists(app, file, fileFullPath);
        }

        /// <summary>
        /// Runs the same existence and MD5 test against the file's place in the app's download
        /// folder.
        /// </summary>
        public static bool IsFileLatestVersionDownloaded(AppInfo app, AppFile file)
        {
            string fileFullPath = GetDownloadFileFullPath(app, file);
            return IsFileExists(app, file, fileFullPath);
        }

        /// <summary>
        /// Returns false when nothing is at fileFullPath. Otherwise it finds the entry in
        /// app.OriFiles with the same FileName and compares that entry's MD5 with file.MD5. With an
        /// empty OriFiles, such as the one AppListParser creates, no entry is found and the result
        /// is false.
        /// </summary>
        public static bool IsFileExists(AppInfo app, AppFile file, string fileFullPath)
        {
            if (!File.Exists(fileFullPath))
            {
                return false;
            }

            string md5 = "";
            if (app.OriFiles != null)
            {
                // Takes the first entry whose name matches exactly, with a case-sensitive ordinal
                // string comparison.
                AppFile fileWithMd5Info = app.OriFiles.FirstOrDefault(x =>
                {
                    return x.FileName == file.FileName;
                });

                // Any name containing Files.version counts as present once it exists on disk, even
                // when it has no recorded entry. The check comes before the null test for that
                // reason.
                if (file.FileName.Contains("Files.version"))
                {
                    return true;
                }

                if (fileWithMd5Info == null)
                {
                    return false;
                }

                md5 = fileWithMd5Info.MD5;
            }
            return (md5 == file.MD5);
        }

        /// <summary>
        /// Rescans the whole tree on every call and replaces app.OriFiles with a new list, so
        /// callers such as GetAppFileFullPath also refresh the recorded MD5s.
        /// </summary>
        public static string GetAppFolder(AppInfo app)
        {
            List<AppFile> allfiles = new List<AppFile>();
            string sourceFolder = _appBaseDirectory;
            GetSubFolderFilesMd5(allfiles, sourceFolder, "");
            app.OriFiles = allfiles;
            return sourceFolder;
        }

        /// <summary>   获取全部子目录中的文件MD5. </summary>
        ///
        /// <param name="files">            The files. </param>
        /// <param name="sourceFolder">     Pathname of the source folder. </param>
        /// <param name="subfile">          (Optional) The subfile. </param>
        private static void GetSubFolderFilesMd5(List<AppFile> files, string sourceFolder, string subfile)
        {
            // Recurses depth-first. subfile holds the current folder's path relative to the base,
            // using backslashes, and it is the empty string at the root.
            string[] directories = Directory.GetDirectories(sourceFolder);
            if (directories != null && directories.Count() > 0)
            {
                foreach (string directory in directories)
                {
                    string directoryName = Path.GetFileName(directory);
                    // Skipped folders are matched by name alone, at any depth. Their manifests and
                    // all their subfolders are left out of OriFiles.
                    switch (directoryName)
                    {
                        case "AppData":
                        case Consts.FOLDER_BACKUP:
                        case Consts.FOLDER_DOWNLOAD:
                        case "User":
                        case "log":
                        case "Dumps":
                        case "Configuration":
                            continue;
                        default:
                            break;
                    }

                    string newsubFile = "";
                    //// subfile作用, 是为了判断当前子文件夹层级, 函数会递归调用. {
                    if (!string.IsNullOrWhiteSpace(subfile))
                    {
                        // For example, subfile "bin" and directoryName "x86" give "bin\x86", the
                        // prefix later put on the names in that folder's manifest.
                        newsubFile = string.Format(@"{0}\{1}", subfile, directoryName);
                    }
                    else
                    {
                        newsubFile = directoryName;
                    }
                    //// subfile作用, 是为了判断当前子文件夹层级, 函数会递归调用. }
                    GetSubFolderFilesMd5(files, directory, newsubFile);
                    files.AddRange(GetVersionMD5s(sourceFolder, subfile));
                }
            }
            // Adds this folder's own manifest entries after the entries of its subfolders. Each
            // name carries the subfile prefix, so it matches an AppFile.FileName given relative to
            // the app root.
            files.AddRange(GetVersionMD5s(sourceFolder, subfile));
        }

        /// <summary>   解析出配置文件中文件列表的名字和MD5. </summary>
        ///
        /// <param name="folder">   Pathname of the folder. </param>
        /// <param name="subFile">  (Optional) The subpath file. </param>
        ///
        /// <returns>   The version m 5 S. </returns>
        private static List<AppFile> GetVersionMD5s(string folder, string subFile = "")
        {
            // Reads folder\Files.version and returns one AppFile for each File element. It returns
            // an empty list when the manifest is missing.
            string versionFile = Path.Combine(folder, "Files.version");
            List<AppFile> fileList = new List<AppFile>();

            if (File.Exists(versionFile))
            {
                try
                {
                    // Prohibiting DTDs and setting a null resolver means the manifest's XML cannot
                    // pull in external entities or documents.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    XDocument xDoc;
                    using (XmlReader reader = XmlReader.Create(versionFile, settings))
                    {
                        xDoc = XDocument.Load(reader);
                    }

                    // Descendants matches File elements at any depth, not only direct children of
                    // the root.
                    var fileNodes = xDoc.Descendants("File").ToList();
                    foreach (XElement fileNode in fileNodes)
                    {
                        string fileName = ReadXmlNode(fileNode, "Name");
                        string md5 = ReadXmlNode(fileNode, "MD5");

                        string newfileName = fileName;
                        if (!string.IsNullOrWhiteSpace(subFile))
                        {
                            newfileName = string.Format(@"{0}\{1}", subFile, fileName);
                        }
                        // Missing Name or MD5 attributes come through as null. The size is always
                        // 0, and GetFullPath resolves the prefixed name against the process's
                        // current directory.
                        AppFile file = new AppFile(newfileName, md5, Path.GetFullPath(newfileName), 0);
                        fileList.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    // Any load or parse failure is only logged. The method returns the entries
                    // collected so far, which is an empty list when the load itself fails.
                    LogHelper.LogMsg(ex.Message, "[异常]读取Version文件");
                }
            }
            return fileList;
        }

        /// <summary>
        /// Returns null when either the element or the attribute is missing, so callers get null
        /// rather than an exception.
        /// </summary>
        private static string ReadXmlNode(XElement xmlNode, string attributeName)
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

        /// <summary>
        /// 获取应用程序的下载目录
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static string GetAppDownloadFolder(AppInfo app)
        {
            // Produces base\FOLDER_DOWNLOAD\<platform folder>\<app ID>. The ID goes through
            // CombineWithinFolder, so an ID containing ".." throws.
            string dllsubfolder = GetDllSubFolder(app.Type);
            return CombineWithinFolder(Path.Combine(_appBaseDirectory, Consts.FOLDER_DOWNLOAD, dllsubfolder), app.ID);
        }

        /// <summary>
        /// 获取应用程序的备份目录
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static string GetAppBackupFolder(AppInfo app)
        {
            string dllsubfolder = GetDllSubFolder(app.Type);
            return CombineWithinFolder(Path.Combine(_appBaseDirectory, Consts.FOLDER_BACKUP, dllsubfolder), app.ID);
        }

        /// <summary>
        /// 获取应用程序 yuz文件名的完整路径
        /// </summary>
        /// <param name="app"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetAppFileFullPath(AppInfo app, AppFile file)
        {
            // Calls GetAppFolder, which rescans the base directory and overwrites app.OriFiles as
            // a side effect.
            return CombineWithinFolder(GetAppFolder(app), file.FileName);
        }

        /// <summary>
        /// 获取应用程序 yuz文件名的 下载完整路径
        /// </summary>
        /// <param name="app"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetDownloadFileFullPath(AppInfo app, AppFile file)
        {
            return CombineWithinFolder(GetAppDownloadFolder(app), file.FileName);
        }

        /// <summary>
        /// 获取应用程序 yuz文件名的备份完整路径
        /// </summary>
        /// <param name="app"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetBackupFileFullPath(AppInfo app, AppFile file)
        {
            return CombineWithinFolder(GetAppBackupFolder(app), file.FileName);
        }

        /// <summary>
        /// Joins relativePath to baseFolder and throws when the full result does not lie under the
        /// base. For example, base C:\App with "sub\a.dll" passes, while "..\a.dll" resolves to
        /// C:\a.dll and throws. A rooted relativePath replaces the base in Path.Combine and is
        /// checked the same way.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            string combined = Path.Combine(baseFolder, relativePath);
            // An empty or null base is treated as the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling folder such as C:\AppOld from passing as
            // inside C:\App.
            string prefix = fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            // The comparison ignores case. The combined path is returned unnormalised, and only
            // the check uses its full form.
            if (!Path.GetFullPath(combined).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path is outside of its base folder: " + relativePath);
            }
            return combined;
        }


        /// <summary>
        /// Ignores type and returns Consts.FOLDER_PLATFORM for every app type.
        /// </summary>
        public static string GetDllSubFolder(AppType type)
        {
            return Consts.FOLDER_PLATFORM;
        }

        public static string GetDownloadUrl(AppInfo app, AppFile file, Uri upgradeServerUrl)
        {
            string dllsubfolder = GetDllSubFolder(app.Type);

            string urlpath = string.Format(@"{0}/{1}/{2}", dllsubfolder, app.ID, file.ZippedFileName);
            // Gives "<server>/<platform folder>/<app ID>/<ZippedFileName>", built from the
            // server's original text. Constructing the Uri throws UriFormatException when the
            // joined string is not a valid URI.
            return new Uri(string.Format(@"{0}/{1}", upgradeServerUrl.OriginalString, urlpath)).OriginalString;
        }

        public static string GetUpgradeLogFullPath()
        {
            // Absolute path of the upgrade log, under the Upgrade folder of the base directory.
            // GetUpgradeLogRelativePath returns the same location relative to that directory.
            return Path.Combine(_appBaseDirectory, "Upgrade", "Upgrade.log");
        }

        public static string GetUpgradeLogRelativePath()
        {
            return Path.Combine("Upgrade", "Upgrade.log");

        }

        /// <summary>
        /// Creates the parent folder of a file path, including any missing intermediate folders,
        /// before the file is written.
        /// </summary>
        public static void MakeSureFoldersExist(string fileFullName)
        {
            string directory = Path.GetDirectoryName(fileFullName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
