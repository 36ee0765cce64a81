/*
 * Tests TlvHelper parsing of tag-length-value buffers and the base64url helpers in Utility. The
 * Tlv helper builds each element as a 16-bit tag, then a 16-bit value length, then the value
 * bytes, both written by BitConverter in machine byte order. The tests cover nested containers,
 * repeated and empty tags, truncated input, and the base64url round trip.
 */
using System;
using System.Linq;
using FidoManager.Asm;
using FidoManager.Uaf;
using Xunit;

namespace Security.Tests
{
    public class TlvTests
    {
        /// <summary>
        /// Example: Tlv(0x2810, 2, 3) gives 10 28 02 00 02 03 on a little-endian machine.
        /// </summary>
        static byte[] Tlv(ushort tag, params byte[] value)
        {
            return BitConverter.GetBytes(tag).Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();
        }

        [Fact]
        public void ParsesNestedContainerWithRepeatsAndEmptyValues()
        {
            byte[] inner = Tlv(0x2808, 0, 0).Concat(Tlv(0x2810, 1)).Concat(Tlv(0x2810, 2, 3)).Concat(Tlv(0x2801)).ToArray();
            // With true, the outer 0x3601 element spans the whole buffer, so its value is parsed
            // and the inner tags become searchable.
            var tlv = new TlvHelper(Tlv(0x3601, inner), true);

            Assert.Equal(0, tlv.GetUint16(0x2808));
            // Repeated tags are kept in order, and the index argument picks an occurrence, as the
            // next two lines show.
            Assert.Equal(2, tlv.GetTagCount(0x2810));
            Assert.Equal(new byte[] { 1 }, tlv.GetBytes(0x2810, 0));
            Assert.Equal(new byte[] { 2, 3 }, tlv.GetBytes(0x2810, 1));
            Assert.Equal(1, tlv.GetTagCount(0x2801));
            // A zero-length value reads back as null, yet it still counts as present, and ToBytes
            // reproduces its 4-byte header.
            Assert.Null(tlv.GetBytes(0x2801));
            Assert.Equal(Tlv(0x2801), new TlvHelper(Tlv(0x2801)).ToBytes());

            // Only a first element that spans the buffer is a container.
            var flat = new TlvHelper(Tlv(0x2808, 0, 0).Concat(Tlv(0x2810, Tlv(0x2801, 5))).ToArray(), true);
            // Here the first element does not span the buffer, so the 0x2810 value is returned raw
            // and its nested element is not parsed.
            Assert.Equal(Tlv(0x2801, 5), flat.GetBytes(0x2810));
        }

        [Fact]
        public void RefusesTruncatedHeaderOrValue()
        {
            // Three bytes cannot hold the 4-byte header.
            Assert.Throws<FormatException>(() => new TlvHelper(new byte[] { 0x08, 0x28, 0x02 }));
            // The header declares 3 value bytes, but Take(6) leaves only 2 after the 4-byte
            // header.
            Assert.Throws<FormatException>(() => new TlvHelper(Tlv(0x2808, 1, 2, 3).Take(6).ToArray()));
        }

        [Fact]
        public void Base64UrlRoundTripsWithoutPlusSlashOrPadding()
        {
            // These bytes are chosen so standard Base64 contains both '+' and '/' and ends in
            // padding, which the URL form must replace or drop.
            byte[] data = { 0xFB, 0xFF, 0xBF, 0x3E };
            Assert.Contains("+", Convert.ToBase64String(data));
            Assert.Contains("/", Convert.ToBase64String(data));
            Assert.EndsWith("=", Convert.ToBase64String(data));

            string url = data.ToBase64UrlString();
            Assert.Equal("-_-_Pg", url);
            Assert.Equal(data, Utility.FromBase64UrlString(url));
        }
    }
}
