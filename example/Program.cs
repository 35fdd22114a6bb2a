using System;
using System.ServiceModel.Web;

namespace PSMService.Example
{
    // Does the host's part: serves CustomerService at the address given, until Enter
    public class Program
    {
        public static void Main(string[] args)
        {
            Uri BaseAddress = new Uri(args.Length > 0 ? args[0] : "http://localhost:8080/");

            WebServiceHost Host = new WebServiceHost(typeof(CustomerService), BaseAddress);
            Host.Open();

            Console.WriteLine("PSMService at " + BaseAddress + " - press Enter to stop");
            Console.ReadLine();

            Host.Close();
        }
    }
}
