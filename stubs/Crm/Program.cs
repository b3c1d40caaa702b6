// Stands in for the Dynamics CRM server and its plug-in host: loads an organization from an XML
// file, then runs one extension call a line from standard input, "<class name> <params>".
using System;
using System.Xml.Linq;

namespace Crm
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new PluginHost(new Organization(XElement.Load(args[0])));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                int space = line.IndexOf(' ');
                string name = space < 0 ? line : line.Substring(0, space);
                Type type = PluginHost.Find(name);
                if (type == null)
                {
                    Console.WriteLine("unknown extension class: " + name);
                    continue;
                }
                try
                {
                    Console.WriteLine(host.Run(type, space < 0 ? "" : line.Substring(space + 1)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("fault: " + ex.Message);
                }
            }
        }
    }
}
