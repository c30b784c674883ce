// Stands in for Visual Studio 2005 and the setup; no part of the add-in.
// Usage: VisualStudio.exe SITE_FOLDER [/set NAME VALUE] [/build] [/command NAME]
//        [/runtool FILE [NAMESPACE]] [/install DIR] [/uninstall DIR]
// Opens the web site folder as the only project of a solution, connects the add-in, does what the
// command line asks, in order, and disconnects. /build connects as devenv /build does.
using System;
using System.Linq;
using Extensibility;

namespace VisualStudio
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      Studio studio = new Studio(args[0]);

      studio.Connect(args.Contains("/build") ? ext_ConnectMode.ext_cm_CommandLine : ext_ConnectMode.ext_cm_Startup);
      for (int i = 1; i < args.Length; i++)
      {
        switch (args[i])
        {
          case "/set": studio.Set(args[++i], args[++i]); break;
          case "/build": studio.Build(); break;
          case "/command": studio.Command(args[++i]); break;
          case "/runtool": studio.RunTool(args[++i], i + 1 < args.Length && !args[i + 1].StartsWith("/") ? args[++i] : null); break;
          case "/install": Studio.Setup(args[++i], true); break;
          case "/uninstall": Studio.Setup(args[++i], false); break;
          default: throw new ArgumentException("Unknown option: " + args[i]);
        }
      }
      studio.Disconnect();
    }
  }
}
