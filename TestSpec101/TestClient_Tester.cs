/*
 * Plays the server for the TestSpec101 client cases. DoSome runs 21 cases, each of which must
 * match the client's next operation, so their order is fixed. Each case reads the client's request
 * packets, compares them with expected hex and writes canned replies. Cases before ClientConnect2
 * expect no connection id; ClientConnect2 replies with Id, and requests after it must carry that
 * id. Expect handles one fixed exchange, while ClientPut2and4_PutFrom and AnswerTillAbort loop
 * over a varying number of packets and compare them under a mask. Any mismatch, or 10 seconds
 * without a request, throws and ends the run.
 */
using System;
using System.IO;
using System.Threading;

namespace TestSpec101
{
    // The tester side of each TestClient_DUT case: checks the client's requests, sends the answers.
    internal class TestClient_Tester : TesterAssertHanger
    {
        /// <summary>
        /// A Name header: id 01 and length 0x15, covering 3 header bytes and nine UTF-16 units
        /// including the terminator.
        /// </summary>
        const string Name = "01 0015 0066 0072 0065 0064 002E 0074 0078 0074 0000";
        /// <summary>
        /// Connection Id header with value 1, given by ClientConnect2 and expected in every later
        /// request.
        /// </summary>
        const string Id = "CB 00000001";
        /// <summary>
        /// Sixteen bytes, the value of a Target or Who header of length 0x13.
        /// </summary>
        const string FolderBrowsing = "F9EC7BC4 953C 11D2 984E 525400DC9E09";

        public TestClient_Tester(Stream peer)
            : base(peer)
        {
        }

        public void DoSome()
        {
            ClientConnect1();

            ClientGet1_GetTo();
            ClientGet3_GetTo();

            ClientSetPath1();
            ClientSetPath3();

            ClientPut1_PutFrom();
            ClientPut3_PutFrom();

            ClientServerReject1_PutFrom();

            ClientAbort1Or2_PutFrom();

            ClientDelete();

            ClientAbort1_PutStream();

            ClientAbort1_GetTo();

            ClientDisconnect1();

            ClientConnect2();

            ClientGet2_GetTo();
            ClientGet4_GetTo();

            ClientSetPath2();

            ClientPut2and4_PutFrom();

            ClientServerReject2_GetTo();

            ClientAbort2Or1_PutStream();

            ClientDisconnect2();
        }

        public void ClientConnect1()
        {
            // Version 10, flags 00 and a client maximum of FFFF; the reply sets the client's
            // maximum packet size to 0x0400, which the Put cases rely on.
            Expect("80 0007 10 00 FFFF", "A0 0007 10 00 0400");
        }

        public void ClientConnect2()
        {
            // 0x1A is 7 plus a 19-byte Target header; the reply adds Id and a Who header (0x4A)
            // holding the same value, so 7 + 5 + 19 = 0x1F.
            Expect("80 001A 10 00 FFFF 46 0013" + FolderBrowsing,
                "A0 001F 10 00 0400" + Id + "4A 0013" + FolderBrowsing);
        }

        public void ClientDisconnect1()
        {
            Expect("81 0003", "A0 0003");
        }

        public void ClientDisconnect2()
        {
            Expect("81 0008" + Id, "A0 0003");
        }

        public void ClientSetPath1()
        {
            Expect("85 0016 02 00 01 0011 0066 006F 006F 0062 0061 0072 0000", "A0 0003");
        }

        public void ClientSetPath2()
        {
            // Flags 03 and no Name header, only the connection id.
            Expect("85 000A 03 00" + Id, "A0 0003");
        }

        public void ClientSetPath3()
        {
            // An empty Name header, 3 bytes long with no data.
            Expect("85 0008 02 00 01 0003", "A0 0003");
        }

        public void ClientGet1_GetTo()
        {
            Expect("83 0018" + Name, "A0 001F 49 001C" + Zeros(25));
        }

        public void ClientGet2_GetTo()
        {
            // One reply with 10240 body bytes: 0x2803 is 10240 + 3, and 0x2806 adds the 3-byte
            // packet head.
            Expect("83 001D" + Id + Name, "A0 2806 49 2803" + Zeros(10240));
        }

        public void ClientGet3_GetTo()
        {
            Expect("83 0018" + Name, "A0 0006 49 0003");
        }

        public void ClientGet4_GetTo()
        {
            // Type "text/x-vCard"
            Expect("83 0018" + Id + "42 0010 74 65 78 74 2F 78 2D 76 43 61 72 64 00", "A0 001F 49 001C" + Zeros(25));
        }

        public void ClientServerReject1_PutFrom()
        {
            // The first Put packet is filled to exactly 0x400: 24 bytes of opcode, length and
            // Name, then a 1000-byte Body header holding 997 data bytes. C3 rejects it.
            Expect("02 0400" + Name + "48 03E8" + Zeros(997), "C3 0003");
        }

