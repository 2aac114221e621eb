using System;
using System.IO;
using System.Threading;

using Debug = System.Diagnostics.Debug;

namespace TestSpec101
{
	internal class TestClient_DUT : AssertHanger
	{
        System.IO.Stream m_peerStrm;
        Brecham.Obex.ObexClientSession m_sess;

        /// <summary>
        /// Case order must match TestClient_Tester.DoSome one for one, because each case consumes
        /// exactly the packets its counterpart expects.
        /// </summary>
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

		public TestClient_DUT(System.IO.Stream peer)
		{
            m_peerStrm = peer;
		}

		public void ClientConnect1()
		{
            // A buffer size of 65535 goes out as FF FF in the Connect request.
            this.m_sess = new Brecham.Obex.ObexClientSession(m_peerStrm, 65535);
            this.m_sess.Connect();
		}

		public void ClientConnect2()
		{
            // A new session, so the max packet and the connection id come from this Connect alone.
            this.m_sess = new Brecham.Obex.ObexClientSession(m_peerStrm, 65535);
            this.m_sess.Connect(Brecham.Obex.ObexConstant.Target.FolderBrowsing);
		}

		public void ClientDisconnect1()
		{
            this.m_sess.Disconnect();
		}

		public void ClientDisconnect2()
		{
            this.m_sess.Disconnect();
		}

        public void ClientSetPath1()
        {
            this.m_sess.SetPath("foobar");
        }

        public void ClientSetPath2()
        {
            this.m_sess.SetPathUp();
        }

        public void ClientSetPath3()
        {
            this.m_sess.SetPathReset();
        }

        public void ClientGet1_GetTo()
        {
            MemoryStream dst = new MemoryStream();
            this.m_sess.GetTo(dst,"fred.txt",null);
            // The tester's single End of Body carries 25 bytes.
            this.assert(25, dst.ToArray().Length);
        }

        public void ClientGet2_GetTo()
        {
            MemoryStream dst = new MemoryStream();
            this.m_sess.GetTo(dst,"fred.txt",null);
            // All 10240 bytes arrive in one response packet.
            this.assert(10240, dst.ToArray().Length);
        }

        public void ClientGet3_GetTo()
        {
            MemoryStream dst = new MemoryStream();
            this.m_sess.GetTo(dst,"fred.txt",null);
            // An empty End of Body gives no data.
            this.assert(0, dst.ToArray().Length);
        }

        public void ClientGet4_GetTo()
        {
            MemoryStream dst = new MemoryStream();
            // With no name, the request carries only the Type header.
            this.m_sess.GetTo(dst,null,"text/x-vCard");
            this.assert(25, dst.ToArray().Length);
        }

        public void ClientServerReject1_PutFrom()
        {
            MemoryStream src = new MemoryStream();
            // 1000 bytes overfill the first packet's 997 bytes of room, so a 0x400-byte packet
            // goes out before the source ends.
            src.SetLength(1000);
            try
            {
                this.m_sess.PutFrom(src,"fred.txt",null);
            }
            catch (Brecham.Obex.ObexResponseException)
            {
                // The tester refuses that first packet; PutFrom throws and never closes its
                // stream.
                return;
            }
            assertIsFail();
        }

        public void ClientServerReject2_GetTo()
        {
            try
            {
                MemoryStream dst = new MemoryStream();
                // The tester refuses the very first Get request.
                this.m_sess.GetTo(dst,"fred.txt",null);
            }
            catch (Brecham.Obex.ObexResponseException)
            {
                return;
            }
            assertIsFail();
        }

        public void ClientPut1_PutFrom()
        {
            MemoryStream src = new MemoryStream();
            src.SetLength(25);
            // 25 bytes fit in one final Put.
            this.m_sess.PutFrom(src,"fred.txt",null);
        }

        public void ClientPut2and4_PutFrom()
        {
            MemoryStream src = new MemoryStream();
            src.SetLength(10240);
            // 10240 bytes take several packets of at most 0x400 bytes each.
            this.m_sess.PutFrom(src,"fred.txt",null);
        }

        public void ClientPut3_PutFrom()
        {
            MemoryStream src = new MemoryStream();
            src.SetLength(0);
            // An empty source still sends a final Put with an empty End of Body.
            this.m_sess.PutFrom(src,"fred.txt",null);
        }

        public void ClientAbort1_PutStream()
        {
            Byte[] buf = new Byte[25];
            Brecham.Obex.ObexPutStream ps = this.m_sess.Put("fred.txt",null);
            ps.Write(buf,0,buf.Length);
            // Sends the 25 bytes as a non-final Put; the Continue reply leaves the operation open
            // for Abort.
            ps.Flush();
            this.m_sess.Abort();
        }

