// Stand-in for a user's out-of-process DCOM server: it only answers the
// switches that phiregserver passes to it, and registers nothing itself.
using System;
using System.Configuration;

namespace DcomServer
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 1 && (args[0] == "-RegServer" || args[0] == "-UnRegServer"))
            {
                Console.WriteLine("{0} {1}", ConfigurationManager.AppSettings["ServerName"], args[0]);
            }
        }
    }
}
