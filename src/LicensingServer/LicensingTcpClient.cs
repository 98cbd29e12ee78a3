/*
 * Talks to a license server over TCP. Connect opens the connection, SendRequest writes the request
 * XML as UTF-16 and waits for a reply, and Disconnect closes the connection; Connect must come
 * before the other calls. The reply is read in chunks until both the opening and closing response
 * tags have arrived. It is then loaded into the same XmlDocument that held the request.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Klient TCP wykorzystywany przez komputery do nawiązania łączności z serwerem licencji
    /// w celu wykonania operacji licencjonowania
    /// </summary>
    public class LicensingTcpClient
    {
        /// <summary>
        /// These tags mark the reply's bounds in the received text; anything before the opening tag
        /// or after the closing tag is ignored.
        /// </summary>
        private const string BEGIN_TAG = "<response>";
        private const string END_TAG = "</response>";

        private TcpClient _tcpClient;

        public LicensingTcpClient()
        {
        }

        /// <summary>
        /// Połączenie z serwerem
        /// </summary>
        /// <param name="serverEndPoint">Punkt końcoway serwera licencji</param>
        public void Connect(IPEndPoint serverEndPoint)
        {
            _tcpClient = new TcpClient();
            _tcpClient.Connect(serverEndPoint);
        }

        /// <summary>
        /// Rozłączenie z serwerem
        /// </summary>
        public void Disconnect()
        {
            _tcpClient.Close();
        }

        /// <summary>
        /// Wysłanie zapytania do serwera
        /// </summary>
        /// <param name="requestXml">Dokument XML zapytania</param>
        /// <returns>True - polecenie zostało rozesłane. False - wystąpił błąd wysyłania</returns>
        public bool SendRequest(XmlDocument requestXml)
        {
            NetworkStream networkStream = _tcpClient.GetStream();
            // UnicodeEncoding here is little-endian UTF-16, and GetBytes adds no byte order mark.
            // The same encoder decodes the reply, so the server must use the same encoding.
            UnicodeEncoding encoder = new UnicodeEncoding();

            //Wysyłanie zapytania
            byte[] buffer = encoder.GetBytes(requestXml.OuterXml);
            networkStream.Write(buffer, 0, buffer.Length);
            // The reply overwrites requestXml, so callers lose the request once this call returns
            // true.
            networkStream.Flush();

            //Odbieranie odpowiedzi
            return HandleResponse(networkStream, encoder, requestXml);
        }

        /// <summary>
        /// Przetwarzanie odpowiedzi z serwera
        /// </summary>
        /// <param name="responseXml">Dokument XML odpowiedzi </param>
        /// <returns>True - operacja ukończona sukcesem. False - wystąpił błąd przetwarzania</returns>
        private bool HandleResponse(NetworkStream clientStream, UnicodeEncoding encoder, XmlDocument responseXml)
        {
            string s = string.Empty;
            byte[] bytesReceived = new byte[4096];
            int recv;
            // Allows up to 15 reads with a 200 ms timeout each, roughly 3 seconds in total. A read
            // that times out or returns nothing still uses up one attempt.
            int timeout = 15;
            int begIdx;
            int endIdx;

            clientStream.ReadTimeout = 200;
            while (true)
            {
                if ((--timeout) < 0)
                {
                    return false;
                }

                recv = 0;
                try
                {
                    recv = clientStream.Read(bytesReceived, 0, 4096);
                }
                catch
                {
                    continue;
                }

                // Received text accumulates across reads and is searched for both tags after each
                // chunk.
                s += encoder.GetString(bytesReceived, 0, recv);

                begIdx = s.IndexOf(BEGIN_TAG);
                endIdx = s.IndexOf(END_TAG);
                if (begIdx != -1 && endIdx != -1) { break; }
            }

            // Takes the text from the opening tag through the end of the closing tag, so
            // "xx<response>…</response>" yields only the response element.
            string doc = s.Substring(begIdx, endIdx - begIdx + END_TAG.Length);
            s = s.Remove(0, endIdx + END_TAG.Length);
            try
            {
                responseXml.LoadXml(doc);
            }
            catch
            {
                // A reply that is not well-formed XML is reported as false rather than thrown.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Zwraca adres IP komputer lokalnego  (w momencie nawiązania połączenia)
        /// </summary>
        public string GetClientIP()
        {
            // Returns the local address of the connected socket, meaning the interface used to
            // reach the server; it needs Connect to have run first.
            return ((IPEndPoint)_tcpClient.Client.LocalEndPoint).Address.ToString();
        }
    }
}
