/*
 * Contract shared by the HTTP and FTP downloaders for whole-file downloads into memory.
 */
using System.IO;
namespace Upgrade
{
    public interface IFileDownload
    {
        byte[] Download(UpgradeFileItem upgradeItem, string url);
        Stream Download(string url);
    }
}
