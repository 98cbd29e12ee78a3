/*
 * Runs as a Windows service that keeps licenses and their registered workstations in a typed
 * DataSet, stored as XML in the common application data folder. It answers XML requests passed in
 * by the TCP server component. On start it loads the file, drops licenses whose activation key
 * fails validation, reads the UDP and TCP ports from settings (defaulting to 3001 and 3000), and
 * starts both servers. A request is answered by overwriting its XmlDocument with the response and
 * setting SendResponse. Every workstation change is written to disk at once through SaveData.
 * Errors are logged to the event log instead of stopping the service.
 */
using System;
using System.Data;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using Dratara.Licensing;
using System.Xml;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Dratara.LicensingServer
{
    public class LicensingService : ServiceBase
    {
        //Wersja formatu pliku XML odpowiedzi do komputerów
        private const int RESPONSE_XML_VERSION = 1;
        /// <summary>
        /// The member names are sent verbatim as the response's type text through ToString, so
        /// renaming one changes what clients receive.
        /// </summary>
        private enum ResponseType { LicenseOKWorkstationAdded, LicenseOK, LicenseNotFound, MaxWorkstations, LicenseOKUnknownWorkstation };

        //Komponenty
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;
        /// <summary>
        /// Static so that the static LogEvent can reach it. It stays null until the constructor
        /// assigns eventLog1.
        /// </summary>
        private static EventLog _drataraEventLog;

        //Wątki
        private LicensingBroadcastServer _udpServer;
        private LicensingTcpServer _tcpServer;

        //Plik danych
        private LicensingDataSet _licensingDataSet;
        /// <summary>
        /// Full path of the rls.data file in the common application data folder, used by both
        /// LoadData and SaveData.
        /// </summary>
        private string _dataFileName;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the event log name and source and the service name; it must run before eventLog1 is
        /// copied into the static field.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // eventLog1
            // 
            this.eventLog1.Log = "Dratara";
            this.eventLog1.Source = "LicensingServer";
            // 
            // LicensingService
            // 
            this.ServiceName = "Dratara Licensing Server";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }

        public LicensingService()
        {
            this.InitializeComponent();

            try
            {
                // Assigned first, so a failure in the steps below can still be written to the log.
                _drataraEventLog = eventLog1;
                _licensingDataSet = new LicensingDataSet();
                _dataFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        System.IO.Path.DirectorySeparatorChar + @"rls.data";
                _udpServer = new LicensingBroadcastServer();
                _tcpServer = new LicensingTcpServer();
                // The handler answers by replacing e.MessageXml with the response, so it must
                // finish before the TCP server reads that document back.
                _tcpServer.Request += new EventHandler<RequestEventArgs>(tcpServer_Request);
            }
            catch (Exception ex)
            {
                LogEvent("BŁĄD: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Zapisywanie zdarzenia do dziennika
        /// </summary>
        /// <param name="message">wiadomość</param>
        public static void LogEvent(string message)
        {
            // Any failure is swallowed, including the null log before the constructor has run or a
            // log source that cannot be written, so logging never throws into callers.
            try
            {
                _drataraEventLog.WriteEntry(message);
            }
            catch
            { }
        }

        /// <summary>
        /// Przyszedł request na TCP
        /// </summary>
        private void tcpServer_Request(object sender, RequestEventArgs e)
        {
            try
            {
                // Requests whose version element is below 2 are logged and dropped without a
                // response being flagged. A missing element throws and ends up in the catch below.
                XmlNode v = e.MessageXml.DocumentElement["version"];
                if (int.Parse(v.InnerText) < 2)
                {
                    LogEvent("Odrzucone zapytanie od starszej niekompatybilnej wersji programu");
                    return;
                }

                XmlNode t = e.MessageXml.DocumentElement["type"];
                switch (t.InnerText)
                {
                    // Matches licenses by the product and product version decoded from each stored
                    // product key, not by the key text, so a station can join any activated
                    // license of that product.
                    case "AddWorkstation":
                        {
                            XmlNode p = e.MessageXml.DocumentElement["params"];
                            byte product = byte.Parse(p["product"].InnerText);
                            byte productVersion = byte.Parse(p["productVersion"].InnerText);
                            string workstationID = p["workstationID"].InnerText;
                            string computerName = p["computerName"].InnerText;
                            string computerIP = p["computerIP"].InnerText;
                            string appVersion = p["appVersion"].InnerText;

                            LogEvent(string.Format("Dodawanie stacji roboczej ({0}, {1}, {2}, wer. {3})",
                                computerIP, computerName, workstationID, appVersion));

                            bool licFound = false;

                            foreach (LicensingDataSet.LicensesRow licRow in _licensingDataSet.Licenses)
                            {
                                if (ProductKey.GetProduct(licRow.ProductKey) == product &&
                                    ProductKey.GetProductVersion(licRow.ProductKey) == productVersion)
                                {
                                    // Licenses without an activation key are skipped, and the
                                    // search continues with the next license.
                                    if (!licRow.IsActivationKeyNull())
                                    {
                                        //Znaleziono licencję
                                        licFound = true;

                                        //Licencja jest aktywowana
                                        LicensingDataSet.WorkStationsRow[] wsRows = licRow.GetWorkStationsRows();

                                        //Szukanie stacji
                                        foreach (LicensingDataSet.WorkStationsRow wsRow in wsRows)
                                        {
                                            // A station that is already registered gets its
                                            // last-access time refreshed and saved, then receives
                                            // LicenseOK; the method returns at once.
                                            if (wsRow.UniqueID == workstationID)
                                            {
                                                //Stacja jest zarejestrowana
                                                wsRow.LastAccessDateTime = DateTime.Now;
                                                SaveData();

                                                PrepareResponse(e.MessageXml, licRow, ResponseType.LicenseOK);

                                                e.SendResponse = true;
                                                return;
                                            }
                                        }

                                        //Nie znaleziono stacji - próba dodania
                                        if (wsRows.Length < ProductKey.GetMaxWorkstations(licRow.ProductKey))
                                        {
                                            //Stacja może zostać zarejestrowana
                                            _licensingDataSet.WorkStations.AddWorkStationsRow(licRow, workstationID,
                                                computerName, computerIP, DateTime.Now, DateTime.Now);
                                            // Reached only while the license has fewer stations
                                            // than its product key allows; with a maximum of 5 and
                                            // 4 rows, the fifth station is added. Both date
                                            // columns of the new row are set to now.
                                            SaveData();

                                            PrepareResponse(e.MessageXml, licRow, ResponseType.LicenseOKWorkstationAdded);

                                            e.SendResponse = true;
                                        }
                                        else
                                        {
                                            //Wyczerpano liczbę stacji
                                            PrepareResponse(e.MessageXml, licRow, ResponseType.MaxWorkstations);

                                            // At the limit nothing is saved, yet the reply still
                                            // carries the full license data, typed as
                                            // MaxWorkstations.
                                            e.SendResponse = true;
                                        }
                                        // Stops at the first activated matching license, even if
                                        // another license for the same product still has room.
                                        break;
                                    }
                                }
                            }

                            // No activated license exists for this product and version, so the
                            // reply carries only version and type.
                            if (!licFound)
                            {
                                PrepareResponse(e.MessageXml, null, ResponseType.LicenseNotFound);
                                e.SendResponse = true;
                            }
                        }
                        break;

                    // Looks up the exact product key text and only confirms an existing
                    // registration; it never adds a station.
                    case "CheckLicense":
                        {
                            XmlNode p = e.MessageXml.DocumentElement["params"];
                            string productKey = p["productKey"].InnerText;
                            string workstationID = p["workstationID"].InnerText;

                            LogEvent(string.Format("Sprawdzanie licencji ({0}, {1})",
                                productKey, workstationID));

                            bool licFound = false;
                            bool stationFound = false;

                            foreach (LicensingDataSet.LicensesRow licRow in _licensingDataSet.Licenses)
                            {
                                if (licRow.ProductKey == productKey)
                                {
                                    if (!licRow.IsActivationKeyNull())
                                    {
                                        //Znaleziono licencję
                                        licFound = true;

                                        //Licencja jest aktywowana
                                        LicensingDataSet.WorkStationsRow[] wsRows = licRow.GetWorkStationsRows();

                                        //Szukanie stacji
                                        foreach (LicensingDataSet.WorkStationsRow wsRow in wsRows)
                                        {
                                            // A match refreshes the contact time and saves before
                                            // replying; unlike AddWorkstation, this reply never
                                            // reports MaxWorkstations.
                                            if (wsRow.UniqueID == workstationID)
                                            {
                                                //Stacja jest zarejestrowana
                                                stationFound = true;

                                                //Uaktualnianie daty kontaktu
                                                wsRow.LastAccessDateTime = DateTime.Now;
                                                SaveData();

                                                PrepareResponse(e.MessageXml, licRow, ResponseType.LicenseOK);

                                                e.SendResponse = true;
                                                return;
                                            }
                                        }

                                        //Nie znaleziono stacji
                                        break;
                                    }
                                }
                            }

                            // When the license exists but the station is unknown, the reply
                            // carries no license data because no row is passed.
                            if (!licFound)
                            {
                                PrepareResponse(e.MessageXml, null, ResponseType.LicenseNotFound);
                                e.SendResponse = true;
                            }
                            else if (!stationFound)
                            {
                                PrepareResponse(e.MessageXml, null, ResponseType.LicenseOKUnknownWorkstation);
                                e.SendResponse = true;
                            }
                        }
                        break;

                    default:
                        // Unknown request types are only logged, and no response is flagged.
                        LogEvent(string.Format("Nieznana komenda '{0}' w TCPServer.Request()", t.InnerText));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse failures on the parameter texts land here, leaving SendResponse as it was.
                LogEvent("BŁĄD: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Przygotowanie odpowiedzi w formacie XML
        /// </summary>
        /// <param name="xml">Dokument XML</param>
        /// <param name="row">Wiersz licencji</param>
        /// <param name="responseType">Rodzaj odpowiedzi</param>
        private void PrepareResponse(XmlDocument xml, LicensingDataSet.LicensesRow row, ResponseType responseType)
        {
            // Rebuilds the whole document as a response. The three positive types need a non-null
            // row and include both keys, the limits decoded from the product key, and the owner
            // info; the other two carry only version and type.
            string s = string.Empty;
            switch (responseType)
            {
                case ResponseType.LicenseOKWorkstationAdded:
                case ResponseType.LicenseOK:
                case ResponseType.MaxWorkstations:
                    s = string.Format("<response>" +
                        "<version>{0}</version>" +
                        "<type>{1}</type>" +
                        "<params>" +
                        "<productKey>{2}</productKey>" +
                        "<activationKey>{3}</activationKey>" +
                        "<maxUsers>{4}</maxUsers>" +
                        "<maxWorkstations>{5}</maxWorkstations>" +
                        "<licenseOwnerInfo>{6}</licenseOwnerInfo>" +
                        "</params>" +
                        "</response>", RESPONSE_XML_VERSION, responseType.ToString(), row.ProductKey, row.ActivationKey,
                        ProductKey.GetMaxUsers(row.ProductKey), ProductKey.GetMaxWorkstations(row.ProductKey), 
                        row.LicenseOwnerInfo);
                    break;

                case ResponseType.LicenseNotFound:
                case ResponseType.LicenseOKUnknownWorkstation:
                    s = string.Format("<response>" +
                        "<version>{0}</version>" +
                        "<type>{1}</type>" +
                        "</response>", RESPONSE_XML_VERSION, responseType.ToString());
                    break;
                default:
                    throw new ArgumentOutOfRangeException("responseType");
            }
            // LoadXml replaces the document's earlier content, so the request data is gone once
            // this returns.
            xml.LoadXml(s);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                LogEvent("OnStart");

                //Wczytywanie danych
                LoadData();
                
                //Odczytywanie ustawień
                int udpPort = 3001;
                int tcpPort = 3000;
                // Settings rows are found by primary key, and their values are stored as strings.
                // A value that is not a number throws and is caught below, so neither server
                // starts.
                DataRow drUdpPort = _licensingDataSet.Settings.Rows.Find(LicensingDataSet.KEY_UDP_PORT);
                if (drUdpPort != null)
                {
                    udpPort = int.Parse((string)drUdpPort[LicensingDataSet.VALUE]);
                }
                DataRow drTcpPort = _licensingDataSet.Settings.Rows.Find(LicensingDataSet.KEY_TCP_PORT);
                if (drTcpPort != null)
                {
                    tcpPort = int.Parse((string)drTcpPort[LicensingDataSet.VALUE]);
                }

                //Uruchomienie wątków
                _udpServer.Start(udpPort, tcpPort);
                // If the UDP server fails to start, this line is never reached, so the TCP server
                // does not start either.
                _tcpServer.Start(tcpPort);
            }
            catch (Exception ex)
            {
                LogEvent("BŁĄD: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        protected override void OnStop()
        {
            try
            {
                LogEvent("OnStop");

                //Zatrzymywanie wątków
                _udpServer.Stop();
                // If stopping the UDP server throws, the TCP server is left running because this
                // line is skipped.
                _tcpServer.Stop();
            }
            catch (Exception ex)
            {
                LogEvent("BŁĄD: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Wczytywanie pliku danych
        /// </summary>
        private void LoadData()
        {
            // A missing file is only logged; the service keeps running with an empty data set.
            if (File.Exists(_dataFileName))
            {
                //Sprawdzanie wersji pliku danych
                DataSet ds = new DataSet();
                // Reads into an untyped DataSet first, only to take the version from the first row
                // of the Info table before choosing how to load.
                ds.ReadXml(_dataFileName);
                int version = int.Parse((string)ds.Tables["Info"].Rows[0]["Value"]);

                // An equal version loads normally and an older one is only logged. A newer one
                // throws, which OnStart catches, so no server starts.
                if (version == LicensingDataSet.DATA_VERSION)
                {
                    //Wersja aktualna
                    LoadCurrentVersion();
                }
                else if (version < LicensingDataSet.DATA_VERSION)
                {
                    //Wersja stara, ekstrapolowalna
                    LoadOldVersion();
                }
                else
                {
                    //Wersja nowa - nieekstrapolowalna
                    LogEvent("Plik danych pochodzi z nowszej wersji programu. Operacja anulowana.");
                    throw new Exception("Plik danych pochodzi z nowszej wersji programu. Operacja anulowana.");
                }

                //Dezaktywacja licencji z kluczem aktywacyjnym, który nie pasuje do bieżącego komputera
                bool dataRowsRemoved = false;
                // Walks backwards so that the remaining indexes stay valid even when Delete
                // removes a row outright.
                for (int i = _licensingDataSet.Licenses.Count - 1; i >= 0; i--)
                {
                    LicensingDataSet.LicensesRow dlr = _licensingDataSet.Licenses[i];

                    // Only licenses that carry an activation key are checked, and their removal is
                    // saved right away.
                    if (!dlr.IsActivationKeyNull() &&
                        !Dratara.Licensing.ActivationKey.ValidateKey(dlr.ActivationKey, dlr.ProductKey))
                    {
                        dlr.Delete();
                        dataRowsRemoved = true;
                    }
                }
                if (dataRowsRemoved)
                {
                    SaveData();
                    LogEvent("Plik danych pochodzi z innego komputera. Dezaktywacja licencji.");
                }
            }
            else
            {
                LogEvent("BŁĄD: Nie znaleziono pliku danych");
            }
        }

        private void LoadCurrentVersion()
        {
            // Clears the set first so that reading the file replaces rows instead of merging with
            // earlier contents.
            _licensingDataSet.Clear();
            _licensingDataSet.ReadXml(_dataFileName);
        }

        private void LoadOldVersion()
        {
            LogEvent("Import starszej wersji pliku danych");
        }

        /// <summary>
        /// Zapisywanie pliku danych
        /// </summary>
        private void SaveData()
        {
            // Rebuilds Info with a single version row on every save; this is the row LoadData
            // reads back as the file version.
            _licensingDataSet.Info.Clear();
            _licensingDataSet.Info.AddInfoRow(LicensingDataSet.KEY_VERSION, LicensingDataSet.DATA_VERSION.ToString());

            // Writes the whole data set on each call, replacing the previous file.
            _licensingDataSet.WriteXml(_dataFileName);
        }
    }
}
