// Stand-in for the product's companion library Obrefen.CWW.CWWLib, which is not part of this
// project. It holds only the members that BRAVEBEX calls by reflection: the upgrade hooks, and the
// regeneration of the groupFilterExpressions table.
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Obrefen.CWW.CWWLib
{
    public class Upgrade
    {
        /// <summary>Runs before the upgrade scripts; false, with the reason in errMsg, stops the upgrade.</summary>
        public bool PreUpgrade(ref string errMsg, string langID)
        {
            return Check(ref errMsg, langID);
        }

        public bool PostUpgrade(ref string errMsg, string langID)
        {
            return Check(ref errMsg, langID);
        }

        static bool Check(ref string errMsg, string langID)
        {
            if (!string.IsNullOrEmpty(langID)) return true;
            errMsg = "No language ID was given for the upgrade.";
            return false;
        }
    }

    /// <summary>The global settings object: the connection string the library works on.</summary>
    public class GlobalSettings
    {
        public string Dsn { get; set; }
    }

    public class groupFilterUtil
    {
        readonly GlobalSettings gs = new GlobalSettings();

        public GlobalSettings GS { get { return gs; } }

        /// <summary>
        /// Regenerates groupFilterExpressions: one row for each value in groupFilterValues, its
        /// expression made from the template of the same name in groupFilterExpressionsTemplate.
        /// </summary>
        public void UpdateGroupFilterExpressionTable()
        {
            using (var conn = new SqlConnection(gs.Dsn))
            {
                conn.Open();
                var rows = new List<string[]>();
                var select = new SqlCommand("SELECT v.gfv_name, v.gfv_value, t.gft_template FROM groupFilterValues v " +
                    "JOIN groupFilterExpressionsTemplate t ON t.gft_name = v.gfv_name", conn);
                using (SqlDataReader reader = select.ExecuteReader())
                    while (reader.Read())
                        rows.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
                new SqlCommand("DELETE FROM groupFilterExpressions", conn).ExecuteNonQuery();
                foreach (string[] row in rows)
                {
                    var insert = new SqlCommand("INSERT INTO groupFilterExpressions(gfe_name, gfe_value, gfe_expression) VALUES (@name, @value, @expression)", conn);
                    insert.Parameters.AddWithValue("@name", row[0]);
                    insert.Parameters.AddWithValue("@value", row[1]);
                    insert.Parameters.AddWithValue("@expression", row[2].Replace("{0}", row[1]));
                    insert.ExecuteNonQuery();
                }
            }
        }
    }
}
