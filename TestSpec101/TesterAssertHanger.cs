/*
 * Reads and writes whole OBEX PDUs on a peer stream for test code, and inherits the assertion
 * helpers. Reading first collects the three-byte header, takes the big-endian length from bytes 1
 * and 2, and then reads until that many bytes are in the buffer. The timed variant reads through
 * ReadWithTimeout, which keeps a timed-out BeginRead so the next read completes it rather than
 * starting an overlapping one.
 */
using System;
using System.IO;
using System.Net;

namespace TestSpec101
{
	internal class TesterAssertHanger : AssertHanger
	{
        System.IO.Stream m_peerStrm;
        /// <summary>
        /// Set while a BeginRead has timed out and has not yet been ended, and cleared once EndRead
        /// is reached.
        /// </summary>
        IAsyncResult m_invokeOutstanding;

        /// <param name="millisecondsTimeout">-1 for no timeout</param>
        /// <exception cref="IOException" />
        public void ReadAPduWithTimeout(
            int millisecondsTimeout,
            Byte[] buf,
            out int length)
        {
            // The budget shrinks after each completed read, so the timeout covers the whole PDU
            // rather than each read.
            int remainingTimeout = millisecondsTimeout;
            // read the header's first 3 bytes to get the length
			int want = 3;
			int offset = 0;
			while ( 0 < want )
			{
                int count = this.ReadWithTimeout(ref remainingTimeout, buf, offset, want);
                if (-1 == count)
                {
                    // A timeout before any byte has arrived means no PDU is pending and is
                    // reported as length -1. Once part of a header is in, a timeout would leave
                    // the stream mid-PDU, so it throws instead.
                    if (0 == offset)
                    {
                        length = -1;
                        return;
                    }
                    else
                    {
                        throw new IOException("Timed-out in the middle of a PDU.");
                    }
                }
				want -= count;
				offset += count;
			}
			// Bytes 1 and 2 are big-endian. Swapping the host-order short and casting it to ushort
			// keeps lengths above 32767 positive: 0x80 0x00 gives 32768.
			int pduLength = (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16(buf, 1));
			System.Diagnostics.Debug.Assert(pduLength >= 3);
			// read the rest of the PDU
			want = pduLength-offset;
			while (0 < want )
			{
                int count = this.ReadWithTimeout(ref remainingTimeout, buf, offset, want);
                if (-1 == count)
                {
                    throw new IOException("Timed-out in the middle of a PDU.");
                }
                want -= count;
                offset += count;
			}
            length = pduLength;
        }

        int ReadWithTimeout(
            ref int remainingTimeout,
            Byte[] buf,
            int offset,
            int count)
        {
            IAsyncResult ar;
            // Only one read is outstanding at a time. After a timeout, the pending read is
            // finished here, and its bytes land in the buffer and offset passed when it began, not
            // in those passed to this call.
            if (null==m_invokeOutstanding)
            {
                // make new call
                int start = Environment.TickCount;
                ar = this.m_peerStrm.BeginRead(buf, offset, count, null, null);
                m_invokeOutstanding = ar;
                bool result = ar.AsyncWaitHandle.WaitOne(remainingTimeout, false);
                int endTime = Environment.TickCount;
                if (!result)
                {
                    return -1;
                }
                // subtract elapsed time from timeout
                int elapsed = endTime - start;
                // -1 means wait forever and is left unchanged.
                if (-1 != remainingTimeout)
                {
                    remainingTimeout -= elapsed;
                }
            }
            else
            {
                // finish the outstanding call
                ar = m_invokeOutstanding;
            }
            m_invokeOutstanding = null;

            return this.m_peerStrm.EndRead(ar);
        }

        public Byte[] ReadAPdu(out int length)
        {
            // 65535 bytes holds the largest length the 16-bit field can state.
            Byte[] buf = new Byte[65535];
            int want = 3;
            int offset = 0;
            while ( 0 < want )
            {
                int count = this.m_peerStrm.Read(buf, offset, want);
                want -= count;
                offset += count;
            }
            int pduLength = (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16(buf, 1));
            want = pduLength-offset;
            while (0 < want )
            {
                int count = this.m_peerStrm.Read(buf, offset, want);
                want -= count;
                offset += count;
            }
            length = pduLength;
            return buf;
        }

        public void SendAPdu(byte[] buf)
        {
            SendAPdu(buf, buf.Length);
        }

        /// <param name="buf">Should be the size of the full length.</param>
        public void SendAPdu(byte[] buf, int length)
        {
            // Only the first length bytes are sent.
            m_peerStrm.Write(buf, 0, length);
        }

        /// <summary>
        /// Only subclasses supply the peer stream.
        /// </summary>
        protected TesterAssertHanger(Stream peer) 
		{
            m_peerStrm = peer;
        }
    }
}
