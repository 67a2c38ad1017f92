using System.Data.SqlClient;

namespace Tiger.Common
{
    /// <summary>
    /// Runs SQL on SQL Server.
    /// </summary>
    public static class DBClient
    {
        /// <summary>
        /// Opens a connection on conn, runs sql and returns the number of rows it affected.
        /// </summary>
        public static int NonQuery(string sql, string conn)
        {
            using (SqlConnection connection = new SqlConnection(conn))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }
    }
}
