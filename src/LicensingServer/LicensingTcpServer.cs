/*
 * Background TCP server for licensing requests. Start stores the port and starts the single
 * listening thread. That thread polls for pending connections and serves one client at a time.
 * HandleClient reads UTF-16 text until "</request>" arrives, parses the text between the tags as
 * XML and raises Request. It writes back e.MessageXml only if a handler set SendResponse. Stop
 * aborts the thread and waits for it; the listener is stopped in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Serwer TCP - wykorzystywany przez serwer licencji do odbierania zapytań
    /// klienta TCP o operacje licencjonowania
    /// </summary>
    public class LicensingTcpServer
    {
        /// <summary>
        /// The request element that marks where a message begins and ends in the received text.
        /// END_TAG is 10 characters long.
        /// </summary>
        private const string BEGIN_TAG = "<request>";
        private const string END_TAG = "</request>";

        private int _port;
        /// <summary>
        /// There is one thread per instance, created in the constructor, and a Thread cannot be
        /// started twice. Each instance can therefore be started only once.
        /// </summary>
        private Thread _listenThread;

        /// <summary>
        /// Przyszło zapytanie od klienta
        /// </summary>
        public event EventHandler<RequestEventArgs> Request;

        public LicensingTcpServer()
        {
            _listenThread = new Thread(ListenForClients);
        }

        private void ListenForClients()
        {
            LicensingService.LogEvent("Start wątku LicensingTcpServer.ListenForClients()");

            // The listener binds to all local interfaces, on the port set by Start.
            TcpListener listener = new TcpListener(IPAddress.Any, _port);

            try
            {
                // If the port cannot be bound, for example because it is already in use, the
                // failure is only logged and the thread ends without listening.
                listener.Start();
            }
            catch (Exception ex)
            {
                LicensingService.LogEvent("ERROR: " + ex.Message + "\n\n" + ex.StackTrace);
                return;
            }

            try
            {
                //Pętla nieskończona
                while (true)
                {
                    // The loop checks Pending and sleeps 200 ms between checks instead of blocking
                    // in AcceptTcpClient.
                    if (!listener.Pending())
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    // Clients are handled one after another on this thread. Each connection is
                    // closed when its request is done.
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        try
                        {
                            HandleClient(client);
                        }
                        catch (Exception ex) when (!(ex is ThreadAbortException))
                        {
                            LicensingService.LogEvent("ERROR: " + ex.Message + "\n\n" + ex.StackTrace);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                LicensingService.LogEvent("Zakończenie wątku LicensingTcpServer.ListenForClients() wywołane przez Thread.Abort");
                return;
            }
            catch (Exception ex)
            {
                LicensingService.LogEvent("ERROR: " + ex.Message + "\n\n" + ex.StackTrace);
            }
            finally
            {
                // Runs on every way out of the loop, so the port is released after an abort as
                // well.
                listener.Stop();
            }

            // Reached only when the loop ended through a logged exception other than an abort.
            LicensingService.LogEvent("Zakończenie wątku LicensingTcpServer.ListenForClients()");
        }

        /// <summary>
        /// Odebranie zapytania, jego obsługa i wysłanie odpowiedzi
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            NetworkStream clientStream = client.GetStream();
            UnicodeEncoding encoder = new UnicodeEncoding();
            MemoryStream bytesReceived = new MemoryStream();
            byte[] buffer = new byte[4096];
            string s = string.Empty;
            // Each pass of the read loop uses up one of 15 tries, including successful reads. With
            // the 200 ms read timeout, a silent client is dropped after about 15 × 200 ms = 3 s,
            // and so is a request that arrives in more than 15 chunks.
            int timeout = 15;

            //Odbieranie zapytania
            clientStream.ReadTimeout = 200;
            while (s.IndexOf(END_TAG) == -1)
            {
                if ((--timeout) < 0)
                {
                    return;
                }

                int recv;
                try
                {
                    // When the 200 ms read timeout expires, Read throws IOException. That is
                    // caught below and counts as one try.
                    recv = clientStream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    continue;
                }
                // Read returns 0 when the client has closed its side. The Listens helper in the
                // tests connects and closes, and ends here.
                if (recv == 0)
                {
                    //Klient zamknął połączenie
                    return;
                }

                bytesReceived.Write(buffer, 0, recv);
                // The whole buffer is decoded again each time, so a UTF-16 character split between
                // two reads is decoded correctly once its second byte arrives. GetBuffer can be
                // longer than the data written, so the length is taken from Length.
                s = encoder.GetString(bytesReceived.GetBuffer(), 0, (int)bytesReceived.Length);
            }

            // Anything before "<request>" or after "</request>" is dropped. If "<request>" is
            // missing, begIdx is -1, Substring throws, and ListenForClients logs the error.
            int begIdx = s.IndexOf(BEGIN_TAG);
            int endIdx = s.IndexOf(END_TAG);
            XmlDocument xml = new XmlDocument();
            // Example: for s = "ab<request></request>", begIdx = 2 and endIdx = 11. The length is
            // 11 - 2 + 10 = 19, which gives exactly "<request></request>".
            xml.LoadXml(s.Substring(begIdx, endIdx - begIdx + END_TAG.Length));

            //Obsługa zapytania
            RequestEventArgs e = new RequestEventArgs(xml);
            // The delegate is copied to a local first, so a handler removed on another thread
            // between the null check and the call does not cause a NullReferenceException.
            EventHandler<RequestEventArgs> handler = Request;
            if (handler != null)
            {
                handler(this, e);
            }

            //Wysyłanie odpowiedzi
            if (e.SendResponse)
            {
                // The response uses the same UTF-16 encoding as the request. Handlers are expected
                // to have put the response document into e.MessageXml.
                byte[] response = encoder.GetBytes(e.MessageXml.OuterXml);
                clientStream.Write(response, 0, response.Length);
                clientStream.Flush();
            }
        }

        /// <summary>
        /// Start serwera
        /// </summary>
        /// <param name="port">Port, na którym będą przychodzić zapytania TCP</param>
        public void Start(int port)
        {
            // The port must be set before the thread starts, because ListenForClients reads _port
            // when it creates the listener.
            _port = port;
            _listenThread.Start();
        }

        /// <summary>
        /// Zatrzymanie wątku serwera
        /// </summary>
        public void Stop()
        {
            // Abort throws ThreadAbortException inside the listening thread. Join waits until its
            // finally block has stopped the listener.
            _listenThread.Abort();
            _listenThread.Join();
        }
    }
}
