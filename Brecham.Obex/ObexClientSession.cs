/*
 * Drives the client side of an OBEX session over a byte stream. Each public method builds a
 * request packet with ObexPdu and sends it through Exchange, which reads the reply; Check then
 * throws ObexResponseException unless the reply code is the expected one. Connect records the
 * server's maximum packet size and, if the reply has one, its Connection Id header, which Request
 * appends to every later request. GetTo and Put run operations that span several packets. Begin
 * marks such an operation as in progress, so that Abort, possibly from another thread, can send an
 * abort request and make the operation's next Exchange throw. Put hands its packet loop to
 * ObexPutStream, which shares m_maxPacket, m_inOp and Exchange.
 */
using System;
using System.IO;
using System.Text;

namespace Brecham.Obex
{
    public class ObexClientSession
    {
        Stream m_peer;
        /// <summary>
        /// Sent in Connect as the largest packet this client accepts; only its low 16 bits are
        /// sent.
        /// </summary>
        int m_bufferSize;
        // the OBEX minimum, till Connect gives the server's
        internal int m_maxPacket = 255;
        /// <summary>
        /// The whole 5-byte Connection Id header, id byte included, which Request appends verbatim;
        /// null until a Connect reply carries one.
        /// </summary>
        byte[] m_connId;
        object m_lock = new object();
        /// <summary>
        /// True from Begin until a Get or Put ends; while it is false, Abort sends nothing.
        /// </summary>
        internal bool m_inOp;
        /// <summary>
        /// Set by Abort; it makes in-operation Exchange calls throw until the next Begin clears it.
        /// </summary>
        bool m_aborted;

        public ObexClientSession(Stream peer, int bufferSize)
        {
            this.m_peer = peer;
            this.m_bufferSize = bufferSize;
        }

        public void Connect()
        {
            Connect(null);
        }

        public void Connect(byte[] target)
        {
            // Version 0x10, flags 0, then the client's maximum packet length, big-endian: a buffer
            // size of 65535 gives FF FF.
            ObexPdu pdu = Request(0x80, 0x10, 0, (byte)(this.m_bufferSize >> 8), (byte)this.m_bufferSize);
            if (null != target)
            {
                pdu.AddHeader(0x46, target, 0, target.Length);
            }
            byte[] rsp = Check(Exchange(pdu, false), 0xA0);
            // Bytes 5-6 of the reply hold the server's maximum packet length; for example 04 00
            // sets 1024, which bounds every later Put packet.
            this.m_maxPacket = ObexPdu.GetUInt16(rsp, 5);
            // Headers start after the 7-byte Connect reply prefix, and NextHeader steps over each
            // header by its encoded size.
            for (int i = 7; i < rsp.Length; i = ObexPdu.NextHeader(rsp, i))
            {
                if (0xCB == rsp[i])
                {
                    this.m_connId = new byte[5];
                    Array.Copy(rsp, i, this.m_connId, 0, 5);
                }
            }
        }

        public void Disconnect()
        {
            Check(Exchange(Request(0x81), false), 0xA0);
        }

        public void SetPath(string name)
        {
            // Flags 2 and constants 0; SetPathUp instead sends flags 3 with no Name header.
            ObexPdu pdu = Request(0x85, 2, 0);
            pdu.AddText(0x01, name);
            Check(Exchange(pdu, false), 0xA0);
        }

        public void SetPathUp()
        {
            Check(Exchange(Request(0x85, 3, 0), false), 0xA0);
        }

        public void SetPathReset()
        {
            SetPath("");
        }

        public void GetTo(Stream dst, string name, string type)
        {
            ObexPdu pdu = Begin(0x83, name, type);
            try
            {
                while (true)
                {
                    // Passing true lets a pending Abort stop the loop here with
                    // InvalidOperationException.
                    byte[] rsp = Exchange(pdu, true);
                    for (int i = 3; i < rsp.Length; i = ObexPdu.NextHeader(rsp, i))
                    {
                        // Body 48 and End of Body 49
                        if (0x48 == (rsp[i] & 0xFE))
                        {
                            // A header's length counts its own 3 bytes, so a 0x001C header writes
                            // 25 bytes.
                            dst.Write(rsp, i + 3, ObexPdu.GetUInt16(rsp, i + 1) - 3);
                        }
                    }
                    // 0x90 is Continue, so the loop asks for the next part with a bare Get that
                    // carries only the connection id; any other code ends the loop, and any code
                    // but 0xA0 throws.
                    if (0x90 != rsp[0])
                    {
                        Check(rsp, 0xA0);
                        return;
                    }
                    pdu = Request(0x83);
                }
            }
            finally
            {
                // Cleared on every exit, so that a later Abort sends nothing.
                this.m_inOp = false;
            }
        }

        public ObexPutStream Put(string name, string type)
        {
            return new ObexPutStream(this, Begin(0x02, name, type));
        }

        public void PutFrom(Stream src, string name, string type)
        {
            ObexPutStream ps = Put(name, type);
            // This only sets the read chunk size; ObexPutStream itself splits the data into
            // packets.
            byte[] buf = new byte[this.m_maxPacket];
            int count;
            while (0 < (count = src.Read(buf, 0, buf.Length)))
            {
                ps.Write(buf, 0, count);
            }
            ps.Close();
        }

        public void Delete(string name)
        {
            // A final Put (0x82) with a name and no body header.
            ObexPdu pdu = Request(0x82);
            pdu.AddText(0x01, name);
            Check(Exchange(pdu, false), 0xA0);
        }

        public void Abort()
        {
            if (!this.m_inOp)
            {
                return;
            }
            this.m_aborted = true;
            // Passes false so that the flag set just above does not refuse the abort request
            // itself.
            Check(Exchange(Request(0xFF), false), 0xA0);
        }

        ObexPdu Begin(byte opcode, string name, string type)
        {
            // Clears an earlier Abort so that this operation can exchange packets.
            this.m_aborted = false;
            this.m_inOp = true;
            ObexPdu pdu = Request(opcode);
            if (null != name)
            {
                pdu.AddText(0x01, name);
            }
            if (null != type)
            {
                // The type is sent as null-terminated ASCII; "text/x-vCard" gives a header of
                // length 0x0010.
                byte[] data = Encoding.ASCII.GetBytes(type + "\0");
                pdu.AddHeader(0x42, data, 0, data.Length);
            }
            return pdu;
        }

        internal ObexPdu Request(byte opcode, params byte[] fields)
        {
            ObexPdu pdu = new ObexPdu(opcode);
            pdu.Add(fields);
            if (null != this.m_connId)
            {
                pdu.Add(this.m_connId);
            }
            return pdu;
        }

        // One exchange at a time: an Abort from another thread waits for the one in flight.
        internal byte[] Exchange(ObexPdu request, bool inOp)
        {
            lock (this.m_lock)
            {
                if (inOp && this.m_aborted)
                {
                    throw new InvalidOperationException("ExMsg_AbortingInProgress");
                }
                byte[] buf = request.ToArray();
                this.m_peer.Write(buf, 0, buf.Length);
                return ObexPdu.Read(this.m_peer);
            }
        }

        internal static byte[] Check(byte[] rsp, byte code)
        {
            if (code != rsp[0])
            {
                throw new ObexResponseException(rsp[0]);
            }
            return rsp;
        }
    }
}
