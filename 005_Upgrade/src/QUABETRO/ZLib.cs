/*
 * Wraps the native zlib library through P/Invoke. Each call is routed at run time to the libz32 or
 * libz64 build, chosen by the process's pointer size. ZLibHelper's static constructor puts the
 * base directory's Amd64 or Win32 subfolder at the front of the process Path, which lets a Windows
 * load of the native library find the matching build there. Compress and Decompress run whole byte
 * ranges through ZLibStream in memory. FixedArray pins a managed array, so native code can be
 * given stable element addresses while the pin is held.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QUABETRO
{
    internal static class ZLib
    {
        /// <summary>
        /// Passed to every init call with the size of z_stream. zlib uses both values to reject a
        /// caller whose header version or struct layout does not match the loaded library.
        /// </summary>
        internal const string ZLibVersion = "1.2.5";
        internal const int MAX_WBITS = 15;
        internal const int DEF_MEM_LEVEL = 8;
        internal const int Z_DEFAULT_STRATEGY = 0;

        internal const uint VERSIONMADEBY = 0;

        private const int Z_DEFLATED = 8;
        /// <summary>
        /// Read once, when the class is first used. A value of true means a 64-bit process, and
        /// each wrapper below then calls into libz64.
        /// </summary>
        private static bool Is64 = (IntPtr.Size == 8);

        [DllImport("libz32", EntryPoint = "inflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]private static extern int inflateInit2_32(ref z_stream strm, int windowBits, string version, int stream_size);
        [DllImport("libz64", EntryPoint = "inflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]private static extern int inflateInit2_64(ref z_stream strm, int windowBits, string version, int stream_size);
        [DllImport("libz32", EntryPoint = "deflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]private static extern int deflateInit2_32(ref z_stream strm,int level,int method,int windowBits,int memLevel,int strategy,string version,int stream_size);
        [DllImport("libz64", EntryPoint = "deflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]private static extern int deflateInit2_64(ref z_stream strm,int level,int method,int windowBits,int memLevel,int strategy,string version,int stream_size);
        [DllImport("libz32", EntryPoint = "inflate", ExactSpelling = true)]private static extern int inflate_32(ref z_stream strm, ZLibFlush flush);
        [DllImport("libz64", EntryPoint = "inflate", ExactSpelling = true)] private static extern int inflate_64(ref z_stream strm, ZLibFlush flush);
        [DllImport("libz32", EntryPoint = "deflate", ExactSpelling = true)]private static extern int deflate_32(ref z_stream strm, ZLibFlush flush);
        [DllImport("libz64", EntryPoint = "deflate", ExactSpelling = true)]private static extern int deflate_64(ref z_stream strm, ZLibFlush flush);
        [DllImport("libz32", EntryPoint = "inflateEnd", ExactSpelling = true)]private static extern int inflateEnd_32(ref z_stream strm);
        [DllImport("libz64", EntryPoint = "inflateEnd", ExactSpelling = true)]private static extern int inflateEnd_64(ref z_stream strm);
        [DllImport("libz32", EntryPoint = "deflateEnd", ExactSpelling = true)]private static extern int deflateEnd_32(ref z_stream strm);
        [DllImport("libz64", EntryPoint = "deflateEnd", ExactSpelling = true)]private static extern int deflateEnd_64(ref z_stream strm);

        /// <summary>
        /// The windowBits enum value is cast directly to the int that zlib receives. The return
        /// value is zlib's status code and is not checked here.
        /// </summary>
        internal static int inflateInit(ref z_stream strm, ZLibOpenType windowBits)
        {
            if (Is64)
                return inflateInit2_64(ref strm, (int)windowBits, ZLibVersion, Marshal.SizeOf(typeof(z_stream)));
            else
                return inflateInit2_32(ref strm, (int)windowBits, ZLibVersion, Marshal.SizeOf(typeof(z_stream)));
        }
        /// <summary>
        /// Always uses the deflate method (Z_DEFLATED), memory level 8 and the default strategy.
        /// Only the level and windowBits vary from call to call.
        /// </summary>
        internal static int deflateInit(ref z_stream strm, CompressionLevel level, ZLibWriteType windowBits)
        {
            if (Is64)
                return deflateInit2_64(ref strm, (int)level, Z_DEFLATED, (int)windowBits, DEF_MEM_LEVEL, Z_DEFAULT_STRATEGY, ZLibVersion, Marshal.SizeOf(typeof(z_stream)));
            else
                return deflateInit2_32(ref strm, (int)level, Z_DEFLATED, (int)windowBits, DEF_MEM_LEVEL, Z_DEFAULT_STRATEGY, ZLibVersion, Marshal.SizeOf(typeof(z_stream)));
        }
        
        internal static int inflate(ref z_stream strm, ZLibFlush flush)
        {
            if (Is64)
                return inflate_64(ref strm, flush);
            else
                return inflate_32(ref strm, flush);
        }
        internal static int deflate(ref z_stream strm, ZLibFlush flush)
        {
            if (Is64)
                return deflate_64(ref strm, flush);
            else
                return deflate_32(ref strm, flush);
        }
        internal static int inflateEnd(ref z_stream strm)
        {
            if (Is64)
                return inflateEnd_64(ref strm);
            else
                return inflateEnd_32(ref strm);
        }
        internal static int deflateEnd(ref z_stream strm)
        {
            if (Is64)
                return deflateEnd_64(ref strm);
            else
                return deflateEnd_32(ref strm);
        }
    }

    [Serializable]
    internal class ZLibException : System.ApplicationException
    {
        public ZLibException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Builds its message from a zlib return code, optionally with the stream's last error
        /// text.
        /// </summary>
        public ZLibException(int errorCode) : base(GetMsg(errorCode, null)){ }
        public ZLibException(int errorCode, string lastStreamError): base(GetMsg(errorCode, lastStreamError)) { }

        /// <summary>
        /// Builds "ZLib error &lt;code&gt;: &lt;text&gt;", where the text comes from
        /// ZLibReturnCode.GetMessage. A non-empty lastStreamError is added as " (&lt;detail&gt;)"; a
        /// null or empty one adds nothing.
        /// </summary>
        private static string GetMsg(int errorCode, string lastStreamError)
        {
            string msg = "ZLib error " + errorCode + ": " + ZLibReturnCode.GetMessage(errorCode);
            if (lastStreamError != null && lastStreamError.Length > 0)
                msg += " (" + lastStreamError + ")";
            return msg;
        }
    }

    internal class ZLibStream:DeflateStream
    {
        public ZLibStream(Stream stream, CompressionMode mode):base(stream, mode)
        {
        }
        public ZLibStream(Stream stream, CompressionMode mode, bool leaveOpen): base(stream, mode, leaveOpen)
        {
        }
        public ZLibStream(Stream stream, CompressionMode mode, CompressionLevel level): base(stream, mode, level)
        {
        }
        public ZLibStream(Stream stream, CompressionMode mode, CompressionLevel level, bool leaveOpen):
            base(stream, mode, level, leaveOpen)
        {		
        }

        /// <summary>
        /// These two overrides pick the ZLib value of the same enum types that inflateInit and
        /// deflateInit take as windowBits.
        /// </summary>
        protected override ZLibOpenType OpenType
        {
            get{return ZLibOpenType.ZLib;}
        }

        protected override ZLibWriteType WriteType
        {
            get{return ZLibWriteType.ZLib;}
        }
    }

    /// <summary>
    /// Holds a pinned GCHandle for its lifetime, so the garbage collector cannot move the array
    /// while native code holds element addresses. Addresses taken from it must not be used after
    /// Dispose or finalization.
    /// </summary>
    internal class FixedArray: IDisposable
    {
        private System.Runtime.InteropServices.GCHandle pHandle;
        private Array pArray;
        public FixedArray(Array array)
        {
            pArray = array;
            pHandle = System.Runtime.InteropServices.GCHandle.Alloc(array, System.Runtime.InteropServices.GCHandleType.Pinned);
        }

        /// <summary>
        /// Frees the pin when the object is collected without being disposed.
        /// </summary>
        ~FixedArray()
        {
            pHandle.Free();
        }

        public void Dispose()
        {
            pHandle.Free();
            // After Dispose has freed the handle, the finalizer no longer runs.
            GC.SuppressFinalize(this);
        }

        public IntPtr this[int idx]{get{
            // Returns the address of element idx inside the pinned array.
            return System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(pArray, idx);
        }}

        public static implicit operator IntPtr(FixedArray fixedArray)
        {
            // Converting to IntPtr yields the address of the first element.
            return fixedArray[0];
        }
    }

    /// <summary>   A ZLib helper. </summary>
    internal static class ZLibHelper
    {
        static ZLibHelper()
        {
            // The Path variable is changed only for this process. Native libraries found through
            // the search path can then load from the matching architecture folder under the base
            // directory.
            string path = Environment.GetEnvironmentVariable("Path");
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (Environment.Is64BitProcess ? "Amd64" : "Win32")) + ";" + path;
            Environment.SetEnvironmentVariable("Path", path, EnvironmentVariableTarget.Process);
        }

        /// <summary>   压缩. </summary>
        ///
        /// <param name="inData">           The in data. </param>
        /// <param name="outData">          [out] The out data. </param>
        /// <param name="level">            (Optional) The level. </param>
        public static void Compress(byte[] inData, int index, int count, out byte[] outData, CompressionLevel level = CompressionLevel.Default)
        {
            using (MemoryStream om = new MemoryStream())
            {
                using (ZLibStream s = new ZLibStream(om, CompressionMode.Compress, level))
                {
                    // The inner using must close the ZLibStream before ToArray is called, so the
                    // last compressed bytes are written to om first.
                    s.Write(inData, index, count);
                }
                // MemoryStream.ToArray still works after the stream has been closed.
                outData = om.ToArray();
            }
        }

        /// <summary>   解压缩. </summary>
        ///
        /// <param name="inData">   The in data. </param>
        /// <param name="outData">  [out] The out data. </param>
        public static void Decompress(byte[] inData, int index, int count, out byte[] outData)
        {
            using (MemoryStream om = new MemoryStream())
            {
                // Decompresses only the count bytes that start at index in inData.
                using (ZLibStream s = new ZLibStream(new MemoryStream(inData, index, count), CompressionMode.Decompress))
                {
                    byte[] vBuffer = new byte[3 * 1024];
                    int iLen;
                    // Reads in 3 KB chunks until Read returns 0, then appends each chunk to om.
                    while ((iLen = s.Read(vBuffer, 0, vBuffer.Length)) > 0)
                    {
                        om.Write(vBuffer, 0, iLen);
                    }
                }
                outData = om.ToArray();
            }
        }
    }
}