        public void ClientServerReject2_GetTo()
        {
            Expect("83 001D" + Id + Name, "C4 0003");
        }

        public void ClientPut1_PutFrom()
        {
            // 25 bytes fit in one packet, so the client sends a single final Put with End of Body:
            // 3 + 21 + 28 = 0x34.
            Expect("82 0034" + Name + "49 001C" + Zeros(25), "A0 0003");
        }

        public void ClientPut2and4_PutFrom()
        {
            // The length bytes are masked out, since packet sizes depend on how the client splits
            // the 10240 bytes.
            string prefix = "02 0000" + Id + Name;
            int bodyLength = 0;
            while (true)
            {
                int length;
                byte[] buf = ReadRequest(out length);
                // The body header must start right after the prefix.
                int header = Hex(prefix).Length;
                // Mask 7F 0000 accepts the opcode with or without the final bit and ignores the
                // length.
                assert(Hex(prefix), Hex("7F 0000"), buf, header);
                if (0x400 < length)
                {
                    assertIsFail();
                }
                // the packet ends with its Body, or End of Body in the final one
                assert(IsFinal(buf) ? 0x49 : 0x48, buf[header]);
                // The body header's length must reach exactly to the end of the packet, so nothing
                // follows it.
                assert(length - header, (buf[header + 1] << 8) | buf[header + 2]);
                bodyLength += length - header - 3;
                if (IsFinal(buf))
                {
                    break;
                }
                SendAPdu(Hex("90 0003"));
                // Only the first packet carries the Name.
                prefix = "02 0000" + Id;
            }
            assert(10240, bodyLength);
            SendAPdu(Hex("A0 0003"));
        }

        public void ClientPut3_PutFrom()
        {
            // An empty source still yields one final packet with an empty End of Body: 0x1B is 3 +
            // 21 + 3.
            Expect("82 001B" + Name + "49 0003", "A0 0003");
        }

        public void ClientAbort1_PutStream()
        {
            // Answers Continue to one Body packet of 25 bytes, then requires an abort request
            // without a connection id.
            Expect("02 0034" + Name + "48 001C" + Zeros(25), "90 0003");
            Expect("FF 0003", "A0 0003");
        }

        public void ClientAbort1Or2_PutFrom()
        {
            // The first packet must carry the Name and then a Body header; later packets start
            // directly with Body.
            AnswerTillAbort("02 0000" + Name + "48", "02 0000 48", "90 0003", "FF 0003");
        }

        public void ClientAbort1_GetTo()
        {
            // Each Continue reply carries a two-byte Body, so GetTo keeps asking for more until it
            // is aborted.
            AnswerTillAbort("83 0000" + Name, "83 0000", "90 0008 48 0005 0102", "FF 0003");
        }

        public void ClientAbort2Or1_PutStream()
        {
            AnswerTillAbort("02 0000" + Id + Name + "48", "02 0000" + Id + "48", "90 0003", "FF 0008" + Id);
        }

        public void ClientDelete()
        {
            Expect("82 0018" + Name, "A0 0003");
        }

        // Answers each request after 300 ms, so that the client's Abort lands while the
        // operation goes on; a final Put, should the operation end first, ends it too.
        void AnswerTillAbort(string first, string next, string answer, string abort)
        {
            string prefix = first;
            while (true)
            {
                int length;
                byte[] buf = ReadRequest(out length);
                // An abort request must match exactly, including its connection id when one was
                // issued.
                if (0xFF == buf[0])
                {
                    assert(Hex(abort), buf, length);
                    break;
                }
                // A final Put means the operation ended before the Abort arrived; it still gets
                // Success.
                if (0x82 == buf[0])
                {
                    break;
                }
                // Mask FF 0000 compares the opcode exactly and ignores the length.
                assert(Hex(prefix), Hex("FF 0000"), buf, Hex(prefix).Length);
                Thread.Sleep(300);
                SendAPdu(Hex(answer));
                prefix = next;
            }
            // The same Success reply answers either the abort or the final Put.
            SendAPdu(Hex("A0 0003"));
        }

        void Expect(string request, string response)
        {
            int length;
            byte[] buf = ReadRequest(out length);
            assert(Hex(request), buf, length);
            SendAPdu(Hex(response));
        }

        byte[] ReadRequest(out int length)
        {
            // 65535 is the largest length that the two length bytes can state.
            byte[] buf = new byte[65535];
            ReadAPduWithTimeout(10000, buf, out length);
            if (-1 == length)
            {
                // ReadAPduWithTimeout reports a timeout as length -1.
                throw new IOException("No request from the client within 10 s.");
            }
            return buf;
        }

        static string Zeros(int count)
        {
            // Two hex digits for each zero byte.
            return new string('0', 2 * count);
        }

        static byte[] Hex(string hex)
        {
            // Spaces only group the hex for reading and carry no meaning.
            hex = hex.Replace(" ", "");
            byte[] buf = new byte[hex.Length / 2];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return buf;
        }
    }
}
