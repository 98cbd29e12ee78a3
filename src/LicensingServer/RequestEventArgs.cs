using System;
using System.Xml;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Dane zapytania TCP przekazywane do obsługi zdarzenia
    /// </summary>
    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(XmlDocument messageXml)
        {
            MessageXml = messageXml;
        }

        /// <summary>
        /// Dokument XML zapytania, a po obsłudze - odpowiedzi
        /// </summary>
        public XmlDocument MessageXml { get; set; }

        /// <summary>
        /// True - odpowiedź z MessageXml ma zostać wysłana do klienta
        /// </summary>
        public bool SendResponse { get; set; }
    }
}
