/*
 * Discovers license servers over UDP by sending a fixed ASCII query to the broadcast address on
 * the given port. It then collects replies that begin with the fixed answer text. Each reply is
 * read as the answer text, a '|', and a port, and becomes "address:port" using the sender's IP.
 * Both message texts live in LicensingBroadcastCommon so that both ends use the same strings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Klient - używany przez komputer szukający serwerów licencji
    /// </summary>
    public class LicensingBroadcastClient
    {
        private int _port;

        public LicensingBroadcastClient(int port)
        {
            _port = port;
        }

        /// <summary>
        /// Metoda wysyła zapytanie typu Broadcast do serwerów licencji
        /// </summary>
        /// <returns>Lista adresów serwerów licencji</returns>
        public string[] SendBroadcast()
        {
            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The broadcast option must be set before sending to IPAddress.Broadcast, or the send
            // is refused.
            clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

            //Określa miejsce, do którego wysyłane będzie zapytanie
            IPEndPoint socketBroadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, _port);

            //Wysyłanie zapytania
            byte[] bytes = Encoding.ASCII.GetBytes(LicensingBroadcastCommon.WHERE_ARE_YOU);
            try
            {
                clientSocket.SendTo(bytes, socketBroadcastEndPoint);
            }
            catch
            {
                clientSocket.Close();
                // Closes the socket before rethrowing, so a failed send does not leave it open.
                throw;
            }

            //Nasłuchiwanie odpowiedzi
            List<string> serversFound = new List<string>();
            // Makes at most five receive attempts of 500 ms each, so the call lasts up to about
            // 2.5 seconds and reports at most five servers. A timed-out receive simply moves on to
            // the next attempt.
            clientSocket.ReceiveTimeout = 500;
            byte[] bytesReceived = new byte[100];
            // ReceiveFrom overwrites this with each reply's sender. The starting value only has to
            // be an endpoint of the right address family.
            EndPoint receivedSenderRemote = socketBroadcastEndPoint;
            for (int i = 0; i < 5; i++)
            {
                int recv = 0;
                try
                {
                    recv = clientSocket.ReceiveFrom(bytesReceived, ref receivedSenderRemote);
                }
                catch { continue; }
                string stringReceived = Encoding.ASCII.GetString(bytesReceived, 0, recv);

                if (stringReceived.StartsWith(LicensingBroadcastCommon.I_AM_HERE))
                {
                    //Serwer odpowiedział
                    String[] responseParts = stringReceived.Split('|');
                    // The text after the first '|' is taken as the port and paired with the
                    // address the datagram came from, not with any address inside the reply.
                    serversFound.Add(((IPEndPoint)receivedSenderRemote).Address.ToString() + ':' + responseParts[1]);
                }
            }

            clientSocket.Close();
            if (serversFound.Count > 0)
            {
                return serversFound.ToArray();
            }
            else
            {
                // Returns null rather than an empty array when nobody answered, so callers must
                // check for null.
                return null;
            }
        }
    }

    /// <summary>
    /// Holds the query and answer texts that both ends of the discovery exchange compare against.
    /// </summary>
    public static class LicensingBroadcastCommon
    {
        /// <summary>
        /// Wiadomość do serwera
        /// </summary>
        public static readonly string WHERE_ARE_YOU = "WhereAreYou RLS";

        /// <summary>
        /// Wiadomość z odpowiedzią z serwera
        /// </summary>
        public static readonly string I_AM_HERE = "IAmHere RLS";
    }
}
