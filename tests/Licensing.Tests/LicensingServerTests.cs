/*
 * Integration tests that run LicensingService through OnStart and OnStop. They use the real data
 * file under CommonApplicationData. The constructor saves its text and Dispose restores it, or
 * deletes the file if none existed. xUnit creates a new instance for each test, so each test gets
 * two fresh ports from a static counter. The class is also the response handler, and it records
 * each callback's name in _responses so the order of server answers can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Dratara.Licensing.Tests;
using Xunit;

namespace Dratara.LicensingServer.Tests
{
    /// <summary>
    /// Usługa uruchamiana przez OnStart/OnStop, jak robi to menedżer usług
    /// </summary>
    internal class TestService : LicensingService
    {
        /// <summary>
        /// OnStart and OnStop are protected, so this subclass exposes them to the tests.
        /// </summary>
        public void StartService()
        {
            OnStart(new string[0]);
        }

        public void StopService()
        {
            OnStop();
        }
    }

    /// <summary>
    /// Usługa na pliku danych w jego prawdziwym miejscu (przywracanym po teście) i klienci licencji.
    /// Broadcast tylko w prywatnej przestrzeni sieciowej testów (tests/run.sh).
    /// </summary>
    public class LicensingServerTests : ILicensingResponseHandler, IDisposable
    {
        private static readonly string DATA_FILE_NAME = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "rls.data";
        /// <summary>
        /// The counter is shared by all instances. Each instance takes the next two values, and the
        /// broadcast test takes one more for a port that has no server.
        /// </summary>
        private static int _nextPort = 3100;

        private readonly string _savedDataFile;
        /// <summary>
        /// Field initializers run in declaration order, so the UDP port is always one less than the
        /// TCP port, for example 3100 and 3101.
        /// </summary>
        private readonly int _udpPort = _nextPort++;
        private readonly int _tcpPort = _nextPort++;
        private readonly TestService _service = new TestService();
        private readonly List<string> _responses = new List<string>();

        public LicensingServerTests()
        {
            if (File.Exists(DATA_FILE_NAME))
            {
                // The file is saved only if it exists; a null _savedDataFile tells Dispose to
                // delete the file instead.
                _savedDataFile = File.ReadAllText(DATA_FILE_NAME);
            }
        }

        public void Dispose()
        {
            _service.StopService();
            if (_savedDataFile != null)
            {
                File.WriteAllText(DATA_FILE_NAME, _savedDataFile);
            }
            else
            {
                File.Delete(DATA_FILE_NAME);
            }
        }

        /// <summary>
        /// Writes the data file the service reads at start: the Version entry in Info, both ports
        /// in Settings, and one license row for each {productKey, activationKey} pair, all with
        /// owner "Owner". A null activation key is stored as DBNull.
        /// </summary>
        private LicensingDataSet WriteDataFile(int dataVersion, params string[][] licenses)
        {
            LicensingDataSet data = new LicensingDataSet();
            data.Info.AddInfoRow(LicensingDataSet.KEY_VERSION, dataVersion.ToString());
            data.Settings.Rows.Add(LicensingDataSet.KEY_UDP_PORT, _udpPort.ToString());
            data.Settings.Rows.Add(LicensingDataSet.KEY_TCP_PORT, _tcpPort.ToString());
            foreach (string[] license in licenses)
            {
                data.Licenses.Rows.Add(license[0], license[1], "Owner");
            }
            data.WriteXml(DATA_FILE_NAME);
            return data;
        }

        private bool Listens()
        {
            // Up to 10 connection attempts, 100 ms apart, so the service has about one second to
            // start listening.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, _tcpPort);
                        // The connection is closed at once. The server's read returns 0, and
                        // HandleClient returns without raising Request.
                        return true;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        [Fact]
        public void ServiceListensOnTcpPortFromSettings()
        {
            WriteDataFile(LicensingDataSet.DATA_VERSION);

            _service.StartService();

            Assert.True(Listens());
        }

        [Fact]
        public void LicenseActivatedOnAnotherComputerIsRemovedAtStart()
        {
            // The two product IDs give different keys, because Licenses allows each ProductKey
            // only once.
            string foreignKey = KeyTests.BuildProductKey(1, 1, 1, 1);
            string notActivatedKey = KeyTests.BuildProductKey(2, 1, 1, 1);
            WriteDataFile(LicensingDataSet.DATA_VERSION,
                new[] { foreignKey, "9CXAWEGLQ4" }, new[] { notActivatedKey, null });

            _service.StartService();

            LicensingDataSet saved = new LicensingDataSet();
            saved.ReadXml(DATA_FILE_NAME);
            // After start, only the license without an activation key is left in the saved file.
            Assert.Equal(1, saved.Licenses.Count);
            Assert.Equal(notActivatedKey, saved.Licenses[0].ProductKey);
        }

        [Fact]
        public void DataFileFromNewerVersionIsRefused()
        {
            // A data version one higher than DATA_VERSION; the test expects the service not to
            // listen at all.
            WriteDataFile(LicensingDataSet.DATA_VERSION + 1);

            _service.StartService();

            Assert.False(Listens());
        }

        [Fact]
        public void BroadcastFindsServerWithItsTcpPort()
        {
            //255.255.255.255 nie może wyjść poza ten komputer
            Assert.All(NetworkInterface.GetAllNetworkInterfaces(),
                n => Assert.Equal(NetworkInterfaceType.Loopback, n.NetworkInterfaceType));
            WriteDataFile(LicensingDataSet.DATA_VERSION);
            _service.StartService();
            Assert.True(Listens());

            // A reply is "address:TCP port", taken from the Settings table, in the form Program.cs
            // in the example splits on ':'.
            Assert.Equal(new[] { "127.0.0.1:" + _tcpPort }, new LicensingBroadcastClient(_udpPort).SendBroadcast());
            // A port with no server gives null, the same case the example client reports as no
            // server found.
            Assert.Null(new LicensingBroadcastClient(_nextPort++).SendBroadcast());
        }

        [Fact]
        public void RequestsForLicenseWithoutActivationKeyFindNoLicense()
        {
            // The product and version match the values sent by AddWorkstationToServer below, so
            // only the missing activation key can make the license be refused.
            string productKey = KeyTests.BuildProductKey(17, 2, 10, 5);
            WriteDataFile(LicensingDataSet.DATA_VERSION, new[] { productKey, null });
            _service.StartService();
            Assert.True(Listens());
            IPEndPoint server = new IPEndPoint(IPAddress.Loopback, _tcpPort);
            LicensingWorkstation workstation = new LicensingWorkstation(this);

            Assert.False(workstation.AddWorkstationToServer(server, 17, 2, "WS1", new Version(1, 0)));
            Assert.False(workstation.CheckLicense(server, productKey, "WS1"));
            // Both calls fail, and the handler is called once for each, in order.
            Assert.Equal(new[] { "LicenseNotFound", "LicenseNotFound" }, _responses);
        }

        [Fact]
        public void RequestOfOlderVersionGetsNoAnswer()
        {
            WriteDataFile(LicensingDataSet.DATA_VERSION);
            _service.StartService();
            Assert.True(Listens());
            LicensingTcpClient client = new LicensingTcpClient();
            client.Connect(new IPEndPoint(IPAddress.Loopback, _tcpPort));
            XmlDocument xml = new XmlDocument();
            // The request is written by hand, and version 1 is sent in its version element. The
            // test expects SendRequest to return false.
            xml.LoadXml("<request><version>1</version><type>CheckLicense</type>" +
                "<params><productKey>V72DM3FKZB</productKey><workstationID>WS1</workstationID></params></request>");

            Assert.False(client.SendRequest(xml));
            client.Disconnect();
        }

        void ILicensingResponseHandler.LicenseOKWorkstationAdded(string productKey, string activationKey, byte maxUsers,
            byte maxWorkstations, string licenseOwnerInfo)
        {
            // Each callback only records its name, so a test can compare the whole sequence of
            // answers with one Assert.Equal.
            _responses.Add("LicenseOKWorkstationAdded");
        }

        void ILicensingResponseHandler.LicenseOK(string productKey, string activationKey, byte maxUsers, byte maxWorkstations,
            string licenseOwnerInfo)
        {
            _responses.Add("LicenseOK");
        }

        void ILicensingResponseHandler.MaxWorkstations(string productKey, byte maxWorkstations, string licenseOwnerInfo)
        {
            _responses.Add("MaxWorkstations");
        }

        void ILicensingResponseHandler.LicenseNotFound()
        {
            _responses.Add("LicenseNotFound");
        }

        void ILicensingResponseHandler.LicenseOKUnknownWorkstation()
        {
            _responses.Add("LicenseOKUnknownWorkstation");
        }

        void ILicensingResponseHandler.OperationUnsuccessfully()
        {
            _responses.Add("OperationUnsuccessfully");
        }
    }
}
