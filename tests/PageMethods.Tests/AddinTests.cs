using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using AlnoVan.PageMethods.Addin;
using EnvDTE;
using Extensibility;
using VisualStudio;
using Xunit;

namespace PageMethods.Tests
{
  /// <summary>
  /// The add-in's jobs, driven through the Visual Studio stand-in on a site of its own.
  /// </summary>
  public class AddinTests : IDisposable
  {
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder; the GUID in "N"
    /// format is 32 hex digits without hyphens.
    /// </summary>
    private readonly string _site = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
    private readonly string _pageList;

    public AddinTests()
    {
      _pageList = Path.Combine(_site, "App_Code", "PageList.xml");
      Directory.CreateDirectory(_site);
    }

    public void Dispose()
    {
      Directory.Delete(_site, true);
    }

    /// <summary>
    /// Writes the page at the site-relative url with a bare Page directive, and its code-behind
    /// beside it as url plus .cs, so Studio.Items nests the code-behind under the page. The code
    /// gets a using of AlnoVan.PageMethods so PageMethod and the other attributes resolve by short
    /// name. For "/Excluded/B.aspx" it creates the Excluded folder, then B.aspx and B.aspx.cs.
    /// </summary>
    private void Page(string url, string code)
    {
      string file = Path.Combine(_site, url.TrimStart('/'));
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, "<%@ Page Language=\"C#\" %>");
      File.WriteAllText(file + ".cs", "using AlnoVan.PageMethods;\n" + code);
    }

    private Studio Connect(ext_ConnectMode mode)
    {
      Studio studio = new Studio(_site);
      studio.Connect(mode);
      return studio;
    }

    [Fact]
    public void ConnectingRegistersAndDisconnectingRemoves()
    {
      Studio studio = Connect(ext_ConnectMode.ext_cm_Startup);
      // One command, named as Studio builds it from the add-in's ProgID plus the short name, one
      // build handler and three extender providers; disconnecting must undo each of them.
      Assert.Equal(new[] { "AlnoVan.PageMethods.Addin.Connect.PageMethods" }, studio.CommandNames);
      Assert.True(studio.BuildEvents.HasHandlers);
      Assert.Equal(3, studio.Extenders.Count);

      studio.Disconnect();
      Assert.Empty(studio.CommandNames);
      Assert.False(studio.BuildEvents.HasHandlers);
      Assert.Empty(studio.Extenders);
    }

