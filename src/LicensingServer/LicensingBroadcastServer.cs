/*
 * Answers UDP discovery broadcasts on a background thread. When a datagram whose ASCII text equals
 * WHERE_ARE_YOU arrives on the port given to Start, the thread replies to the sender with
 * I_AM_HERE, a '|' and the TCP port. Start must store both ports before it starts the thread,
 * because the thread reads them. Stop aborts the thread and waits for it to close the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Serwer rozgłoszenia - wykorzystywany przez serwer licencji do reagowania na zapytania
    /// klienta rozgłoszeniowego o możliwości licencjonowania 
    /// </summary>
    public class LicensingBroadcastServer
    {
        /// <summary>
        /// UDP port to bind. Start sets it before the thread first reads it.
        /// </summary>
        private int _port;
        private Thread _listenThread;
        private int _TCPPort;

        public LicensingBroadcastServer()
        {
            // The thread is created once here, and a Thread can be started only once, so a second
            // Start on the same instance throws.
            _listenThread = new Thread(ListenForClients);
        }

        private void ListenForClients()
        {
            LicensingService.LogEvent("Start wątku LicensingBroadcastServer.ListenForClients()");

            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // IPAddress.Any binds on every IPv4 interface, so broadcast datagrams sent to the port
            // are received.
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, _port);

            try
            {
                // If Bind fails, for example because the port is taken, the error is only logged
                // and the thread ends. Start has already returned, so its caller is not told.
                listenSocket.Bind(localEP);
            }
            catch (Exception ex)
            {
                LicensingService.LogEvent("ERROR: " + ex.Message + "\n\n" + ex.StackTrace);
                listenSocket.Close();
                return;
            }

            //Serwer nasłuchuje połączeń
            EndPoint socketRemote = localEP;
            // The buffer is reused for every datagram, and only the first bytesRead bytes are
            // decoded.
            byte[] bytesReceived = new byte[1024];

            try
            {
                //Pętla nieskończona
                listenSocket.ReceiveTimeout = 200;
                while (true)
                {
                    int bytesRead = 0;
                    try
                    {
                        // ReceiveFrom overwrites socketRemote with the sender's address, which the
                        // reply then uses. With the 200 ms timeout, an idle socket throws
                        // SocketException. The catch below retries, so the loop keeps cycling
                        // until Stop aborts it.
                        bytesRead = listenSocket.ReceiveFrom(bytesReceived, ref socketRemote);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }

                    // The match is exact, so any extra byte in the datagram, such as a trailing
                    // newline, gets no reply.
                    string stringReceived = Encoding.ASCII.GetString(bytesReceived, 0, bytesRead);

                    //Przyszło zapytanie broadcast
                    if (stringReceived == LicensingBroadcastCommon.WHERE_ARE_YOU)
                    {
                        //Wysyłanie odpowiedzi
                        byte[] bytes = Encoding.ASCII.GetBytes(LicensingBroadcastCommon.I_AM_HERE + '|' + _TCPPort.ToString());
                        // With a TCP port of 5000, the reply text is I_AM_HERE followed by
                        // "|5000".
                        listenSocket.SendTo(bytes, socketRemote);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                LicensingService.LogEvent("Zakończenie wątku LicensingBroadcastServer.ListenForClients() wywołane przez Thread.Abort");
                return;
            }
            catch (Exception ex)
            {
                LicensingService.LogEvent("ERROR: " + ex.Message + "\n\n" + ex.StackTrace);
            }
            finally
            {
                // Runs on abort, on error and on a normal exit, so the socket is always released.
                listenSocket.Close();
            }

            LicensingService.LogEvent("Zakończenie wątku LicensingBroadcastServer.ListenForClients()");
        }

        /// <summary>
        /// Start serwera
        /// </summary>
        /// <param name="port">Port, na którym będą przychodzić zapytania Broadcast</param>
        public void Start(int port, int TCPPort)
        {
            _port = port;
            _TCPPort = TCPPort;
            _listenThread.Start();
        }

        /// <summary>
        /// Zatrzymanie wątku serwera
        /// </summary>
        public void Stop()
        {
            // Abort raises ThreadAbortException inside the receive loop. Join then blocks until
            // the finally block has closed the socket.
            _listenThread.Abort();
            _listenThread.Join();
        }
    }
}
