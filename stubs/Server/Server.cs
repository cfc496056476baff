// Stand-in for the two servers that the client sends to: a TCP server on port 5000 and a UDP
// server on port 5010. It prints what arrives and sends nothing back.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServerStandIn
{
    class Server
    {
        private static void Main(string[] args)
        {
            Int32 portTCP = 5000;
            Int32 portUDP = 5010;
            TcpListener serverTCP = new TcpListener(IPAddress.Any, portTCP);
            UdpClient serverUDP = new UdpClient(portUDP);
            // A larger buffer holds the 300 datagrams of mode 4 while each is printed.
            serverUDP.Client.ReceiveBufferSize = 1 << 20;
            serverTCP.Start();
            // Datagrams are received on their own thread, so both servers listen at once.
            new Thread(() => ReceiveDatagrams(serverUDP)).Start();
            Console.WriteLine("Listening on TCP port {0} and UDP port {1}. Press Ctrl+C to stop.", portTCP, portUDP);
            while (true)
            {
                ReceiveStream(serverTCP.AcceptTcpClient());
            }
        }

        // Read until the client closes, then print the bytes, the number of reads and the text.
        private static void ReceiveStream(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            MemoryStream received = new MemoryStream();
            Byte[] buffer = new Byte[65536];
            int reads = 0;
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Write(buffer, 0, count);
                reads++;
            }
            client.Close();
            Console.WriteLine("TCP: {0} bytes in {1} reads: {2}", received.Length, reads, Encoding.ASCII.GetString(received.ToArray()));
        }

        // Print the byte count and the text of each datagram.
        private static void ReceiveDatagrams(UdpClient server)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                Byte[] data = server.Receive(ref remote);
                Console.WriteLine("UDP: {0} bytes: {1}", data.Length, Encoding.ASCII.GetString(data));
            }
        }
    }
}
