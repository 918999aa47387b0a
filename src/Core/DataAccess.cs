using log4net;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace Impexpdata.Core
{
    public class DataAccess
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SqlConnection GetConn()
        {
            if (string.IsNullOrEmpty(Properties.SqlConnectionString))
            {
                Log.Error("SQL connection string not found.");
                throw new ArgumentNullException("SQL connection string not found.");
            }

            var conn = new SqlConnection(Properties.SqlConnectionString);

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            return conn;
        }

        public void ExecuteSql(SqlCommand cmd)
        {
            using (var conn = GetConn())
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        public DataTable FillDataTable(SqlCommand cmd)
        {
            using (var conn = GetConn())
            {
                cmd.Connection = conn;
                using (var reader = cmd.ExecuteReader())
                {
                    var dt = new DataTable();
                    dt.Load(reader);
                    return dt;
                }
            }
        }
    }
}