    [Fact]
    public void BuildKeepsPageListUpToDate()
    {
      Page("/A.aspx", "/// <summary>Page A</summary>\npublic partial class A : System.Web.UI.Page {\n" +
        "/// <summary>Shows</summary>\n[PageMethod(true)] public void Show(int id, [ParamName(\"n\")] string name, string[] tags) { }\n" +
        "[PageMethod, UrlFormat(@\"~/a/{id}\")] public void Other(int id) { }\npublic void Plain() { } }");
      Page("/Excluded/B.aspx", "public partial class B : System.Web.UI.Page { [PageMethod] public void Go() { } }");
      Page("/Sub/C.aspx", "public partial class C : System.Web.UI.Page { public void Go() { } }");
      Page("/D.aspx", "public partial class D : System.Web.UI.Page { [PageMethod] public void Go() { } }");
      Studio studio = Connect(ext_ConnectMode.ext_cm_CommandLine);

      studio.Build();
      // PageMethodsEnabled is not set yet, so the build writes no page list.
      Assert.False(File.Exists(_pageList));

      studio.Set(ProjectExtender.PROPERTY_PageMethodsEnabled, "true");
      studio.Set(ProjectExtender.PROPERTY_PageMethodsExcludedFolders, "/Excluded");
      // Set turns "true" into a bool with Convert.ChangeType, and the project global then reads
      // back as "True".
      Assert.Equal("True", studio.Globals.Values[ProjectExtender.PROPERTY_PageMethodsEnabled]);
      studio.Build();
      XmlDocument doc = new XmlDocument();
      doc.Load(_pageList);
      Assert.Equal("MyPageMethods", doc.SelectSingleNode("/Pages/Settings/@baseNamespace").Value);
      // B sits in the excluded folder and C has no method marked PageMethod, so only A and D are
      // listed, in this order.
      Assert.Equal(new[] { "/A.aspx", "/D.aspx" }, doc.SelectNodes("/Pages/Page/@url").Cast<XmlNode>().Select(n => n.Value));
      Assert.Equal("<summary>Page A</summary>", doc.SelectSingleNode("/Pages/Page/@docComment").Value);
      // Page[1] is the first page in XPath, A, whose file entries name the page and its
      // code-behind.
      Assert.Equal(new[] { "A.aspx", "A.aspx.cs" }, doc.SelectNodes("/Pages/Page[1]//File/@name").Cast<XmlNode>().Select(n => n.Value));
      XmlNode show = doc.SelectSingleNode("//Method[@name='Show']");
      Assert.Equal("<summary>Shows</summary>", show.Attributes["docComment"].Value);
      // PageMethod(true) is stored under the attribute's full name with its argument value "true".
      Assert.Equal("true", show.SelectSingleNode("Attributes/Attribute[@name='AlnoVan.PageMethods.PageMethodAttribute']/Argument/@value").Value);
      Assert.Equal("System.Int32", show.SelectSingleNode("Parameters/Parameter[@name='id']/@type").Value);
      Assert.Equal("n", show.SelectSingleNode("Parameters/Parameter[@name='name']/Attributes/Attribute[@name='AlnoVan.PageMethods.ParamNameAttribute']/Argument/@value").Value);
      Assert.Equal("System.String", show.SelectSingleNode("Parameters/Parameter[@name='tags']/@type").Value);
      // string[] is recorded as element type System.String with arrayRank 1.
      Assert.Equal("1", show.SelectSingleNode("Parameters/Parameter[@name='tags']/@arrayRank").Value);
      Assert.Equal("~/a/{id}", doc.SelectSingleNode("//Method[@name='Other']//Attribute[@name='AlnoVan.PageMethods.UrlFormatAttribute']/Argument/@value").Value);
      Assert.Null(doc.SelectSingleNode("//Method[@name='Plain']"));

      // An unchanged page is written back as the file held it.
      File.WriteAllText(_pageList, File.ReadAllText(_pageList).Replace("Page A", "Kept"));
      studio.Build();
      Assert.Contains("Kept", File.ReadAllText(_pageList));
      Assert.Contains("PageList.xml is up to date.", studio.Output.ToString());

      // A page that the site no longer holds drops out, as does one that no longer declares page methods.
      File.Delete(Path.Combine(_site, "D.aspx"));
      File.Delete(Path.Combine(_site, "D.aspx.cs"));
      studio.Build();
      doc.Load(_pageList);
      Assert.Equal("/A.aspx", doc.SelectSingleNode("/Pages/Page/@url").Value);
      Assert.Equal(1, doc.SelectNodes("/Pages/Page").Count);
      Page("/A.aspx", "public partial class A : System.Web.UI.Page { public void Show() { } }");
      // The code-behind's write time is moved a minute ahead so it is later than the page list the
      // previous build wrote. The build then rereads A, which no longer has a PageMethod, and the
      // list ends with no pages.
      File.SetLastWriteTime(Path.Combine(_site, "A.aspx.cs"), DateTime.Now.AddMinutes(1));
      studio.Build();
      doc.Load(_pageList);
      Assert.Equal(0, doc.SelectNodes("/Pages/Page").Count);
      studio.Disconnect();
    }

    [Fact]
    public void BuildEnabledByWebConfigReportsPageListThatCannotLoad()
    {
      // Enabling comes from the site's web.config appSetting rather than a project property. The
      // existing page list is malformed XML with an unclosed root, so the build must report the
      // load failure to the Task List and Output and leave the file as it was.
      File.WriteAllText(Path.Combine(_site, "web.config"),
        "<configuration><appSettings><add key='PageMethodsEnabled' value='True' /></appSettings></configuration>");
      Directory.CreateDirectory(Path.GetDirectoryName(_pageList));
      File.WriteAllText(_pageList, "<Pages>");
      Studio studio = Connect(ext_ConnectMode.ext_cm_CommandLine);

      studio.Build();
      Assert.Contains("Task List: Error during PageMethods add-in execution", studio.Output.ToString());
      Assert.Contains("Errors occured during PageMethods processing: 1 error(s)", studio.Output.ToString());
      Assert.Equal("<Pages>", File.ReadAllText(_pageList));
    }

