/*
 * Downloads a whole file over HTTP into memory, with an optional credential. Like the FTP
 * downloader, it returns either a byte array that tracks progress on an UpgradeFileItem or a
 * rewound stream. Each call builds its own request, waits up to the configured timeout for a
 * response and aborts with an exception if none has arrived. Apart from the credential, calls
 * share no state.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;

namespace Upgrade
{
    public class HttpFileDownloader : IFileDownload
    {

        public HttpFileDownloader(NetworkCredential credential)
        {
            this.credential = credential;
        }

        private NetworkCredential credential;
        const int BUFFERSIZE = 2048;
        public byte[] Download(UpgradeFileItem fileItem, string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (credential != null)
            {
                request.Credentials = credential;
            }
            request.Timeout =Config.ConnectTimeOutMS;

            //Set up the Asynchronous result and then wait for either the timeout
            //or the method to complete with the WaitOne method.
            var asyncResult = request.BeginGetResponse(null, null);
            // WaitOne returns after the timeout even if the response is still pending; IsCompleted
            // then decides between reading and aborting.
            asyncResult.AsyncWaitHandle.WaitOne(Config.ConnectTimeOutMS, false);
            if (asyncResult.IsCompleted)
            {
                // EndGetResponse throws a WebException for error statuses such as 404, so these
                // reach the caller as exceptions rather than as empty results.
                var response = request.EndGetResponse(asyncResult);

                byte[] buffer = new byte[BUFFERSIZE];

                using (Stream rsStream = response.GetResponseStream())
                {
                    int readSize = rsStream.Read(buffer, 0, BUFFERSIZE);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        while (readSize > 0)
                        {
                            // Counted only for non-empty chunks, before each write: a 5000-byte
                            // body with the 2048 buffer adds 2048, 2048 and 904.
                            fileItem.ReceivedSize += readSize;
                            ms.Write(buffer, 0, readSize);
                            readSize = rsStream.Read(buffer, 0, BUFFERSIZE);

                        }

                        return ms.ToArray();
                    }

                }

            }
            else
            {
                request.Abort();
                throw new Exception("连接超时");
            }
        }

        public Stream Download(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (credential != null)
            {
                request.Credentials = credential;
            }
            request.Timeout = Config.ConnectTimeOutMS;

            //Set up the Asynchronous result and then wait for either the timeout
            //or the method to complete with the WaitOne method.
            var asyncResult = request.BeginGetResponse(null, null);
            asyncResult.AsyncWaitHandle.WaitOne(Config.ConnectTimeOutMS, false);
            if (asyncResult.IsCompleted)
            {
                var response = request.EndGetResponse(asyncResult);

                byte[] buffer = new byte[BUFFERSIZE];

                using (Stream rsStream = response.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    int readSize = rsStream.Read(buffer, 0, BUFFERSIZE);
                    while (readSize > 0)
                    {
                        ms.Write(buffer, 0, readSize);
                        readSize = rsStream.Read(buffer, 0, BUFFERSIZE);
                    }

                    // The stream is rewound and left open; the caller owns it and must dispose it.
                    ms.Position = 0;
                    return ms;
                }

            }
            else
            {
                request.Abort();
                throw new Exception("连接超时");
            }
        }
    }
}