        public void ClientAbort1Or2_PutFrom()
        {
            #region Setup

            MemoryStream src = new MemoryStream();
            src.SetLength(10240);

            // we'll do the put in a separate worker thread as the
            // actual exchange might abort before we have time to
            // Abort. We need to protect the Abort call.
            MyAsyncRunner runner = new ClientAbort1Or2_PutFrom__Runner(src, this.m_sess);
            EventHandler caller = new EventHandler(runner.Run);
            IAsyncResult callerResult = caller.BeginInvoke(this, null, null, null);

            #endregion

            // The tester answers each packet after 300 ms, so a few packets go through before
            // Abort.
            Thread.Sleep(1200);
            this.m_sess.Abort();

            #region Cleanup

            // This guarantees to wait until all the work of the Put is done. 
            try
            {
                caller.EndInvoke(callerResult);
            }
            catch (InvalidOperationException e)
            {
                // We're quite expecting this. The resulting IOException on the
                // thread would only be a problem of the test if we were expecting
                // success, but we're doing the Abort here so if this body isn't
                // caught then we're likely to fail.
                if ("ExMsg_AbortingInProgress" != e.Message) throw;
            }
            #endregion
        }

        public void ClientAbort2Or1_PutStream()
        {
            #region Setup

            Brecham.Obex.ObexPutStream ps = this.m_sess.Put("fred.txt",null);

            // we'll do the Writes in a separate worker thread as the
            // actual exchange might abort before we have time to
            // Abort. We need to protect the Abort call.
            MyAsyncRunner runner = new ClientAbort2Or1_PutStream__Runner(ps);
            EventHandler caller = new EventHandler(runner.Run);
            IAsyncResult callerResult = caller.BeginInvoke(this, null, null, null);

            #endregion

            // Each Flush in the runner is one exchange answered after 300 ms; Abort comes
            // mid-stream and carries this session's id.
            Thread.Sleep(1200);
            this.m_sess.Abort();

            #region Cleanup

            // This guarantees to wait until all the work of the Puts is done. 
            try
            {
                caller.EndInvoke(callerResult);
            }
            catch (InvalidOperationException e)
            {
                // We're quite expecting this. The resulting IOException on the
                // thread would only be a problem of the test if we were expecting
                // success, but we're doing the Abort here so if this body isn't
                // caught then we're likely to fail.
                if ("ExMsg_AbortingInProgress" != e.Message) throw;
            }
            #endregion
        }

        public void ClientDelete()
        {
            this.m_sess.Delete("fred.txt");
        }

        public void ClientAbort1_GetTo()
        {
            #region Setup
            MemoryStream dst = new MemoryStream();

            // we'll do the get in a separate worker thread as the
            // actual exchange might abort before we have time to
            // Abort. We need to protect the Abort call.
            MyAsyncRunner runner = new ClientAbort1_GetTo__Runner(dst, this.m_sess);
            EventHandler caller = new EventHandler(runner.Run);
            IAsyncResult callerResult = caller.BeginInvoke(this, null, null, null);
            #endregion

            // The tester's Get never ends by itself, so only Abort ends it.
            Thread.Sleep(1200);
            this.m_sess.Abort();

            // This guarantees to wait until all the work of the gets is done. 
            try
            {
                caller.EndInvoke(callerResult);
            }
            catch (InvalidOperationException e)
            {
                // We're quite expecting this. The resulting IOException on the
                // thread would only be a problem of the test if we were expecting
                // success, but we're doing the Abort here so if this body isn't
                // caught then we're likely to fail.
                if ("ExMsg_AbortingInProgress" != e.Message) throw;
            }
        }

        internal abstract class MyAsyncRunner
        {
            /// <summary>
            /// Has EventHandler's signature, so Run can be started with EventHandler.BeginInvoke.
            /// </summary>
            protected internal abstract void Run(object sender, EventArgs e);
        }

        #region Inner Helper classes
        class ClientAbort1Or2_PutFrom__Runner : MyAsyncRunner
        {
            public MemoryStream m_src;
            public Brecham.Obex.ObexClientSession m_sess;
            public ClientAbort1Or2_PutFrom__Runner(MemoryStream src, Brecham.Obex.ObexClientSession sess)
            {
                m_src = src;
                m_sess = sess;
            }
            protected internal override void Run(object sender, EventArgs e)
            {
                m_sess.PutFrom(m_src,"fred.txt",null);
            }
        }

        class ClientAbort2Or1_PutStream__Runner : MyAsyncRunner
        {
            public Brecham.Obex.ObexPutStream m_ps;
            public ClientAbort2Or1_PutStream__Runner(Brecham.Obex.ObexPutStream ps)
            {
                m_ps = ps;
            }
            protected internal override void Run(object sender, EventArgs e)
            {
                // We know that we definitely send more fragments than we can
                // otherwise send in one.
                Byte[] buf = new Byte[1000];
                // Never returns normally; it ends only when Write or Flush throws, as after Abort.
                while (true)
                {
                    this.m_ps.Write(buf,0,buf.Length);
                    m_ps.Flush();
                }
            }
        }

        class ClientAbort1_GetTo__Runner : MyAsyncRunner
        {
            public MemoryStream m_dst;
            public Brecham.Obex.ObexClientSession m_sess;
            public ClientAbort1_GetTo__Runner(MemoryStream dst, Brecham.Obex.ObexClientSession sess)
            {
                m_dst = dst;
                m_sess = sess;
            }
            protected internal override void Run(object sender, EventArgs e)
            {
                m_sess.GetTo(m_dst,"fred.txt",null);
            }
        }
        #endregion
	}
}
