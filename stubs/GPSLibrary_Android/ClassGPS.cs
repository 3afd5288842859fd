// Stands in for GPSLibrary_Android, the maker's data library, which is served nowhere: it runs the named procedure or
// query on the app's database and returns the rows as a DataTable.
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace GPSLibrary_Android
{
    public class ClassGPS
    {
        // The setting IXTEDEX_DB, else the local database that db/setup makes.
        public static string ConnnectionString { get; } = Environment.GetEnvironmentVariable("IXTEDEX_DB")
            ?? "Server=localhost;Database=IxteDex;User ID=ixtedex;Password=ixtedex";

        // The two strings signed the real library in to its service; the database needs neither.
        public ClassGPS(string user, string key) { }

        public DataTable GetDataTable(string procedure, Hashtable parameters) => Fill(procedure, CommandType.StoredProcedure, parameters);

        public DataTable GetDataTableQuery(string query) => Fill(query, CommandType.Text, new Hashtable());

        static DataTable Fill(string text, CommandType type, Hashtable parameters)
        {
            SqlConnection conn = new SqlConnection(ConnnectionString);
            conn.Open();
            try
            {
                SqlCommand cmd = new SqlCommand(text, conn);
                cmd.CommandType = type;
                foreach (DictionaryEntry p in parameters)
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                DataTable table = new DataTable();
                using (IDataReader reader = cmd.ExecuteReader())
                    table.Load(reader);
                return table;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
