/*
 * Holds the metadata an upgrade works with: AppFile records one file's name, hash, folder and
 * zipped size, and AppInfo groups an application's identity, version, file lists and entry DLL.
 * AppInfo can only be created inside the assembly, and its Files and OriFiles getters hand out
 * copies, so callers cannot change the stored lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Upgrade
{
    public class AppFile
    {
        public AppFile(string fileName, string md5, string fileFolder, long zippedSize)
        {
            this.FileName = fileName;
            this.MD5 = md5;
            this.FileFolder = fileFolder;
            // The archive name is the file name plus ".zip", e.g. "a.dll" becomes "a.dll.zip".
            this.ZippedFileName = string.Format("{0}.zip", fileName);
            this.ZippedSize = zippedSize;
        }

        public string FileName { get; private set; }

        public string MD5 { get; private set; }

        public string FileFolder { get; private set; }

        public string ZippedFileName { get; private set; }

        public long ZippedSize { get; private set; }
    }

    public class AppInfo
    {
        internal AppInfo()
        {

        }

        public AppType Type { get; internal set; }

        public string ID { get; internal set; }

        public string Name { get; internal set; }

        public string Version { get; internal set; }

        private IEnumerable<AppFile> _files;

        public IEnumerable<AppFile> Files
        {
            get
            {
                if (_files != null)
                {
                    // A new list is built on each call, and a null backing value stays null rather
                    // than becoming empty.
                    return _files.ToList();
                }

                return null;
            }

            internal set
            {
                _files = value;
            }
        }

        private List<AppFile> _oriFiles;

        public List<AppFile> OriFiles
        {
            get
            {
                if (_oriFiles != null)
                {
                    return _oriFiles.ToList();
                }
                return null;
            }
            set
            {
                _oriFiles = value;
            }
        }

        public string EntryDll { get; internal set; }

        public string StartupWindow { get; internal set; }

        public string EntryDllFullName
        {
            get
            {
                // Resolves EntryDll against the folder AppHelper reports for this app, so EntryDll
                // must be set before this is read.
                return System.IO.Path.Combine(AppHelper.GetAppFolder(this), EntryDll);
            }
        }

        public bool EntryDllFileExist()
        {
            return System.IO.File.Exists(this.EntryDllFullName);
        }
    }
}
