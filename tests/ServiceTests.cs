using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Xml.Linq;
using PSMService;
using Xunit;

namespace PSMService.Tests
{
    // Hosts CustomerService on loopback, as its host would
    public class HostFixture : IDisposable
    {
        public WebServiceHost Host;
        public string BaseAddress;

        public HostFixture()
        {
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();

            BaseAddress = "http://localhost:" + Port + "/";
            Host = new WebServiceHost(typeof(CustomerService), new Uri(BaseAddress));
            Host.Open();
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    public class ServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture Fixture;

        public ServiceTests(HostFixture fixture)
        {
            Fixture = fixture;
        }

        //GET a path and read the string that WCF wraps in <string>
        private string Get(string Path)
        {
            using (var Client = new WebClient())
            {
                return XElement.Parse(Client.DownloadString(Fixture.BaseAddress + Path)).Value;
            }
        }

        [Fact]
        public void Test()
        {
            Assert.Equal("Ok", Get("Test/"));
        }
    }
}
