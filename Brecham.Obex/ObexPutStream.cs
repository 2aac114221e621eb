/*
 * Sends the body of an OBEX Put as a write-only stream. Writes collect in m_body until the current
 * packet is full; Send then adds a Body header and exchanges the packet through the session. The
 * first packet, from the session, already carries the name and type, and each later packet carries
 * only the connection id. Close sends the remainder under End of Body with the final bit set. Send
 * also clears the session's in-operation flag once the Put ends or fails.
 */
using System;
using System.IO;

namespace Brecham.Obex
{
    public class ObexPutStream : Stream
    {
        ObexClientSession m_sess;
        ObexPdu m_pdu;
        MemoryStream m_body = new MemoryStream();
        bool m_finished;

        internal ObexPutStream(ObexClientSession sess, ObexPdu first)
        {
            this.m_sess = sess;
            this.m_pdu = first;
        }

        // The body bytes that fit in the packet beside its headers.
        int Room()
        {
            // Maximum packet size, minus the headers so far, minus 3 for the body header: with
            // 1024, a first packet of 24 bytes leaves 997.
            return this.m_sess.m_maxPacket - this.m_pdu.Length - 3;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (0 < count)
            {
                // Takes only what still fits, so a full packet is sent before the rest is
                // buffered.
                int n = Math.Min(count, Room() - (int)this.m_body.Length);
                this.m_body.Write(buffer, offset, n);
                offset += n;
                count -= n;
                if (Room() == this.m_body.Length)
                {
                    Send(false);
                }
            }
        }

        public override void Flush()
        {
            Send(false);
        }

        public override void Close()
        {
            if (!this.m_finished)
            {
                Send(true);
            }
            base.Close();
        }

        void Send(bool final)
        {
            byte[] body = this.m_body.ToArray();
            this.m_body.SetLength(0);
            if (final)
            {
                this.m_pdu.SetFinal();
            }
            this.m_pdu.AddHeader(final ? (byte)0x49 : (byte)0x48, body, 0, body.Length);
            // Finished until the answer says otherwise, so that Close after a failure sends nothing.
            this.m_finished = true;
            try
            {
                // A non-final packet must be answered with Continue 0x90, and the final one with
                // Success 0xA0.
                ObexClientSession.Check(this.m_sess.Exchange(this.m_pdu, true), final ? (byte)0xA0 : (byte)0x90);
                this.m_finished = final;
            }
            finally
            {
                // Leaves the session's in-operation flag set only while more packets may follow.
                this.m_sess.m_inOp = !this.m_finished;
            }
            this.m_pdu = this.m_sess.Request(0x02);
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            // False once the final packet or a failed exchange has ended the Put.
            get { return !this.m_finished; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
