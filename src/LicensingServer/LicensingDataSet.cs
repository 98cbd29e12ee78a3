/*
 * Typed DataSet built in code that holds the licensing server's data. Info and Settings are
 * key/value tables with Key as primary key, Licenses is keyed by ProductKey, and WorkStations is
 * linked to Licenses through the "Licenses_WorkStations" relation on ProductKey. The row-class
 * overrides make the tables create LicensesRow and WorkStationsRow objects, so the casts in the
 * indexers, in AddWorkStationsRow and in GetWorkStationsRows hold. The tests save it with WriteXml
 * and load it with ReadXml.
 */
using System;
using System.Collections;
using System.Data;

namespace Dratara.LicensingServer
{
    /// <summary>
    /// Dane serwera licencji: ustawienia, licencje i zarejestrowane stacje robocze.
    /// Plik danych to XML tego DataSetu.
    /// </summary>
    public class LicensingDataSet : DataSet
    {
        //Klucze w tabelach Info i Settings
        public const string KEY_VERSION = "Version";
        /// <summary>
        /// Settings keys whose Value column holds the port numbers as strings. The tests write them
        /// as _udpPort.ToString() and _tcpPort.ToString().
        /// </summary>
        public const string KEY_UDP_PORT = "UdpPort";
        public const string KEY_TCP_PORT = "TcpPort";

        //Nazwa kolumny wartości w tabelach Info i Settings
        public const string VALUE = "Value";

        //Wersja formatu pliku danych
        public const int DATA_VERSION = 1;

        /// <summary>
        /// The constructor builds the whole schema, so a new instance is ready for ReadXml or for
        /// adding rows.
        /// </summary>
        public LicensingDataSet()
        {
            DataSetName = "LicensingDataSet";

            Info = new InfoDataTable();
            Settings = new DataTable("Settings");
            AddKeyValueColumns(Settings);
            Licenses = new LicensesDataTable();
            WorkStations = new WorkStationsDataTable();
            Tables.AddRange(new DataTable[] { Info, Settings, Licenses, WorkStations });
            // This DataRelationCollection.Add overload also creates constraints. A workstation row
            // whose ProductKey has no license row is rejected, and by the default delete rule,
            // deleting a license deletes its workstation rows.
            Relations.Add("Licenses_WorkStations", Licenses.Columns["ProductKey"], WorkStations.Columns["ProductKey"]);
        }

        /// <summary>
        /// Informacje o pliku danych (wersja)
        /// </summary>
        public InfoDataTable Info { get; private set; }

        /// <summary>
        /// Ustawienia serwera (porty)
        /// </summary>
        public DataTable Settings { get; private set; }

        /// <summary>
        /// Licencje
        /// </summary>
        public LicensesDataTable Licenses { get; private set; }

        /// <summary>
        /// Stacje robocze zarejestrowane w licencjach
        /// </summary>
        public WorkStationsDataTable WorkStations { get; private set; }

        /// <summary>
        /// Kolumny Key (klucz główny) i Value
        /// </summary>
        private static void AddKeyValueColumns(DataTable table)
        {
            DataColumn key = table.Columns.Add("Key", typeof(string));
            table.Columns.Add(VALUE, typeof(string));
            // With Key as primary key, adding a second row with the same key, or with a null key,
            // throws a constraint exception.
            table.PrimaryKey = new DataColumn[] { key };
        }

        public class InfoDataTable : DataTable
        {
            /// <summary>
            /// The constructor is internal, so these tables are created only by LicensingDataSet
            /// itself.
            /// </summary>
            internal InfoDataTable() : base("Info")
            {
                AddKeyValueColumns(this);
            }

            public void AddInfoRow(string key, string value)
            {
                // Values are taken in column order: Key first, then Value.
                Rows.Add(key, value);
            }
        }

        public class LicensesDataTable : DataTable, IEnumerable
        {
            internal LicensesDataTable() : base("Licenses")
            {
                DataColumn productKey = Columns.Add("ProductKey", typeof(string));
                Columns.Add("ActivationKey", typeof(string));
                Columns.Add("LicenseOwnerInfo", typeof(string));
                // ProductKey is the primary key, so each product key appears at most once.
                // ActivationKey may be DBNull, as in the tests' licenses stored without one.
                PrimaryKey = new DataColumn[] { productKey };
            }

            /// <summary>
            /// Count, the indexer and GetEnumerator let callers use the table like a list of
            /// licenses.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            public LicensesRow this[int index]
            {
                get { return (LicensesRow)Rows[index]; }
            }

            /// <summary>
            /// The enumerator yields the table's rows, which are LicensesRow objects because of
            /// NewRowFromBuilder.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            protected override Type GetRowType()
            {
                return typeof(LicensesRow);
            }

            /// <summary>
            /// Every row this table creates, whether from NewRow, Rows.Add or ReadXml, is a
            /// LicensesRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new LicensesRow(builder);
            }
        }

        public class WorkStationsDataTable : DataTable
        {
            internal WorkStationsDataTable() : base("WorkStations")
            {
                Columns.Add("ProductKey", typeof(string));
                Columns.Add("UniqueID", typeof(string));
                Columns.Add("ComputerName", typeof(string));
                Columns.Add("ComputerIP", typeof(string));
                Columns.Add("AddedDateTime", typeof(DateTime));
                Columns.Add("LastAccessDateTime", typeof(DateTime));
            }

            public WorkStationsRow AddWorkStationsRow(LicensesRow parentLicensesRow, string uniqueID, string computerName,
                string computerIP, DateTime addedDateTime, DateTime lastAccessDateTime)
            {
                // Rows.Add returns the DataRow it created. The cast is valid because of
                // NewRowFromBuilder below. The foreign key comes from the parent row, which keeps
                // the relation consistent.
                return (WorkStationsRow)Rows.Add(parentLicensesRow.ProductKey, uniqueID, computerName, computerIP,
                    addedDateTime, lastAccessDateTime);
            }

            protected override Type GetRowType()
            {
                return typeof(WorkStationsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new WorkStationsRow(builder);
            }
        }

        public class LicensesRow : DataRow
        {
            internal LicensesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ProductKey
            {
                // The cast throws if the value is DBNull.
                get { return (string)this["ProductKey"]; }
            }

            public string ActivationKey
            {
                // Call IsActivationKeyNull first, because a license without an activation key
                // stores DBNull here and the cast would throw.
                get { return (string)this["ActivationKey"]; }
            }

            public string LicenseOwnerInfo
            {
                get { return (string)this["LicenseOwnerInfo"]; }
            }

            public bool IsActivationKeyNull()
            {
                return IsNull("ActivationKey");
            }

            public WorkStationsRow[] GetWorkStationsRows()
            {
                // GetChildRows builds its array with the child table's GetRowType, so the array
                // really is a WorkStationsRow[] and the cast succeeds. A license with no
                // workstations gives an empty array.
                return (WorkStationsRow[])GetChildRows("Licenses_WorkStations");
            }
        }

        public class WorkStationsRow : DataRow
        {
            internal WorkStationsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string UniqueID
            {
                get { return (string)this["UniqueID"]; }
            }

            public DateTime LastAccessDateTime
            {
                get { return (DateTime)this["LastAccessDateTime"]; }
                // This is the only writable column accessor; the other values are read-only
                // through these row classes.
                set { this["LastAccessDateTime"] = value; }
            }
        }
    }
}
