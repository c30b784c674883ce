// Stands in for Visual Studio 2005 and the setup; no part of the add-in. One web site folder as
// the only project of a solution, with the add-in connected as Visual Studio connects it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using AlnoVan.PageMethods.Addin;
using AlnoVan.PageMethods.Addin.CustomTool;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
  public class Studio
  {
    /// <summary>
    /// The CATID of a web site project's properties, which the property grid asks extenders for.
    /// </summary>
    public const string CATID_WebSite = "{EEF81A81-D390-4725-B16D-E103E0F967B4}";
    private const string KIND_WebSite = "{E24C65DC-7377-472b-9ABA-BC803B73C61A}";
    private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

    public readonly object Dte;
    public readonly object Project;
    public readonly StudioGlobals Globals = new StudioGlobals();
    public readonly StudioBuildEvents BuildEvents = new StudioBuildEvents();
    public readonly List<string> CommandNames = new List<string>();
    /// <summary>
    /// The extender providers registered, by cookie: CATID, extender name, provider.
    /// </summary>
    public readonly Dictionary<int, object[]> Extenders = new Dictionary<int, object[]>();
    /// <summary>
    /// What the add-in wrote to the Output window and the Task List.
    /// </summary>
    public readonly StringBuilder Output = new StringBuilder();
    private readonly string _folder;
    private IDTExtensibility2 _connect;

    public Studio(string siteFolder)
    {
      _folder = Path.GetFullPath(siteFolder).TrimEnd(Path.DirectorySeparatorChar);
      object solution = null;
      List<object> panes = new List<object>();
      int cookies = 0;

      // Of these DTE members, ExecuteCommand and TaskItems.Add only write a line to Output and the
      // console, while Visual Studio would run the named command and add an item to the Task List.
      Dte = Com.Wrap(new Members
      {
        ["Solution"] = (Member) (a => solution),
        ["Events"] = Com.Wrap(new Members { ["BuildEvents"] = BuildEvents }, typeof(Events)),
        ["Commands"] = Com.Wrap(new Members
        {
          ["GetEnumerator"] = (Member) (a => CommandNames.Select(CommandObject).ToList().GetEnumerator()),
          ["AddNamedCommand2"] = (Member) (a =>
          {
            CommandNames.Add(((AddIn) a[0]).ProgID + "." + a[1]);
            return CommandObject(CommandNames.Last());
          })
        }, typeof(Commands2), typeof(Commands)),
        ["ObjectExtenders"] = Com.Wrap(new Members
        {
          ["RegisterExtenderProvider"] = (Member) (a =>
          {
            Extenders.Add(++cookies, new[] { a[0], a[1], a[2] });
            return cookies;
          }),
          ["UnregisterExtenderProvider"] = (Member) (a => Extenders.Remove((int) a[0]))
        }, typeof(ObjectExtenders)),
        ["ToolWindows"] = Com.Wrap(new Members
        {
          ["OutputWindow"] = Com.Wrap(new Members
          {
            ["OutputWindowPanes"] = Com.Wrap(new Members
            {
              ["GetEnumerator"] = (Member) (a => panes.GetEnumerator()),
              ["Add"] = (Member) (a =>
              {
                panes.Add(Com.Wrap(new Members { ["Name"] = a[0], ["OutputString"] = (Member) (b => Write((string) b[0])) }, typeof(OutputWindowPane)));
                return panes.Last();
              })
            }, typeof(OutputWindowPanes))
          }, typeof(OutputWindow)),
          ["TaskList"] = Com.Wrap(new Members
          {
            ["TaskItems"] = Com.Wrap(new Members
            {
              ["Add"] = (Member) (a => Write("Task List: " + a[2] + " (" + a[6] + ")" + Environment.NewLine))
            }, typeof(TaskItems))
          }, typeof(TaskList))
        }, typeof(ToolWindows)),
        ["ActiveSolutionProjects"] = (Member) (a => new[] { Project }),
        ["ExecuteCommand"] = (Member) (a => Write("Command " + a[0] + Environment.NewLine))
      }, typeof(DTE2), typeof(DTE));

      // Properties.Item knows only FullPath, and any other name throws KeyNotFoundException from
      // the dictionary; a web site project in Visual Studio exposes many more properties.
      Project = Com.Wrap(new Members
      {
        ["Name"] = Path.GetFileName(_folder),
        ["UniqueName"] = _folder + Path.DirectorySeparatorChar,
        ["Kind"] = KIND_WebSite,
        ["Globals"] = Globals,
        ["Properties"] = Com.Wrap(new Members
        {
          ["Item"] = (Member) (a => Com.Wrap(new Members { ["Value"] = new Dictionary<string, object> { ["FullPath"] = _folder + Path.DirectorySeparatorChar }[(string) a[0]] }, typeof(Property)))
        }, typeof(Properties)),
        ["ProjectItems"] = (Member) (a => Items(_folder)),
        ["CodeModel"] = Com.Wrap(new Members { ["Language"] = CodeModelLanguageConstants.vsCMLanguageCSharp }, typeof(EnvDTE.CodeModel)),
        ["DTE"] = Dte
      }, typeof(Project));
      Globals.Parent = Project;

      solution = Com.Wrap(new Members { ["Projects"] = Com.List(new[] { Project }, typeof(Projects)), ["DTE"] = Dte }, typeof(Solution), typeof(_Solution));
    }

    private object Write(string text)
    {
      Output.Append(text);
      Console.Write(text);
      return null;
    }

    private object CommandObject(string name)
    {
      return Com.Wrap(new Members { ["Name"] = name, ["Delete"] = (Member) (a => CommandNames.Remove(name)) }, typeof(Command));
    }

    /// <summary>
    /// A folder's files and subfolders, each code-behind ("X.aspx.cs") nested under its page.
    /// </summary>
    private object Items(string folder)
    {
      List<object> items = new List<object>();

      foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d))
        items.Add(Item(dir, EnvDTE.Constants.vsProjectItemKindPhysicalFolder, a => Items(dir)));

      foreach (string file in Directory.GetFiles(folder).OrderBy(f => f))
        if (!File.Exists(Path.ChangeExtension(file, null)))
          items.Add(Item(file, EnvDTE.Constants.vsProjectItemKindPhysicalFile, a => Com.List(
            Directory.GetFiles(folder).Where(f => Path.ChangeExtension(f, null) == file).Select(f => Item(f, EnvDTE.Constants.vsProjectItemKindPhysicalFile, null)).ToList(),
            typeof(ProjectItems))));

      return Com.List(items, typeof(ProjectItems));
    }

    private object Item(string path, string kind, Member projectItems)
    {
      return Com.Wrap(new Members
      {
        ["Name"] = Path.GetFileName(path),
        ["Kind"] = kind,
        ["FileNames"] = path,
        ["ProjectItems"] = projectItems,
        ["FileCodeModel"] = (Member) (a => path.EndsWith(".cs") ? CodeModel.Create(path) : null),
        ["ContainingProject"] = Project
      }, typeof(ProjectItem));
    }

    /// <summary>
    /// Loads the add-in as its registration file names it and connects it.
    /// </summary>
    public void Connect(ext_ConnectMode connectMode)
    {
      XNamespace ns = "http://schemas.microsoft.com/AutomationExtensibility";
      string className = XDocument.Load(Path.Combine(BaseDir, "PageMethods.Addin")).Descendants(ns + "FullClassName").Single().Value;
      Array custom = new object[0];

      _connect = (IDTExtensibility2) typeof(Connect).Assembly.CreateInstance(className);
      _connect.OnConnection(Dte, connectMode, Com.Wrap(new Members { ["ProgID"] = className, ["Object"] = _connect }, typeof(AddIn)), ref custom);
    }

    public void Disconnect()
    {
      Array custom = new object[0];
      _connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    /// <summary>
    /// Sets a project property as the property grid does, through the extender registered for it.
    /// </summary>
    public void Set(string name, string value)
    {
      IExtenderSite site = (IExtenderSite) Com.Wrap(new Members { ["GetObject"] = (Member) (a => Dte) }, typeof(IExtenderSite));

      foreach (KeyValuePair<int, object[]> extender in Extenders.ToList())
      {
        string catid = (string) extender.Value[0], extenderName = (string) extender.Value[1];
        IExtenderProvider provider = (IExtenderProvider) extender.Value[2];

        if (catid == CATID_WebSite && provider.CanExtend(catid, extenderName, Project))
        {
          PropertyInfo property = typeof(IProjectExtender).GetProperty(name);
          property.SetValue(provider.GetExtender(catid, extenderName, Project, site, extender.Key),
            property.PropertyType == typeof(string[]) ? value.Split(',') : Convert.ChangeType(value, property.PropertyType));
          Write(name + " = " + value + Environment.NewLine);
        }
      }
    }

    public void Build()
    {
      // Compiles nothing and raises only OnBuildProjConfigBegin for this one project, where Visual
      // Studio would build the site and raise OnBuildBegin, OnBuildDone and OnBuildProjConfigDone
      // too.
      BuildEvents.RaiseOnBuildProjConfigBegin(_folder + Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Runs a command as the Tools menu does: QueryStatus, then Exec when it is enabled.
    /// </summary>
    public void Command(string name)
    {
      IDTCommandTarget target = (IDTCommandTarget) _connect;
      string fullName = CommandNames.Single(n => n.EndsWith("." + name));
      vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
      object text = null, varIn = null, varOut = null;
      bool handled = false;

      target.QueryStatus(fullName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
      if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
        target.Exec(fullName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
      Write(fullName + (handled ? " handled" : " not handled") + Environment.NewLine);
    }

    /// <summary>
    /// Runs the custom tool on a file as Visual Studio does and writes the result beside it.
    /// </summary>
    public string RunTool(string file, string defaultNamespace)
    {
      PageMethodsGenerator generator = new PageMethodsGenerator();
      IntPtr[] contents = new IntPtr[1];
      string extension;
      uint size;

      file = Path.GetFullPath(file);
      generator.SetSite(new Site(Item(file, EnvDTE.Constants.vsProjectItemKindPhysicalFile, null)));
      generator.DefaultExtension(out extension);
      generator.Generate(file, File.ReadAllText(file), defaultNamespace ?? string.Empty, contents, out size, null);

      byte[] bytes = new byte[size];
      Marshal.Copy(contents[0], bytes, 0, (int) size);
      Marshal.FreeCoTaskMem(contents[0]);

      string output = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + extension);
      File.WriteAllBytes(output, bytes);
      Write("Custom tool wrote " + output + Environment.NewLine);
      return output;
    }

    /// <summary>
    /// The setup's part: lays out targetDir with the registration file where InstallerClass looks
    /// for it (Addin\PageMethods.Addin, a file name of its own on Linux), then installs or
    /// uninstalls with TargetDir in the context.
    /// </summary>
    public static void Setup(string targetDir, bool install)
    {
      InstallerClass installer = new InstallerClass();
      installer.Context = new InstallContext(null, new[] { "TargetDir=" + targetDir });

      if (install)
      {
        Directory.CreateDirectory(targetDir);
        File.Copy(Path.Combine(BaseDir, "PageMethods.Addin"), Path.Combine(targetDir, @"Addin\PageMethods.Addin"), true);
        installer.Install(new Hashtable());
      }
      else
        installer.Uninstall(new Hashtable());
      Console.WriteLine((install ? "Installed in " : "Uninstalled from ") + targetDir);
    }

    /// <summary>
    /// The custom tool's site, which hands on the project item that the tool runs on.
    /// </summary>
    private class Site : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
      private readonly object _item;

      public Site(object item)
      {
        _item = item;
      }

      /// <summary>
      /// riid is ignored and only the ProjectItem service is answered; every other service gives a
      /// null pointer and a failure code, whereas the site Visual Studio hands a custom tool serves
      /// many services.
      /// </summary>
      public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
      {
        ppvObject = guidService == typeof(ProjectItem).GUID ? Marshal.GetIUnknownForObject(_item) : IntPtr.Zero;
        return ppvObject == IntPtr.Zero ? unchecked((int) 0x80004002) : 0;
      }
    }
  }

  public class StudioGlobals : Globals
  {
    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    private readonly HashSet<string> _persisted = new HashSet<string>();

    /// <summary>
    /// DTE gives null in this stub, whereas Visual Studio's Globals.DTE returns the top-level DTE
    /// object.
    /// </summary>
    public DTE DTE { get { return null; } }
    public object Parent { get; set; }
    public object VariableNames { get { return Values.Keys.ToArray(); } }

    public object this[string name]
    {
      get { return Values[name]; }
      set { Values[name] = value; }
    }

    public bool get_VariableExists(string name) { return Values.ContainsKey(name); }
    public bool get_VariablePersists(string name) { return _persisted.Contains(name); }
    /// <summary>
    /// Persistence here is only a flag in a set, while Visual Studio saves persisted variables with
    /// the project or solution.
    /// </summary>
    public void set_VariablePersists(string name, bool value) { if (value) _persisted.Add(name); else _persisted.Remove(name); }
  }

  public class StudioBuildEvents : BuildEvents
  {
    public event _dispBuildEvents_OnBuildProjConfigBeginEventHandler OnBuildProjConfigBegin;
    /// <summary>
    /// These three events accept handlers but drop them, so they never fire here, unlike Visual
    /// Studio, which raises them during a build.
    /// </summary>
    public event _dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin { add { } remove { } }
    public event _dispBuildEvents_OnBuildDoneEventHandler OnBuildDone { add { } remove { } }
    public event _dispBuildEvents_OnBuildProjConfigDoneEventHandler OnBuildProjConfigDone { add { } remove { } }

    public bool HasHandlers { get { return OnBuildProjConfigBegin != null; } }

    public void RaiseOnBuildProjConfigBegin(string projectName)
    {
      // Configuration, platform and solution configuration are fixed here as Debug, .NET and
      // Debug, while Visual Studio passes the ones being built.
      if (OnBuildProjConfigBegin != null)
        OnBuildProjConfigBegin(projectName, "Debug", ".NET", "Debug");
    }
  }
}
