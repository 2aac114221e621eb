/*
 * Tests the OBEX client and its tester: a full loopback run, a rejected Connect, the masked
 * compare, timed packet reads and an Abort with no operation in progress.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brecham.Obex;
using TestSpec101;
using Xunit;

namespace Tests
{
    public class TestSpec101Tests
    {
        [Fact]
        public void AllClientCasesPassAgainstTheTester()
        {
            // Zero only when both the client and the tester finished without an exception.
            Assert.Equal(0, Program.Main());
        }

        [Fact]
        public void TheTesterFailsAConnectWithAnotherVersion()
        {
            // A Connect whose version byte is 11 instead of 10, so ClientConnect1 fails at index
            // 3.
            TestClient_Tester tester = new TestClient_Tester(new MemoryStream(new byte[] { 0x80, 0x00, 0x07, 0x11, 0x00, 0xFF, 0xFF }));
            Exception e = Assert.Throws<Exception>(delegate { tester.DoSome(); });
            Assert.Contains("index=3", e.Message);
        }

        [Fact]
        public void TheMaskedAssertIgnoresOnlyTheMaskedBits()
        {
            AssertHanger hanger = new AssertHanger();
            byte[] expected = { 0x02, 0x00, 0x00, 0x48 };
            // 7F compares the low seven bits of the opcode, 00 ignores the length bytes, and bytes
            // past the mask are compared whole.
            byte[] mask = { 0x7F, 0x00, 0x00 };
            hanger.assert(expected, mask, new byte[] { 0x82, 0x04, 0x00, 0x48 }, 4);
            // 0x83 differs from 0x02 in its low bits, so the compare fails.
            Assert.Throws<Exception>(delegate { hanger.assert(expected, mask, new byte[] { 0x83, 0x04, 0x00, 0x48 }, 4); });
            // Byte 3 lies beyond the mask, so 0x49 in place of 0x48 fails.
            Assert.Throws<Exception>(delegate { hanger.assert(expected, mask, new byte[] { 0x02, 0x04, 0x00, 0x49 }, 4); });
        }

        [Fact]
        public void ReadAPduWithTimeoutTimesOutThenJoinsAPduInTwoPieces()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TestClient_Tester tester = new TestClient_Tester(listener.AcceptTcpClient().GetStream());
            listener.Stop();
            NetworkStream peer = client.GetStream();
            byte[] buf = new byte[16];
            int length;
            // Nothing has been sent, so after 100 ms the length is -1.
            tester.ReadAPduWithTimeout(100, buf, out length);
            Assert.Equal(-1, length);
            peer.Write(new byte[] { 0xA0, 0x00 }, 0, 2);
            // The last three bytes arrive 200 ms later; the length field 00 05 makes the read wait
            // for them.
            Timer timer = new Timer(delegate { peer.Write(new byte[] { 0x05, 0x01, 0x02 }, 0, 3); }, null, 200, Timeout.Infinite);
            tester.ReadAPduWithTimeout(5000, buf, out length);
            Assert.Equal(5, length);
            Assert.Equal(new byte[] { 0xA0, 0x00, 0x05, 0x01, 0x02 }, new ArraySegment<byte>(buf, 0, 5));
            timer.Dispose();
            client.Close();
        }

        [Fact]
        public void AbortWithNothingInProgressSendsNothingAndAClosedPeerEndsInAnIOException()
        {
            MemoryStream peer = new MemoryStream();
            ObexClientSession session = new ObexClientSession(peer, 65535);
            // No operation is in progress, so Abort returns before writing anything.
            session.Abort();
            Assert.Equal(0, peer.Length);
            // Connect writes its request and then reads at the end of the MemoryStream; Read
            // returns 0, so ReadFully throws EndOfStreamException, which is an IOException.
            Assert.ThrowsAny<IOException>(delegate { session.Connect(); });
        }
    }
}
