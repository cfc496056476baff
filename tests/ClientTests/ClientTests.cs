using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ClientApplicationLab4.Tests
{
    // The tests listen on the program's fixed ports, TCP 5000 and UDP 5010, so they stay in this
    // one class, which xunit runs one test after another.
    public class ClientTests
    {
        private const string Mode1 = "Dorbera - INF3405 - TCP - Secret mode 1 ";
        private const string Mode2 = "Dorbera - INF3405 - TCP - Secret mode 2 ";
        private const string Mode3 = "Dorbera - INF3405 - UDP - Secret mode 3 ";
        private const string Mode4 = "Dorbera - INF3405 - UDP - Secret mode 4 ";

        [Fact]
        public void Mode1SendsOneConnectionOf100Messages()
        {
            byte[] received = ReceiveTcp("127.0.0.1\n1\n", out _);
            Assert.Equal(Copies(Mode1, 100), Encoding.ASCII.GetString(received));
        }

        [Fact]
        public void Mode2SendsOneConnectionOf100Messages()
        {
            byte[] received = ReceiveTcp("127.0.0.1\n2\n", out _);
            Assert.Equal(Copies(Mode2, 100), Encoding.ASCII.GetString(received));
        }

        [Fact]
        public void Mode3SendsOneDatagramOf300Messages()
        {
            List<byte[]> datagrams = ReceiveUdp("127.0.0.1\n3\n");
            Assert.Equal(Copies(Mode3, 300), Encoding.ASCII.GetString(Assert.Single(datagrams)));
        }

        [Fact]
        public void Mode4Sends300Datagrams()
        {
            List<byte[]> datagrams = ReceiveUdp("127.0.0.1\n4\n");
            Assert.Equal(300, datagrams.Count);
            Assert.All(datagrams, datagram => Assert.Equal(Mode4, Encoding.ASCII.GetString(datagram)));
        }

        [Fact]
        public void BadAddressesAndModesAreAskedAgain()
        {
            // Empty, three parts, a part over 255 and letters; then an empty mode and 5.
            byte[] received = ReceiveTcp("\n127.0.0\n127.0.0.256\nabc.def.ghi.jkl\n127.0.0.1\n\n5\n1\n", out string output);
            Assert.Equal(5, Count(output, "Please enter the interface IP address"));
            Assert.Equal(3, Count(output, "Please select a secret mode"));
            Assert.Equal(4000, received.Length);
        }

        [Fact]
        public void NoServerPrintsTheSocketErrorAndDone()
        {
            string output = RunClient("127.0.0.1\n1\n");
            Assert.Contains("SocketException", output);
            Assert.Contains("Please ensure both servers are running.", output);
            Assert.EndsWith("Done sending data..." + Environment.NewLine, output);
        }

        [Fact]
        public void ResetConnectionPrintsTheErrorAndDone()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            try
            {
                // Accept and reset at once, so mode 2's writes fail midway.
                Task.Run(() => listener.AcceptTcpClient().Client.Close(0));
                string output = RunClient("127.0.0.1\n2\n");
                Assert.Contains("IOException", output);
                Assert.EndsWith("Done sending data..." + Environment.NewLine, output);
            }
            finally
            {
                listener.Stop();
            }
        }

        private static string Copies(string message, int count)
        {
            return string.Concat(Enumerable.Repeat(message, count));
        }

        private static int Count(string output, string prompt)
        {
            return output.Split(prompt).Length - 1;
        }

        // Start the built program as a user does, answer its prompts and return what it printed.
        // At the end of input it would ask forever, so it is killed when it runs out of time.
        private static string RunClient(string answers)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Client.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process client = Process.Start(start);
            Task<string> output = client.StandardOutput.ReadToEndAsync();
            client.StandardInput.Write(answers);
            client.StandardInput.Flush();
            if (!client.WaitForExit(30000))
            {
                client.Kill(true);
                Assert.Fail("The program did not finish within 30 s.");
            }
            return output.Result;
        }

        // Accept one connection on TCP port 5000 and read it until the program closes it.
        private static byte[] ReceiveTcp(string answers, out string output)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            try
            {
                Task<byte[]> received = Task.Run(() =>
                {
                    using TcpClient connection = listener.AcceptTcpClient();
                    MemoryStream data = new MemoryStream();
                    connection.GetStream().CopyTo(data);
                    return data.ToArray();
                });
                output = RunClient(answers);
                Assert.True(received.Wait(10000), "No connection was received.");
                return received.Result;
            }
            finally
            {
                listener.Stop();
            }
        }

        // Receive datagrams on UDP port 5010 while the program sends, and for a moment after it
        // exits. The larger buffer keeps a burst of datagrams from being dropped on loopback.
        private static List<byte[]> ReceiveUdp(string answers)
        {
            using UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5010));
            listener.Client.ReceiveBufferSize = 1 << 20;
            using CancellationTokenSource stop = new CancellationTokenSource();
            Task<List<byte[]>> received = Task.Run(async () =>
            {
                List<byte[]> datagrams = new List<byte[]>();
                try
                {
                    while (true)
                    {
                        datagrams.Add((await listener.ReceiveAsync(stop.Token)).Buffer);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                return datagrams;
            });
            RunClient(answers);
            stop.CancelAfter(500);
            return received.Result;
        }
    }
}
