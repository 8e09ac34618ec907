/*
 * Checks that ZLibHelper.Decompress restores bytes packed by TestServer.ZLibCompress or
 * ZLibHelper.Compress, and throws ZLibException on damaged or cut input.
 */
using System.Linq;
using System.Text;
using QUABETRO;
using Xunit;

namespace Security.Tests
{
    public class ZLibTests
    {
        /// <summary>
        /// The numbers 0 to 19999 joined by commas, a long repetitive input.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 20000)));

        [Fact]
        public void WhatZLibPacksUnpacksToTheSameBytes()
        {
            byte[] packed = TestServer.ZLibCompress(Data);
            byte[] unpacked;
            ZLibHelper.Decompress(packed, 0, packed.Length, out unpacked);
            Assert.Equal(Data, unpacked);

            // Second round trip uses ZLibHelper's own Compress and overwrites packed.
            ZLibHelper.Compress(Data, 0, Data.Length, out packed);
            ZLibHelper.Decompress(packed, 0, packed.Length, out unpacked);
            Assert.Equal(Data, unpacked);
        }

        [Fact]
        public void DamagedOrCutDataThrows()
        {
            byte[] packed = TestServer.ZLibCompress(Data);
            byte[] unpacked;
            // Inverting every bit of the middle byte damages the stream body.
            packed[packed.Length / 2] ^= 0xFF;
            Assert.Throws<ZLibException>(() => ZLibHelper.Decompress(packed, 0, packed.Length, out unpacked));

            // Packed again because the previous copy was altered; the shorter length below cuts
            // off the last 10 bytes.
            packed = TestServer.ZLibCompress(Data);
            Assert.Throws<ZLibException>(() => ZLibHelper.Decompress(packed, 0, packed.Length - 10, out unpacked));
        }
    }
}