    [Fact]
    public void CommandShowsAboutDialog()
    {
      Studio studio = Connect(ext_ConnectMode.ext_cm_Startup);
      string shown = null;
      // A Windows Forms timer ticks only while a message loop runs on this thread, so the test
      // relies on the dialog opened by studio.Command running one. The tick finds the FrmAbout,
      // records its title and presses its accept button, which lets Command return.
      Timer timer = new Timer();
      timer.Interval = 200;
      timer.Tick += delegate
      {
        foreach (FrmAbout dialog in Application.OpenForms.OfType<FrmAbout>().ToList())
        {
          shown = dialog.Text;
          dialog.AcceptButton.PerformClick();
        }
      };
      timer.Start();

      studio.Command("PageMethods");
      timer.Stop();
      Assert.Equal("About PageMethods", shown);
      Assert.Contains("Connect.PageMethods handled", studio.Output.ToString());
    }

    [Fact]
    public void CustomToolGeneratesCodeWithNamespaceAndBaseUrl()
    {
      string file = Path.Combine(_site, "PageList.xml");
      // A page list at the site root with a non-ASCII page URL and a single method marked
      // PageMethod.
      File.WriteAllText(file, "<Pages><Page url='/Über.aspx'><Methods><Method name='Go'><Attributes><Attribute name='PageMethod' /></Attributes></Method></Methods></Page></Pages>");

      string code = File.ReadAllText(new Studio(_site).RunTool(file, "My.Links|http://host/"), Encoding.UTF8);
      Assert.Contains("namespace My.Links {", code);
      Assert.Contains("BaseUrl = \"http://host\";", code);
      Assert.Contains("PageUrl = \"/Über.aspx\";", code);
      // RunTool names the output PageList plus the tool's default extension, so this file exists
      // only if that extension is .xml.cs.
      Assert.True(File.Exists(Path.Combine(_site, "PageList.xml.cs")));
    }

    [Fact]
    public void ExtenderBindsTheProjectItExtends()
    {
      Studio selected = Connect(ext_ConnectMode.ext_cm_Startup);
      // The Other folder is never created; Studio only computes paths from it until project items
      // are enumerated.
      Studio other = new Studio(Path.Combine(_site, "Other"));
      object[] extender = selected.Extenders.Values.First(e => (string) e[0] == Studio.CATID_WebSite);
      // The provider comes from the selected studio and this site's GetObject returns the selected
      // DTE, but the extender is asked for other.Project. The setting must land in that project's
      // Globals and leave the selected project's empty.
      IExtenderSite site = (IExtenderSite) Com.Wrap(new Members { ["GetObject"] = (Member) (a => selected.Dte) }, typeof(IExtenderSite));

      ((IProjectExtender) ((IExtenderProvider) extender[2]).GetExtender(Studio.CATID_WebSite, (string) extender[1], other.Project, site, 1)).PageMethodsEnabled = true;
      Assert.Equal("True", other.Globals.Values[ProjectExtender.PROPERTY_PageMethodsEnabled]);
      Assert.Empty(selected.Globals.Values);
      selected.Disconnect();
    }

    [Fact]
    public void InstallRegistersAddinOfTargetDirAndUninstallRemovesIt()
    {
      // Install writes a machine-wide registration under the common application data folder, read
      // here as UTF-16, which must point at the add-in DLL inside TargetDir\Addin. The file stays
      // outside the temp folder until uninstall removes it.
      string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\MSEnvShared\Addins\PageMethods.Addin");
      Studio.Setup(_site, true);
      string registration = File.ReadAllText(shared, Encoding.Unicode);
      Assert.Contains("<Assembly>" + Path.Combine(_site, @"Addin\PageMethods.Addin.dll") + "</Assembly>", registration);

      Studio.Setup(_site, false);
      Assert.False(File.Exists(shared));
    }
  }
}
