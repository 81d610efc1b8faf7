// Stand-in for Oracle.ManagedDataAccess.Client (Oracle's managed ODP.NET, not served for .NET Framework).
// Only the members Database.cs calls: OracleConnection, OracleCommand, OracleDataReader. It hands on to
// MariaDB through MySql.Data: HOST, PORT and SERVICE_NAME of the TNS connection string become the server,
// port and database, and the session runs with sql_mode=ORACLE. It also stands in for the Oracle server
// where MariaDB spells the Database type's statements otherwise: "create user U identified by P" takes P as
// MariaDB's quoted password, and "grant|revoke A,B to|from U" becomes one statement per role, where
// "create session" (the right to log in, which every MariaDB user has) is dropped. Other statements go as
// they are; MariaDB's errors come back as they are (MySqlException).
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
        private readonly string strCommand;

        public OracleCommand(string strCommand, OracleConnection oConnection)
        {
            oCommand = new MySqlCommand(strCommand, oConnection.oConnection);
            this.strCommand = strCommand;
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(oCommand.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            Match oCreate = Regex.Match(strCommand, @"^\s*create\s+user\s+(\S+)\s+identified\s+by\s+(\S+)\s*$", RegexOptions.IgnoreCase);
            Match oGrant = Regex.Match(strCommand, @"^\s*(grant|revoke)\s+(.+?)\s+(to|from)\s+(\S+)\s*$", RegexOptions.IgnoreCase);
            if (oCreate.Success)
            {
                return Run("create user @user identified by @value", oCreate.Groups[1].Value, oCreate.Groups[2].Value);
            }
            if (!oGrant.Success)
            {
                return oCommand.ExecuteNonQuery();
            }
            int iRows = 0;
            foreach (string strRole in oGrant.Groups[2].Value.Split(','))
            {
                if (!Regex.IsMatch(strRole, @"^\s*create\s+session\s*$", RegexOptions.IgnoreCase))
                {
                    iRows += Run(oGrant.Groups[1].Value + " @value " + oGrant.Groups[3].Value + " @user", oGrant.Groups[4].Value, strRole.Trim());
                }
            }
            return iRows;
        }

        // MariaDB takes the user name and the role or password as quoted strings: they go as parameters.
        private int Run(string strSql, string strUser, string strValue)
        {
            MySqlCommand oRun = new MySqlCommand(strSql, oCommand.Connection);
            oRun.Parameters.AddWithValue("@user", strUser);
            oRun.Parameters.AddWithValue("@value", strValue);
            return oRun.ExecuteNonQuery();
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
