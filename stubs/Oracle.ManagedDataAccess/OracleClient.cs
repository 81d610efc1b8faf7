// Stand-in for Oracle.ManagedDataAccess.Client (Oracle's managed ODP.NET, not served for .NET Framework).
// Only the members Database.cs calls: OracleConnection, OracleCommand, OracleDataReader. It hands on to
// MariaDB through MySql.Data: HOST, PORT and SERVICE_NAME of the TNS connection string become the server,
// port and database, and the session runs with sql_mode=ORACLE. Statements go as they are; MariaDB's
// errors come back as they are (MySqlException).
using System.Data;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection
    {
        internal readonly MySqlConnection oConnection;

        public OracleConnection(string strConnection)
        {
            MySqlConnectionStringBuilder oBuilder = new MySqlConnectionStringBuilder();
            oBuilder.Server = Part(strConnection, @"\(\s*HOST\s*=\s*([^)]*?)\s*\)");
            oBuilder.Port = uint.Parse(Part(strConnection, @"\(\s*PORT\s*=\s*([^)]*?)\s*\)"));
            oBuilder.Database = Part(strConnection, @"\(\s*SERVICE_NAME\s*=\s*([^)]*?)\s*\)");
            oBuilder.UserID = Part(strConnection, @"User Id\s*=\s*([^;]*?)\s*(;|$)");
            oBuilder.Password = Part(strConnection, @"Password\s*=\s*([^;]*?)\s*(;|$)");
            oConnection = new MySqlConnection(oBuilder.ConnectionString);
        }

        private static string Part(string strConnection, string strPattern)
        {
            return Regex.Match(strConnection, strPattern, RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ConnectionState State
        {
            get { return oConnection.State; }
        }

        public void Open()
        {
            oConnection.Open();
            new MySqlCommand("set session sql_mode = 'ORACLE'", oConnection).ExecuteNonQuery();
        }

        public void Close()
        {
            oConnection.Close();
        }
    }

    public class OracleCommand
    {
        private readonly MySqlCommand oCommand;

        public OracleCommand(string strCommand, OracleConnection oConnection)
        {
            oCommand = new MySqlCommand(strCommand, oConnection.oConnection);
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(oCommand.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return oCommand.ExecuteNonQuery();
        }
    }

    public class OracleDataReader
    {
        private readonly MySqlDataReader oReader;

        internal OracleDataReader(MySqlDataReader oReader)
        {
            this.oReader = oReader;
        }

        public bool Read()
        {
            return oReader.Read();
        }

        public object this[int i]
        {
            get { return oReader[i]; }
        }

        public void Close()
        {
            oReader.Close();
        }
    }
}
