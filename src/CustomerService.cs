/*
 * Serves an OLE DB database to web clients as string results: user lookup by name and password,
 * lists of tables with display captions, table rows and field captions as JSON, and queries run
 * exactly as sent. Display captions come from tblSettings rows whose SettingName is the object
 * name plus ".Caption", with the raw name used when no caption is found. Each query helper opens
 * its own connection through GetConnection, using the shared connection string. Helpers report
 * failures as text starting with "false: " instead of throwing, and callers check for that prefix.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using Newtonsoft.Json;

namespace PSMService
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class CustomerService : ICustomerService
    {
        /// <summary>
        /// Read once, when the class is first used, from the configuration entry named
        /// "ConnString"; if that entry is missing, the lookup yields null and type initialization
        /// fails.
        /// </summary>
        private static string ConnString = ConfigurationManager.ConnectionStrings["ConnString"].ConnectionString;

        /// <summary>
        /// Creates a new connection on every call and returns it already open; the caller owns it
        /// and must close it.
        /// </summary>
        public OleDbConnection GetConnection(string ConnString)
        {
            OleDbConnection Conn = new OleDbConnection(ConnString);

            if (Conn.State == ConnectionState.Closed)
            {
                Conn.Open();
            }

            return Conn;
        }

        public string Test() 
        {
            return "Ok";
        }

        /// <summary>
        /// Returns the matching user's ID as text, or "0" when nothing matches or the lookup fails.
        /// With no match, ExecuteScalar returns null and the null's ToString throws inside
        /// ExecuteScalarWithParameters. That error text starts with "false: ", and this method
        /// turns it into "0".
        /// </summary>
        public string Login(string Login, string Password)
        {
            string Res;
            OleDbConnection Conn = GetConnection(ConnString);

            //just for login: if password is null, replace it with an empty string
            if (Password == "null")
            {
                Password = "";
            }

            try
            {
                // Login and password bind, in that order, to the two ? placeholders.
                Res = ExecuteScalarWithParameters("SELECT ID FROM tblUsers WHERE UserName = ? AND UserPassword = ?", Login, Password);

                //no such user and password: the lookup answers its error text
                if (Res.StartsWith("false: "))
                {
                    Res = "0";
                }
            }
            catch (Exception)
            {
                Res = "0";
            }

            Conn.Close();

            return Res;
        }

        /// <summary>
        /// Returns the user name, or the helper's "false: " text when no row has that ID.
        /// </summary>
        public string GetUserByID(string UserID)
        {
            //open connection
            OleDbConnection Conn = GetConnection(ConnString);

            //get user name by id
            string UserName = ExecuteScalarWithParameters("SELECT UserName FROM tblUsers WHERE ID = ?", UserID);

            //close connection
            Conn.Close();

            return UserName;
        }

        /// <summary>
        /// Returns a JSON object that maps each display caption to its table name, for schema
        /// entries whose names start with "tbl" or "qdf". Any exception is returned as text
        /// prefixed "ServerGetDicTableNamesError: ".
        /// </summary>
        public string GetDicTableNames()
        {
            string Res = "";

            try
            {
                Dictionary<string, string> DicTables = new Dictionary<string, string>();

                //открываем соединение
                OleDbConnection connection = GetConnection(ConnString);

                //get list of tables
                DataTable Tables = connection.GetSchema("Tables");
                string TableName;
                string TableCaption;
                String TablePrefix;

                for (int i = 0; i < Tables.Rows.Count; i++)
                {
                    // Column 2 of the OLE DB Tables schema is TABLE_NAME.
                    TableName = Tables.Rows[i][2].ToString();
                    // Math.Min keeps Substring in range for names shorter than three characters:
                    // "ab" gives "ab", and "tblOrders" gives "tbl".
                    TablePrefix = TableName.Substring(0, Math.Min(3, TableName.Length));

                    if (TablePrefix == "tbl" || TablePrefix == "qdf")
                    {
                        TableCaption = ExecuteScalarWithParameters("SELECT TOP 1 SettingValue FROM tblSettings WHERE SettingName = ?", TableName + ".Caption");

                        // An empty setting value, which includes a NULL one, or the helper's error
                        // text (which contains "false") falls back to the raw table name.
                        if (TableCaption == "" || TableCaption.Contains("false"))
                        {
                            TableCaption = TableName;
                        }

                        //the first table of a caption is kept
                        if (!DicTables.ContainsKey(TableCaption))
                        {
                            DicTables.Add(TableCaption, TableName);
                        }
                    }
                }

                //закрываем соединение с БД
                connection.Close();

                return JsonConvert.SerializeObject(DicTables);
            }
            catch (Exception e)
            {
                Res = "ServerGetDicTableNamesError: " + e.Message;
            }

            return Res;
        }

        /// <summary>
        /// Builds the same caption-to-table mapping as GetDicTableNames, but returns a JSON array
        /// of captions whose last element is that mapping serialized as a string, e.g.
        /// ["Orders","qdfSales","{\"Orders\":\"tblOrders\",\"qdfSales\":\"qdfSales\"}"]. Exceptions
        /// are not caught here.
        /// </summary>
        public string GetListOfTables()
        {
            //словарь - таблицы и представления
            Dictionary<string, string> DicTables = new Dictionary<string, string>();
            List<string> ListTables = new List<string>();

            //открываем соединение
            OleDbConnection Conn = GetConnection(ConnString);

            //get list of tables
            DataTable Tables = Conn.GetSchema("Tables");
            string TableName;
            string TableViewName;
            String TablePrefix;

            for (int i = 0; i < Tables.Rows.Count; i++)
            {
                TableName = Tables.Rows[i][2].ToString();
                TablePrefix = TableName.Substring(0, Math.Min(3, TableName.Length));
                
                //в таблицу попадает только все таблицы и обобщенные таблицы
                if (TablePrefix == "tbl" || TablePrefix == "qdf")
                {
                    TableViewName = ExecuteScalarWithParameters("SELECT TOP 1 SettingValue FROM tblSettings WHERE SettingName = ?", TableName + ".Caption");

                    if (TableViewName == "" || TableViewName.Contains("false"))
                    {
                        TableViewName = TableName;
                    }

                    //если имени в списке имен нет - то добавляем его в список
                    if (ListTables.IndexOf(TableViewName) == -1)
                    {
                        // Checking the list first keeps dictionary keys unique, so Add cannot
                        // throw on a repeated caption.
                        DicTables.Add(TableViewName, TableName);
                        ListTables.Add(TableViewName);
                    }
                }
            }

            //закрываем соединение с БД
            Conn.Close();

            // Added after all captions, so a client finds the mapping at the last index.
            ListTables.Add(JsonConvert.SerializeObject(DicTables));

            return JsonConvert.SerializeObject(ListTables);
        }
        
        /// <summary>
        /// Runs the query text as given and returns the first column of every row as a JSON array
        /// of strings; DBNull values become empty strings.
        /// </summary>
        public string GetList(string Query)
        {
            OleDbConnection Conn = GetConnection(ConnString);
            DataTable dt;

            List<String> List = new List<string>();

            OleDbDataAdapter da = new OleDbDataAdapter(Query, Conn);
            // Closing here still works because Fill opens a closed connection itself and closes it
            // again afterwards.
            Conn.Close();

            dt = new DataTable();
            da.AcceptChangesDuringFill = false;
            da.Fill(dt);

            for (Int32 i = 0; i < dt.Rows.Count; i++)
            {
                List.Add(dt.Rows[i][0].ToString());
            }

            return JsonConvert.SerializeObject(List);
        }

        /// <summary>
        /// Returns every row of the named table as JSON. If no row has an ID, it first inserts one,
        /// so a client normally gets at least one row.
        /// </summary>
        public string GetDataTable(string TableName)
        {
            OleDbConnection Conn = GetConnection(ConnString);
            DataTable dt = new DataTable();

            //add row if the table is empty
            if (Convert.ToInt64(ExecuteScalar("SELECT COUNT(ID) FROM " + QuoteName(TableName))) < 1)
            {
                // On an empty table MAX(ID) is NULL, so the IIF test is not true and the new row
                // gets ID 1; other columns take their defaults.
                ExecuteNonQuery("INSERT INTO " + QuoteName(TableName) + " (ID) SELECT IIF(MAX(ID) > 0, MAX(ID) + 1, 1) FROM " + QuoteName(TableName));
            }

            OleDbDataAdapter da = new OleDbDataAdapter("SELECT * FROM " + QuoteName(TableName), Conn);
            da.Fill(dt);
            dt.TableName = TableName;

            Conn.Close();

            return JsonConvert.SerializeObject(dt);
        }

        /// <summary>
        /// Seeds an empty table the same way GetDataTable does, but fills a DataSet table named
        /// after TableName, so the JSON is keyed by that name, e.g. {"tblOrders":[{"ID":1}]}.
        /// </summary>
        public string GetDataSet(string TableName)
        {
            OleDbConnection Conn = GetConnection(ConnString);

            //add row if the table is empty
            if (Convert.ToInt64(ExecuteScalar("SELECT COUNT(ID) FROM " + QuoteName(TableName))) < 1)
            {
                ExecuteNonQuery("INSERT INTO " + QuoteName(TableName) + " (ID) SELECT IIF(MAX(ID) > 0, MAX(ID) + 1, 1) FROM " + QuoteName(TableName));
            }

            OleDbDataAdapter da = new OleDbDataAdapter("SELECT * FROM " + QuoteName(TableName), Conn);

            DataSet ds = new DataSet();
            da.Fill(ds, TableName);
            Conn.Close();

            return JsonConvert.SerializeObject(ds);
        }

        public string GetDicFieldNames(string TableName)
        {
            //Send field names and caption for each of the field
            //example: Id, Id; Article, Article; CAName, Забезпечення
            //Caption ("Забезпечення") which to replace "CAName" is taken form tblSettings table which 
            //keeps user settings, translation etc.

            //dictionary for return
            Dictionary<string, string> DicFields = new Dictionary<string, string>();

            //open connection
            OleDbConnection Conn = GetConnection(ConnString);

            //create table
            OleDbDataAdapter da = new OleDbDataAdapter("SELECT TOP 1 * FROM " + QuoteName(TableName), Conn);
            DataTable dt = new DataTable();
            // Fill creates the columns from the result schema even when no row returns, so an
            // empty table still yields all its field names.
            da.Fill(dt);
            DataColumnCollection dcc = dt.Columns;

            //get the caption for each of the field
            string FieldCaption;
            for (int i = 0; i < dcc.Count; i++)
            {
                // The setting name joins table, column and suffix, e.g.
                // "tblOrders.CAName.Caption".
                FieldCaption = ExecuteScalarWithParameters("SELECT TOP 1 SettingValue FROM tblSettings WHERE SettingName = ?", TableName + "." + dcc[i].Caption + ".Caption");

                if (FieldCaption == "" || FieldCaption.Contains("false"))
                {
                    FieldCaption = dcc[i].Caption;
                }

                //add the new pair to dictionary
                DicFields.Add(dcc[i].Caption, FieldCaption);
            }

            //close connection
            Conn.Close();

            //return value
            return JsonConvert.SerializeObject(DicFields);
        }

        /// <summary>
        /// Runs the statement on its own connection and returns the affected-row count as text,
        /// e.g. "1" for one inserted row, or "false: " followed by the exception message.
        /// </summary>
        public string ExecuteNonQuery(string Query)
        {
            try
            {
                using (OleDbConnection Conn = GetConnection(ConnString))
                {
                    var cmd = new OleDbCommand(Query, Conn);
                    string Res = cmd.ExecuteNonQuery().ToString();

                    Conn.Close();

                    return Res;
                }
            }
            catch (Exception e)
            {
                return "false: " + e.Message;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text. When the query returns no row,
        /// ExecuteScalar yields null, its ToString throws, and the result is the "false: " text.
        /// </summary>
        public string ExecuteScalar(string Query)
        {
            try
            {
                using (OleDbConnection Conn = GetConnection(ConnString))
                {
                    var cmd = new OleDbCommand(Query, Conn);
                    string Res = cmd.ExecuteScalar().ToString();

                    Conn.Close();

                    return Res;
                }
            }
            catch (Exception e)
            {
                return "false: " + e.Message;
            }
        }

        private string ExecuteScalarWithParameters(string Query, params string[] Values)
        {
            try
            {
                using (OleDbConnection Conn = GetConnection(ConnString))
                {
                    var cmd = new OleDbCommand(Query, Conn);
                    for (int i = 0; i < Values.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, (object)Values[i] ?? DBNull.Value);
                    }
                    string Res = cmd.ExecuteScalar().ToString();

                    Conn.Close();

                    return Res;
                }
            }
            catch (Exception e)
            {
                return "false: " + e.Message;
            }
        }

        //a table name as an identifier in brackets, so that it can't carry SQL of its own
        private static string QuoteName(string Name)
        {
            // Doubling each closing bracket keeps it inside the identifier: "Order]s" becomes
            // "[Order]]s]".
            return "[" + Name.Replace("]", "]]") + "]";
        }
    }
}
