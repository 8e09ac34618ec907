/*
 * Downloads a whole file over FTP into memory, either as a stream rewound to the start or as a
 * byte array that also adds the bytes received to an UpgradeFileItem's ReceivedSize. Both methods
 * run one at a time through the same lock and share one connection group limited to one kept-alive
 * connection. Each waits at most the configured timeout for a response and otherwise aborts with
 * an exception. Without a credential, anonymous login with an empty password is used.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;

namespace Upgrade
{
    public class FtpFileDownloader : IFileDownload
    {
        public FtpFileDownloader(NetworkCredential credential = null, int bufferSize = 2048)
        {
            if (credential != null)
            {
                _credential = credential;
            }

            _bufferSize = bufferSize;
        }

        /// <summary>
        /// Shared by both methods and reassigned on each call; the lock keeps one request in flight
        /// per instance.
        /// </summary>
        private FtpWebRequest ftpWebRequest;

        private int _bufferSize;

        private NetworkCredential _credential = new NetworkCredential("anonymous", "");

        private Object _lockObj = new Object();

        public Stream Download(string url)
        {
            lock (_lockObj)
            {
                ftpWebRequest = (FtpWebRequest)WebRequest.Create(url);
                ftpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpWebRequest.UseBinary = true;
                // The single connection, fixed group name and keep-alive make requests to the same
                // server share one connection rather than open several.
                ftpWebRequest.ServicePoint.ConnectionLimit = 1;
                ftpWebRequest.ConnectionGroupName = "g1";
                ftpWebRequest.KeepAlive = true;
                ftpWebRequest.Timeout = Config.ConnectTimeOutMS;

                ftpWebRequest.Credentials = _credential;

                var asyncResult = ftpWebRequest.BeginGetResponse(null, null);
                // The wait bounds only the time until a response arrives, not the body read that
                // follows.
                asyncResult.AsyncWaitHandle.WaitOne(Config.ConnectTimeOutMS, false);
                if (asyncResult.IsCompleted)
                {
                    using (var resp = (FtpWebResponse)ftpWebRequest.EndGetResponse(asyncResult))
                    using (var stream = resp.GetResponseStream())
                    {
                        int readSize;
                        byte[] buffer = new byte[_bufferSize];

                        readSize = stream.Read(buffer, 0, _bufferSize);

                        var ms = new MemoryStream();

                        while (readSize > 0)
                        {
                            ms.Write(buffer, 0, readSize);
                            readSize = stream.Read(buffer, 0, _bufferSize);
                        }

                        // Rewound so the caller reads from the start; the MemoryStream outlives
                        // the using block, and the caller owns it.
                        ms.Position = 0;
                        return ms;
                    }

                }
                else
                {
                    ftpWebRequest.Abort();
                    throw new Exception("连接超时");
                }
            }
        }
     

        public byte[] Download(UpgradeFileItem upgradeItem, string url)
        {
            lock (_lockObj)
            {
                ftpWebRequest = (FtpWebRequest)WebRequest.Create(url);
                ftpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpWebRequest.UseBinary = true;
                ftpWebRequest.ServicePoint.ConnectionLimit = 1;
                ftpWebRequest.ConnectionGroupName = "g1";
                ftpWebRequest.KeepAlive = true;

                ftpWebRequest.Credentials = _credential;

                var asyncResult = ftpWebRequest.BeginGetResponse(null, null);
                asyncResult.AsyncWaitHandle.WaitOne(Config.ConnectTimeOutMS, false);
                if (asyncResult.IsCompleted)
                {
                    using (var resp = (FtpWebResponse)ftpWebRequest.EndGetResponse(asyncResult))
                    using (var stream = resp.GetResponseStream())
                    {
                        int readSize;

                        byte[] buffer = new byte[_bufferSize];

                        var ms = new MemoryStream();

                        readSize = stream.Read(buffer, 0, _bufferSize);
                        // ReceivedSize grows with each chunk, so it can be polled for progress
                        // during the download. A 5000-byte file with a 2048 buffer adds 2048,
                        // 2048, 904 and a final 0.
                        upgradeItem.ReceivedSize += readSize;

                        while (readSize > 0)
                        {
                            ms.Write(buffer, 0, readSize);
                            readSize = stream.Read(buffer, 0, _bufferSize);
                            upgradeItem.ReceivedSize += readSize;
                        }

                        return ms.ToArray();
                    }
                }
                else
                {
                    ftpWebRequest.Abort();
                    throw new Exception("连接超时");
                }
            }
        }
    }
}
