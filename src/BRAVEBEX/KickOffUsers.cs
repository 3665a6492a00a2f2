using System.Data.SqlClient;
using RENTETIA;

namespace BRAVEBEX
{
    /// <summary>
    /// Puts a database into single-user mode while a script runs on it, and back into multi-user
    /// mode afterwards. Both run over the open connection they are given.
    /// </summary>
    public class KickOffUsers
    {
        /// <summary>
        /// Rolls back and ends the other users' sessions and leaves the database to this connection.
        /// </summary>
        public void KickAllDBUsersOff(SqlConnection conn, string databaseName)
        {
            Log.Output("[KickAllDBUsersOff]");
            Log.Output("databaseName=" + databaseName);
            AlterDatabase(conn, databaseName, "SINGLE_USER WITH ROLLBACK IMMEDIATE");
        }

        public void TakeOutOfSingleUser(SqlConnection conn, string databaseName)
        {
            Log.Output("[TakeOutOfSingleUser]");
            Log.Output("databaseName=" + databaseName);
            AlterDatabase(conn, databaseName, "MULTI_USER");
        }

        private static void AlterDatabase(SqlConnection conn, string databaseName, string option)
        {
            // The name cannot be a parameter in ALTER DATABASE, so it is bracket-quoted with "]"
            // doubled.
            string quotedName = "[" + (databaseName ?? string.Empty).Replace("]", "]]") + "]";
            SqlCommand cmd = new SqlCommand("ALTER DATABASE " + quotedName + " SET " + option, conn);
            cmd.CommandTimeout = Database.COMMAND_TIMEOUT;
            cmd.ExecuteNonQuery();
        }
    }
}
