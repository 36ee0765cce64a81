/*
 * Builds and parses tag-length-value buffers in which the tag and the length are each two bytes in
 * the machine's byte order, via BitConverter. Values are kept per tag in a list, so a tag can
 * repeat. The parsing constructor fills the tag map, optionally unwrapping one outer tag that
 * spans the whole buffer. The Add overloads encode strings as ASCII, 16-bit numbers via
 * BitConverter, and single bytes. The getters read a value by tag and occurrence index, and
 * ToBytes writes the map back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;

namespace FidoManager.Asm
{
    internal class TlvHelper
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(TlvHelper));
        const int BYTES_IN_TAG = 2; //Tag is 2 Bytes
        const int BYTES_IN_LENGTH = 2; //Length is 2 Bytes

        /// <summary>
        /// Values per tag keep their order of adding or parsing; a parsed zero-length value is
        /// stored as null, while Add stores an empty array.
        /// </summary>
        Dictionary<ushort, List<byte[]>> m_Tlv = new Dictionary<ushort, List<byte[]>>();
        private System.Text.Encoding encoder = System.Text.Encoding.ASCII;

        public TlvHelper()
        {

        }

        /// <summary>
        /// Reads headers and values until the buffer ends. An empty array yields no tags, and a
        /// header cut short or a length running past the end throws FormatException.
        /// </summary>
        public TlvHelper(byte[] tlv, bool nested = false)
        {
            int curIndex = 0;
            while (curIndex < tlv.Length)
            {
                if (curIndex + BYTES_IN_TAG + BYTES_IN_LENGTH > tlv.Length)
                {
                    throw new FormatException("Incorrect format in TLV (Incomplete header)");
                }

                ushort tag = BitConverter.ToUInt16(tlv, curIndex);
                curIndex += BYTES_IN_TAG;
                ushort length = BitConverter.ToUInt16(tlv, curIndex);
                curIndex += BYTES_IN_LENGTH;

                // With nested set, if the first header's length covers exactly the rest of the
                // buffer, that outer header is dropped and the inner header is read instead. For
                // example, a 12-byte buffer whose first length is 8 has curIndex 4, and 4 + 8 ==
                // 12, so bytes 4-7 give the tag and length used. Clearing the flag makes this
                // happen at most once.
                if (nested && curIndex == BYTES_IN_TAG + BYTES_IN_LENGTH && curIndex + length == tlv.Length)
                {
                    tag = BitConverter.ToUInt16(tlv, curIndex);
                    curIndex += BYTES_IN_TAG;
                    length = BitConverter.ToUInt16(tlv, curIndex);
                    curIndex += BYTES_IN_LENGTH;
                    nested = false;
                }

                byte[] value = null;
                if (length > 0)
                {
                    value = new byte[length];
                    if (curIndex + length > tlv.Length)
                    {
                        throw new FormatException("Incorrect format in TLV: Length not satisfied for tag " + tag);
                    }
                    Array.Copy(tlv, curIndex, value, 0, length);
                    curIndex += length;
                }

                List<byte[]> values;
                if (!m_Tlv.TryGetValue(tag, out values))
                {
                    values = new List<byte[]>();
                    values.Add(value);
                    m_Tlv.Add(tag, values);
                }
                else
                {
                    values.Add(value);
                }
            }
        }

        /// <summary>
        /// Starts the map with the tag holding one empty value, which ToBytes writes as a bare
        /// 4-byte header.
        /// </summary>
        public TlvHelper(UInt16 tag)
        {
            Add(tag, new byte[0]);
        }

        /// <summary>
        /// A null string is stored as an empty value; the ASCII encoder replaces characters outside
        /// ASCII with '?'.
        /// </summary>
        public void Add(UInt16 tag, string value)
        {
            if (value != null)
            {
                Add(tag, encoder.GetBytes(value));
            }
            else
            {
                Add(tag, new byte[0]);
            }
        }
        public void Add(UInt16 tag, UInt16 value)
        {
            Add(tag, BitConverter.GetBytes(value));
        }

        public void AddByte(UInt16 tag, byte value)
        {
            byte[] val = new byte[1];
            val[0] = value;
            Add(tag, val);
        }

        public void Add(UInt16 tag)
        {
            Add(tag, new byte[0]);
        }

        public void Add(UInt16 tag, byte[] value)
        {
            List<byte[]> values;
            if (!m_Tlv.TryGetValue(tag, out values))
            {
                values = new List<byte[]>();
                values.Add(value);
                m_Tlv.Add(tag, values);
            }
            else
            {
                values.Add(value);
            }
        }

        public int GetTagCount(UInt16 tag)
        {
            var list = GetValues(tag);
            if (list == null)
            {
                return 0;
            }

            return (list.Count);
        }

        /// <summary>
        /// index selects the occurrence of a repeated tag. An absent tag, an index past the end, or
        /// a null parsed value returns null.
        /// </summary>
        public string GetString(UInt16 tag, int index = 0)
        {
            var list = GetValues(tag);
            if (list != null && list.Count > index)
            {
                if (list[index] != null)
                {
                    return encoder.GetString(list[index]);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the first two bytes of the value. An absent tag, an out-of-range index or a null
        /// value gives 0, which looks the same as a stored 0.
        /// </summary>
        public UInt16 GetUint16(UInt16 tag, int index = 0)
        {
            var list = GetValues(tag);
            if (list != null && list.Count > index)
            {
                if (list[index] != null)
                { 
                    return BitConverter.ToUInt16(list[index], 0);
                }
            }

            return 0;
        }

        public byte GetByte(UInt16 tag, int index = 0)
        {
            var list = GetValues(tag);
            if (list != null && list.Count > index)
            {
                if (list[index] != null && list[index].Length > 0)
                {
                    return list[index][0];
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller's changes alter the map;
        /// returns null when the tag is absent or the parsed value had zero length.
        /// </summary>
        public byte[] GetBytes(UInt16 tag, int index = 0)
        {
            var list = GetValues(tag);
            if (list != null && list.Count > index)
            {
                return list[index];
            }

            return null;
        }

        /// <summary>
        /// Works in two passes: the first sizes the output and the second writes each header and
        /// value. Values of one tag are written together, so tags added in the order A, B, A come
        /// back as A, A, B. Tag order follows the dictionary's enumeration.
        /// </summary>
        public byte[] ToBytes()
        {
            int len = 0;
            int headerLen = BYTES_IN_TAG + BYTES_IN_LENGTH;
            foreach (var kvList in m_Tlv)
            {
                foreach (var val in kvList.Value)
                {
                    // Each value adds a 4-byte header; a 3-byte value, for example, takes 7 bytes.
                    // A parsed zero-length value is null and takes the header alone.
                    len += headerLen;
                    len += val?.Length ?? 0;
                }
            }

            byte[] result = new byte[len];

            int curIndex = 0;
            foreach (var kvList in m_Tlv)
            {
                foreach (var val in kvList.Value)
                {
                    byte[] value = val ?? new byte[0];
                    Array.Copy(BitConverter.GetBytes(kvList.Key), 0, result, curIndex, 2);
                    Array.Copy(BitConverter.GetBytes((UInt16)value.Length), 0, result, curIndex + 2, 2);
                    Array.Copy(value, 0, result, curIndex + headerLen, value.Length);
                    curIndex += (headerLen + value.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// Logs at debug level whenever a tag is absent, so every getter miss leaves a trace.
        /// </summary>
        private List<byte[]> GetValues(UInt16 tag)
        {
            if (m_Tlv.ContainsKey(tag))
            {
                return m_Tlv[tag];
            }

            m_Log.DebugFormat("Warning: Tag [{0}] Not Found", tag);

            return null;
        }
    }
}
