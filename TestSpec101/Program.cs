/*
 * Runs the TestSpec101 client cases end to end over a loopback TCP connection. Main connects a
 * TcpClient to a listener and keeps the accepted stream for the tester. It runs TestClient_Tester
 * on a background thread and TestClient_DUT on the main thread. It returns 0 only if neither side
 * threw. RunTester stores the tester's exception so that Main can print it after the client
 * finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TestSpec101
{
    // Runs TestClient_DUT against TestClient_Tester over a loopback TCP connection.
    internal class Program
    {
        Stream m_testerStream;
        Exception m_testerFailure;

        public static int Main()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Program program = new Program();
            program.m_testerStream = listener.AcceptTcpClient().GetStream();
            // Only one connection is needed, so the listener stops once it has accepted it.
            listener.Stop();
            Thread tester = new Thread(new ThreadStart(program.RunTester));
            // As a background thread, the tester cannot keep the process alive if it hangs.
            tester.IsBackground = true;
            tester.Start();
            Exception clientFailure = null;
            try
            {
                new TestClient_DUT(client.GetStream()).DoSome();
                // Waits for the tester to finish its last case before the streams are closed.
                tester.Join();
            }
            catch (Exception e)
            {
                clientFailure = e;
            }
            client.Close();
            program.m_testerStream.Close();
            if (null == program.m_testerFailure && null == clientFailure)
            {
                Console.WriteLine("All 21 TestSpec101 client cases passed.");
                return 0;
            }
            // the tester's failure is the cause of the client's
            if (null != program.m_testerFailure)
            {
                Console.WriteLine("Tester failed: " + program.m_testerFailure);
            }
            if (null != clientFailure)
            {
                Console.WriteLine("Client failed: " + clientFailure);
            }
            return 1;
        }

        void RunTester()
        {
            try
            {
                new TestClient_Tester(this.m_testerStream).DoSome();
            }
            catch (Exception e)
            {
                this.m_testerFailure = e;
                // so that the client is not left waiting
                this.m_testerStream.Close();
            }
        }
    }
}
