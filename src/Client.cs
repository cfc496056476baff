/*
 * Reads an IPv4 address and a mode digit from the console, prompting again until each passes its
 * check, then sends a fixed ASCII message to a server at that address. Modes 1 and 2 use TCP port
 * 5000 and modes 3 and 4 use UDP port 5010. GetData builds the payload for the chosen mode, and
 * Connect decides how many times to send it. Main validates both inputs before calling Connect,
 * because GetData returns an empty array for any other mode character.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ClientApplicationLab4
{
    class Client
    {       
        private static void Main(string[] args)
        {
            string ipAddress = null;
            do
            {
                Console.WriteLine("Please enter the interface IP address : ");
                ipAddress = Console.ReadLine();
            } while (checkIfIpInvalidFormat(ipAddress));
            char option = '1';
            do
            {
                Console.WriteLine("Please select a secret mode (1, 2, 3 or 4) : ");
                string input = Console.ReadLine();
                // Only the first character counts, so "12" selects mode 1. Empty input becomes
                // '0', which checkIfModeInvalid rejects, so the loop prompts again.
                option = string.IsNullOrEmpty(input) ? '0' : input[0];
            } while (checkIfModeInvalid(option));
            Connect(ipAddress, option);
        }

        // Check if secret mode is valid
        private static bool checkIfModeInvalid(char option)
        {
            bool isInvalid = false;
            if (!option.Equals('1') && !option.Equals('2') && !option.Equals('3') && !option.Equals('4'))
            {
                isInvalid = true;
            }
            return isInvalid;
        }

        // User entered address must be valid.
        private static bool checkIfIpInvalidFormat(string ipAddress)
        {
            bool isInvalid = true;
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return isInvalid;
            }
            // An empty part, as in "1..2.3", fails TryParse below, so it is rejected too.
            String[] nums = ipAddress.Split('.');
            if (nums.Length != 4)
            {
                return isInvalid;
            }
            foreach (string num in nums)
            {
                int number;
                if (!Int32.TryParse(num, out number) || number > 255 || number < 0)
                {
                    return isInvalid;
                }
            }
            isInvalid = false; 
            return isInvalid;
        }

        private static void Connect(String server, char option)
        {
            try
            {
                // The TCP path needs a listener on port 5000 and the UDP path a listener on port
                // 5010.
                Int32 portTCP = 5000;
                Int32 portUDP = 5010;
                // TCP SENDER
                if (option.Equals('1') || option.Equals('2'))
                {
                    using TcpClient client = new TcpClient(server, portTCP);
                    // Mode 1 gets 100 copies of the 40-byte message (4000 bytes) to write once.
                    // Mode 2 gets a single 40-byte copy that the loop below writes 100 times.
                    Byte[] data = GetData(option);
                    using NetworkStream stream = client.GetStream();

                    // With mode1, send all 100 messages in a single write
                    if (option.Equals('1'))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    // With mode2, send 100 separate writes with the Nagle algorithm disabled (NoDelay set to true).
                    else
                    {
                        // This is set before the loop so that every one of the 100 writes is
                        // already sent without Nagle coalescing.
                        client.NoDelay = true;
                        for (var i=0; i < 100; i++)
                        {
                            stream.Write(data, 0, data.Length);
                        }
                    }                   
                    stream.Close();
                    client.Close();
                } else
                {
                    using UdpClient clientUDP = new UdpClient(server, portUDP);
                    // The payload is 40 bytes for mode 4 and 12000 bytes (300 × 40) for mode 3.
                    Byte[] data = GetData(option);
                    // With mode3, send all 300 messages in a single datagram.
                    if (option.Equals('3'))
                    {
                        // The 12000 bytes fit within the UDP datagram size limit, so they go out
                        // as one datagram.
                        clientUDP.Send(data, data.Length);
                        
                    } else
                    {
                        // With mode4, send 300 separate datagrams.
                        for (var i = 0; i < 300; i++)
                        {
                            // Send uses the default remote host set by the UdpClient constructor,
                            // so no endpoint is passed here.
                            clientUDP.Send(data, data.Length);
                        }
                    }
                    clientUDP.Close();
                }
            }
            catch (ArgumentNullException e)
            {
                Console.WriteLine("ArgumentNullException: {0}", e);
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}. Please ensure both servers are running.", e);
            }
            catch (IOException e)
            {
                Console.WriteLine("IOException: {0}", e);
            }

            // Also printed after a caught socket, I/O or null-argument error. Other exceptions are
            // not caught here.
            Console.WriteLine("Done sending data...");
        }

        // Generate data depending on the option.
        private static Byte[] GetData(char option)
        {
            StringBuilder data = new StringBuilder();
            // Any other character matches no case, leaves the builder empty and yields a
            // zero-length array.
            switch (option)
            {
                case '1' :
                    for (var i = 0; i < 100; i++)
                    {
                        data.Append("Dorbera - INF3405 - TCP - Secret mode 1 ");
                    }
                    break;
                case '2' :
                    data.Append("Dorbera - INF3405 - TCP - Secret mode 2 ");
                    break;
                case '3' :
                    for (var i = 0; i < 300; i++)
                    {
                        data.Append("Dorbera - INF3405 - UDP - Secret mode 3 ");
                    }
                    break;
                case '4' :
                    data.Append("Dorbera - INF3405 - UDP - Secret mode 4 ");
                    break;
            }
            // Every character in the messages is ASCII, so each one encodes to exactly one byte.
            return Encoding.ASCII.GetBytes(data.ToString());
        }
    }
}
