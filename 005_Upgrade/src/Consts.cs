/*
 * Shared names of the app list file and the platform, backup and download folders.
 */
namespace Upgrade
{
    internal class Consts
    {
        public const string FILE_APPLIST = "AppList.xml";

        public const string FOLDER_PLATFORM = "Platform";

        public const string FOLDER_BACKUP = "Backup";

        public const string FOLDER_DOWNLOAD = "Upgrade";
    }
}
