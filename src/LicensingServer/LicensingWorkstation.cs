/*
 * Client side of the license checks. Each public method connects the shared LicensingTcpClient to
 * the server, builds an XML request with format version 2 and a request type, sends it, and
 * disconnects in a finally block. HandleResponse reads the reply from the same XmlDocument that
 * was passed to SendRequest. It passes the parsed values to the matching ILicensingResponseHandler
 * callback and returns true only for an accepted license. Connect is called before each try, so if
 * Connect throws, Disconnect is skipped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Dratara.LicensingServer
{
    public class LicensingWorkstation
    {
        //Wersja formatu pliku XML zapytania do serwera
        private const int REQUEST_XML_VERSION = 2;
        /// <summary>
        /// Enum.Parse matches these names against the response's type text case-sensitively, so
        /// they must match the server's spelling exactly.
        /// </summary>
        private enum ResponseType { LicenseOKWorkstationAdded, LicenseOK, LicenseNotFound, MaxWorkstations, LicenseOKUnknownWorkstation };

        private ILicensingResponseHandler _handler;
        private LicensingTcpClient _tcpClient;

        public LicensingWorkstation(ILicensingResponseHandler handler)
        {
            _tcpClient = new LicensingTcpClient();
            _handler = handler;
        }

        /// <summary>
        /// Metoda wysyła zapytanie o potwierdzenie licencji
        /// </summary>
        /// <param name="serverEndPoint">Punkt końcoway TCP serwera</param>
        /// <param name="productKey">Klucz produktu</param>
        /// <param name="workstationID">ID stacji roboczej</param>
        /// <returns>True - operacja ukończona poprawnie</returns>
        public bool CheckLicense(IPEndPoint serverEndPoint, string productKey, string workstationID)
        {
            _tcpClient.Connect(serverEndPoint);

            try
            {
                XmlDocument xml = new XmlDocument();
                // Values are inserted without XML escaping. A productKey that contains '<' or '&'
                // makes LoadXml throw XmlException, and Disconnect still runs.
                string s = string.Format("<request>" +
                    "<version>{0}</version>" +
                    "<type>CheckLicense</type>" +
                    "<params>" +
                    "<productKey>{1}</productKey>" +
                    "<workstationID>{2}</workstationID>" +
                    "</params>" +
                    "</request>", REQUEST_XML_VERSION, productKey, workstationID);
                xml.LoadXml(s);

                if (_tcpClient.SendRequest(xml))
                {
                    return HandleResponse(xml);
                }
                else
                {
                    // The send failed, so no response callback runs. The handler is told through
                    // OperationUnsuccessfully instead.
                    _handler.OperationUnsuccessfully();
                    return false;
                }
            }
            finally
            {
                _tcpClient.Disconnect();
            }
        }

        /// <summary>
        /// Metoda wysyła zapytanie do serwera o dodanie stacji roboczej
        /// </summary>
        /// <param name="serverEndPoint">Punkt końcoway TCP serwera</param>
        /// <param name="product">Identyfikator produktu</param>
        /// <param name="productVersion">Wersja produktu</param>
        /// <param name="workstationID">ID stacji roboczej</param>
        /// <param name="applicationVersion">Wersja programu wykonywalnego</param>
        /// <returns>True - operacja ukończona poprawnie</returns>
        public bool AddWorkstationToServer(IPEndPoint serverEndPoint, byte product, byte productVersion,
            string workstationID, Version applicationVersion)
        {
            //Połączenie z serwerem
            _tcpClient.Connect(serverEndPoint);

            try
            {
                //Tworzenie XML
                XmlDocument xml = new XmlDocument();
                // GetClientIP is called after Connect, so it can report the address of the open
                // connection. A null applicationVersion throws NullReferenceException before
                // anything is sent.
                string s = string.Format("<request>" +
                    "<version>{0}</version>" +
                    "<type>AddWorkstation</type>" +
                    "<params>" +
                    "<product>{1}</product>" +
                    "<productVersion>{2}</productVersion>" +
                    "<workstationID>{3}</workstationID>" +
                    "<computerName>{4}</computerName>" +
                    "<computerIP>{5}</computerIP>" +
                    "<appVersion>{6}</appVersion>" +
                    "</params>" +
                    "</request>", REQUEST_XML_VERSION, product, productVersion,
                    workstationID, Environment.MachineName, _tcpClient.GetClientIP(), applicationVersion.ToString());
                xml.LoadXml(s);

                if (_tcpClient.SendRequest(xml))
                {
                    return HandleResponse(xml);
                }
                else
                {
                    _handler.OperationUnsuccessfully();
                    return false;
                }
            }
            finally
            {
                _tcpClient.Disconnect();
            }
        }

        /// <summary>
        /// Obsługa odpowiedzi z serwera
        /// </summary>
        /// <param name="responseXml">Dokument XML odpowiedzi</param>
        /// <returns>True - operacja wykonana pomyślnie</returns>
        private bool HandleResponse(XmlDocument responseXml)
        {
            // Unknown type text throws ArgumentException, and a missing element gives a
            // NullReferenceException. Either propagates to the caller after Disconnect runs.
            ResponseType responseType = (ResponseType)Enum.Parse(typeof(ResponseType), responseXml.DocumentElement["type"].InnerText);
            int version = int.Parse(responseXml.DocumentElement["version"].InnerText);
            XmlNode p = responseXml.DocumentElement["params"];
            
            // These defaults are what the callbacks get for response types that carry no params.
            string productKey = string.Empty;
            string activationKey = string.Empty;
            byte maxUsers = 0;
            byte maxWorkstations = 0;
            string licenseOwnerInfo = string.Empty;

            // This first switch only extracts the params. Enum.Parse also accepts a numeric string
            // such as "7", which gives an undefined value and lands in default.
            switch (responseType)
            {
                case ResponseType.LicenseOKWorkstationAdded:
                case ResponseType.LicenseOK:
                case ResponseType.MaxWorkstations:
                    productKey = p["productKey"].InnerText;
                    activationKey = p["activationKey"].InnerText;
                    // byte.Parse accepts only 0–255, so "300" throws OverflowException.
                    maxUsers = byte.Parse(p["maxUsers"].InnerText);
                    maxWorkstations = byte.Parse(p["maxWorkstations"].InnerText);
                    licenseOwnerInfo = p["licenseOwnerInfo"].InnerText;
                    break;

                case ResponseType.LicenseNotFound:
                case ResponseType.LicenseOKUnknownWorkstation:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("responseXml");
            }

            switch (responseType)
            {
                case ResponseType.LicenseOKWorkstationAdded:
                    _handler.LicenseOKWorkstationAdded(productKey, activationKey, maxUsers, maxWorkstations, licenseOwnerInfo);
                    break;

                case ResponseType.LicenseOK:
                    _handler.LicenseOK(productKey, activationKey, maxUsers, maxWorkstations, licenseOwnerInfo);
                    break;

                case ResponseType.MaxWorkstations:
                    // Only the product key, the workstation limit and the owner info are passed,
                    // even though the activation key and user count were parsed.
                    _handler.MaxWorkstations(productKey, maxWorkstations, licenseOwnerInfo);
                    break;

                case ResponseType.LicenseNotFound:
                    _handler.LicenseNotFound();
                    break;

                case ResponseType.LicenseOKUnknownWorkstation:
                    _handler.LicenseOKUnknownWorkstation();
                    break;
            }

            // MaxWorkstations, LicenseNotFound and LicenseOKUnknownWorkstation return false after
            // their callback has already run.
            return (responseType == ResponseType.LicenseOKWorkstationAdded ||
                responseType == ResponseType.LicenseOK);
        }
    }
}
