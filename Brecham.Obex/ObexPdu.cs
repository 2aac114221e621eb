/*
 * Builds outgoing OBEX packets in a MemoryStream and parses incoming ones. The constructor
 * reserves the two length bytes, Add and AddHeader append fields and headers, and ToArray fills in
 * the total length. The static helpers read one whole packet from a stream and walk its headers,
 * so ObexClientSession and ObexPutStream never handle the framing themselves.
 */
using System;
using System.IO;
using System.Text;

namespace Brecham.Obex
{
    // An OBEX packet: opcode or response code, big-endian length, fields and headers.
    public class ObexPdu
    {
        MemoryStream m_buf = new MemoryStream();

        internal ObexPdu(byte opcode)
        {
            this.m_buf.WriteByte(opcode);
            // Bytes 1-2 are left free for the length that ToArray writes, so Length counts them
            // from the start.
            this.m_buf.SetLength(3);
            this.m_buf.Position = 3;
        }

        internal int Length
        {
            get
            {
                return (int)this.m_buf.Length;
            }
        }

        internal void SetFinal()
        {
            // Sets the final bit in place, so Put 0x02 becomes 0x82; GetBuffer allows changing a
            // byte already written without moving the position.
            this.m_buf.GetBuffer()[0] |= 0x80;
        }

        internal void Add(byte[] bytes)
        {
            this.m_buf.Write(bytes, 0, bytes.Length);
        }

        internal void AddHeader(byte id, byte[] data, int offset, int count)
        {
            this.m_buf.WriteByte(id);
            // The length counts the id and the two length bytes, so 25 data bytes give 00 1C.
            this.m_buf.WriteByte((byte)((count + 3) >> 8));
            this.m_buf.WriteByte((byte)(count + 3));
            this.m_buf.Write(data, offset, count);
        }

        // UTF-16 big-endian ending in 00 00; an empty text is a header with no data.
        internal void AddText(byte id, string text)
        {
            // Nine characters with the terminator give 18 bytes and a header of length 0x0015.
            byte[] data = Encoding.BigEndianUnicode.GetBytes(0 == text.Length ? text : text + "\0");
            AddHeader(id, data, 0, data.Length);
        }

        internal byte[] ToArray()
        {
            byte[] pdu = this.m_buf.ToArray();
            pdu[1] = (byte)(pdu.Length >> 8);
            pdu[2] = (byte)pdu.Length;
            return pdu;
        }

        internal static int GetUInt16(byte[] buf, int offset)
        {
            return (buf[offset] << 8) | buf[offset + 1];
        }

        // The offset of the header after the one at offset.
        internal static int NextHeader(byte[] pdu, int offset)
        {
            // The top two bits of the id give the header's form: 10 means a one-byte value, 11 a
            // four-byte value such as Connection Id 0xCB, and 00 or 01 a two-byte length that
            // covers the whole header.
            switch (pdu[offset] & 0xC0)
            {
                case 0x80:
                    return offset + 2;
                case 0xC0:
                    return offset + 5;
                default:
                    return offset + GetUInt16(pdu, offset + 1);
            }
        }

        internal static byte[] Read(Stream peer)
        {
            byte[] head = new byte[3];
            ReadFully(peer, head, 0, 3);
            // The length in bytes 1-2 is that of the whole packet, head included.
            byte[] pdu = new byte[GetUInt16(head, 1)];
            head.CopyTo(pdu, 0);
            ReadFully(peer, pdu, 3, pdu.Length - 3);
            return pdu;
        }

        static void ReadFully(Stream peer, byte[] buf, int offset, int count)
        {
            while (0 < count)
            {
                // Stream.Read may return fewer bytes than asked for, so this loops until count
                // bytes have arrived.
                int read = peer.Read(buf, offset, count);
                if (0 == read)
                {
                    throw new EndOfStreamException("The peer closed the stream.");
                }
                offset += read;
                count -= read;
            }
        }
    }
}
