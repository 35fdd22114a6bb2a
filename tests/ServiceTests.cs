/*
 * Tests CustomerService end to end against a seeded SQLite file. HostFixture deletes and rebuilds
 * the database named by the ConnString Data Source in App.config, seeds users and captions, then
 * opens the service over HTTP on a free loopback port. xUnit builds one HostFixture for the
 * ServiceTests class and shares it across every test there, so tests that change data must undo
 * it. Most tests make HTTP GETs and unwrap the XML string reply. GetDicTableNames and
 * SameCaptionTwice also call a new CustomerService directly, which reaches the same file through
 * App.config.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using PSMService;
using Xunit;

namespace PSMService.Tests
{
    // A fresh database at the Data Source of App.config, and CustomerService hosted on loopback
    public class HostFixture : IDisposable
    {
        private WebServiceHost Host;
        public string BaseAddress;
        private string DataSource;

        public HostFixture()
        {
            var Builder = new DbConnectionStringBuilder { ConnectionString = ConfigurationManager.ConnectionStrings["ConnString"].ConnectionString };
            DataSource = (string)Builder["Data Source"];
            // Starts every run from an empty file; File.Delete does not throw when the file is
            // absent.
            File.Delete(DataSource);

            Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            // Adds an uncaptioned table, a table whose name holds a space and a view, so tests
            // cover views and names that must be bracketed.
            Execute("CREATE TABLE tblNotes (ID INTEGER PRIMARY KEY, Note VARCHAR(255)); CREATE TABLE [Archive Notes] (ID INTEGER PRIMARY KEY); CREATE VIEW qdfGuests AS SELECT UserName FROM tblUsers WHERE UserPassword = ''");
            // Values bind to the ? marks by position, so admin gets ID 1 and guest ID 2, as
            // GetUserByID and GetDataSet expect.
            Execute("INSERT INTO tblUsers (UserName, UserPassword) VALUES (?, ?), (?, ?)", "admin", "secret", "guest", "");
            // Keys are table.Caption and table.field.Caption. They make tblUsers appear as Users
            // and its UserName field as Name.
            Execute("INSERT INTO tblSettings (SettingName, SettingValue) VALUES (?, ?), (?, ?)", "tblUsers.Caption", "Users", "tblUsers.UserName.Caption", "Name");

            // Port 0 lets the OS pick a free port. The listener is stopped so the host can bind
            // that port.
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();

            BaseAddress = "http://localhost:" + Port + "/";
            Host = new WebServiceHost(typeof(CustomerService), new Uri(BaseAddress));
            Host.Open();
        }

        /// <summary>
        /// Each call opens and disposes its own connection, and binds Values to the ? marks in
        /// order.
        /// </summary>
        public void Execute(string Query, params object[] Values)
        {
            using (var Conn = new SqliteConnection("Data Source=" + DataSource))
            using (var Cmd = new SqliteCommand(Query, Conn))
            {
                foreach (object Value in Values)
                {
                    Cmd.Parameters.Add(new SqliteParameter { Value = Value });
                }
                Conn.Open();
                Cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Leaves the database file in place; the next fixture deletes it.
            Host.Close();
        }
    }

    public class ServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture Fixture;

        //caption to name of the tbl... and qdf... tables and views of the fixture
        private const string TableNames = "{\"Users\":\"tblUsers\",\"tblSettings\":\"tblSettings\",\"tblNotes\":\"tblNotes\",\"qdfGuests\":\"qdfGuests\"}";

        public ServiceTests(HostFixture fixture)
        {
            Fixture = fixture;
        }

        //GET a path and read the string that WCF wraps in <string>
        private string Get(string Path)
        {
            using (var Client = new WebClient())
            {
                // WCF wraps the returned string in one XML element, and Value yields its text.
                return XElement.Parse(Client.DownloadString(Fixture.BaseAddress + Path)).Value;
            }
        }

        [Fact]
        public void Test()
        {
            Assert.Equal("Ok", Get("Test/"));
        }

        [Fact]
        public void Login()
        {
            Assert.Equal("1", Get("Login/admin/secret/"));
            // The guest row's password is the empty string; here it is sent as the path segment
            // null.
            Assert.Equal("2", Get("Login/guest/null/"));
            Assert.Equal("0", Get("Login/admin/wrong/"));
        }

        [Fact]
        public void GetUserByID()
        {
            Assert.Equal("guest", Get("GetUserByID/2/"));
        }

        [Fact]
        public void GetTableList()
        {
            // Captions come first, with uncaptioned tables under their own names and Archive Notes
            // absent, then the caption-to-name map as the last element.
            Assert.Equal(new[] { "Users", "tblSettings", "tblNotes", "qdfGuests", TableNames }, JsonConvert.DeserializeObject<string[]>(Get("GetTableList/")));
        }

        [Fact]
        public void GetDicTableNames()
        {
            Assert.Equal(TableNames, new CustomerService().GetDicTableNames());
        }

        [Fact]
        public void SameCaptionTwice()
        {
            //both keep the first table of a caption
            Fixture.Execute("INSERT INTO tblSettings (SettingName, SettingValue) VALUES (?, ?)", "tblNotes.Caption", "Users");
            try
            {
                // With tblNotes also captioned Users, it is dropped from the list and the map,
                // since the caption is already taken.
                Assert.DoesNotContain("tblNotes", Get("GetTableList/"));
                Assert.Equal(TableNames.Replace(",\"tblNotes\":\"tblNotes\"", ""), new CustomerService().GetDicTableNames());
            }
            finally
            {
                // Removing the row restores the settings that other tests on the shared fixture
                // expect.
                Fixture.Execute("DELETE FROM tblSettings WHERE SettingName = ?", "tblNotes.Caption");
            }
        }

        [Fact]
        public void GetList()
        {
            Assert.Equal("[\"admin\",\"guest\"]", Get("GetList/" + Uri.EscapeDataString("SELECT UserName FROM tblUsers ORDER BY ID")));
        }

        [Fact]
        public void GetDataTable()
        {
            //an empty table first gets one row, ID 1
            Assert.Equal("[{\"ID\":1,\"Note\":null}]", Get("GetDataTable/tblNotes/"));
            // The space in the table name travels URL-encoded as %20.
            Assert.Equal("[{\"ID\":1}]", Get("GetDataTable/Archive%20Notes/"));
        }

        [Fact]
        public void GetDataSet()
        {
            Assert.Equal("{\"tblUsers\":[{\"ID\":1,\"UserName\":\"admin\",\"UserPassword\":\"secret\"},{\"ID\":2,\"UserName\":\"guest\",\"UserPassword\":\"\"}]}", Get("GetDataSet/tblUsers/"));
            Assert.Equal("{\"Archive Notes\":[{\"ID\":1}]}", Get("GetDataSet/Archive%20Notes/"));
        }

        [Fact]
        public void GetDicFieldNames()
        {
            Assert.Equal("{\"ID\":\"ID\",\"UserName\":\"Name\",\"UserPassword\":\"UserPassword\"}", Get("GetDicFieldNames/tblUsers/"));
            Assert.Equal("{\"ID\":\"ID\"}", Get("GetDicFieldNames/Archive%20Notes/"));
        }

        [Fact]
        public void ExecuteNonQuery()
        {
            // Setting each row's password to itself changes no data, and the reply is the affected
            // row count, 2.
            Assert.Equal("2", Get("ExecuteNonQuery/" + Uri.EscapeDataString("UPDATE tblUsers SET UserPassword = UserPassword") + "/"));
            // A failing statement yields a reply that starts with false: rather than an HTTP
            // error.
            Assert.StartsWith("false: ", Get("ExecuteNonQuery/" + Uri.EscapeDataString("UPDATE tblNowhere SET ID = 1") + "/"));
        }

        [Fact]
        public void ExecuteScalar()
        {
            Assert.Equal("admin", Get("ExecuteScalar/" + Uri.EscapeDataString("SELECT UserName FROM tblUsers WHERE ID = 1") + "/"));
            Assert.StartsWith("false: ", Get("ExecuteScalar/" + Uri.EscapeDataString("SELECT FROM") + "/"));
        }
    }
}
