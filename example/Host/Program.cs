// Does the web server's part for the example site, as nothing more: Debian's xsp4 does not start
// under Mono 6.8. Usage: Host.exe SITE_FOLDER PAGE [QUERY]
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

public class Program : MarshalByRefObject
{
  public static void Main(string[] args)
  {
    Program host = (Program) ApplicationHost.CreateApplicationHost(typeof(Program), "/", Path.GetFullPath(args[0]));
    Console.WriteLine(host.Process(args[1], args.Length > 2 ? args[2] : string.Empty));
  }

  public string Process(string page, string query)
  {
    StringWriter writer = new StringWriter();
    HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
    writer.Flush();
    return writer.ToString();
  }
}
