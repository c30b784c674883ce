/*
 * Checks the runtime library from three sides. First, the example site runs under mono through its
 * Host program, and its HTML must hold the expected links and scripts. Second, code generated from
 * a hand-written page list is compiled in memory and called through reflection. Third, the JSON
 * serializer is exercised directly. Root is found once by walking up from the test binaries to the
 * folder that holds example.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using AlnoVan.PageMethods;
using AlnoVan.PageMethods.Serialization;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PageMethods.Tests
{
  public class LibraryTests
  {
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// If no ancestor holds an example folder, the walk reaches the file system root, where
    /// GetDirectoryName returns null and Path.Combine throws ArgumentNullException.
    /// </summary>
    private static string FindRoot(string dir)
    {
      return Directory.Exists(Path.Combine(dir, "example")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }

    [Fact]
    public void ExampleSiteShowsGeneratedLinks()
    {
      Process host = Process.Start(new ProcessStartInfo("mono",
        Path.Combine(Root, "example/Host/bin/Debug/net48/Host.exe") + " " + Path.Combine(Root, "example/Site") + " Default.aspx")
        { UseShellExecute = false, RedirectStandardOutput = true });
      // Reading standard output to its end before WaitForExit keeps the host from stalling on a
      // full output pipe.
      string html = host.StandardOutput.ReadToEnd();
      host.WaitForExit();

      // Query values are form-encoded, so "Blue & Green" becomes Blue+%26+Green, and arrays repeat
      // their key, as ids=1&ids=2.
      Assert.Contains("Get: <a href=\"/Products/List.aspx?pm=Show&id=42&c=Blue+%26+Green\">", html);
      Assert.Contains("Formatted: <a href=\"/Products/2026-12-13/List.aspx?pm=Filter&ids=1&ids=2#top\">", html);
      Assert.Contains("GetPostData: ?pm=Show&id=7<", html);
      Assert.Contains("Raw: ~/Products/List.aspx?pm=Show&id=7&c=b<", html);
      Assert.Contains("Default: ~/Default.aspx?page=3<", html);
      // The post link calls a generated function whose name ends in a word suffix; the pattern
      // checks the link and captures that name.
      Assert.Matches(@"Post: <a href=""javascript:(PageMethods_ProcessPost_\w+)\(\)"">[\s\S]*$", html);
      Assert.Contains("PageMethods_ProcessPost('/Products/List.aspx', '?pm=Show&id=5&c=Red');", html);
      Assert.Contains("PageMethods_ProcessPost('/Products/2026-12-13/List.aspx?pm=Filter&ids=1&ids=2#top', '?pm=Filter&from=2026-12-13&ids=1&ids=2#top');", html);
      Assert.Contains("function PageMethods_ProcessPost(action, data)", html);
      // The backslash in the path is doubled by JSON, then the quotes are HTML-encoded as &quot;
      // on the page.
      Assert.Contains("Json: {&quot;path&quot;:&quot;C:\\\\dir&quot;", html);
    }

    [Fact]
    public void GeneratedMethodsBuildQueryStrings()
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(@"<Pages><Settings baseNamespace='T' baseUrl='http://host/app/' /><Page url='/P.aspx'><Methods>
        <Method name='M'><Attributes><Attribute name='PageMethod' /></Attributes><Parameters>
          <Parameter name='s' type='System.String' />
          <Parameter name='n' type='System.String'><Attributes><Attribute name='ParamName'><Argument value='k y' /></Attribute></Attributes></Parameter>
          <Parameter name='ids' type='System.Int32' arrayRank='1' />
          <Parameter name='d' type='System.Double'><Attributes><Attribute name='ParamFormat'><Argument value='0.0' /></Attribute></Attributes></Parameter>
          <Parameter name='c' type='System.String'><Attributes><Attribute name='TypeConverter'><Argument value='PageMethods.Tests.UpperConverter, PageMethods.Tests' /></Attribute></Attributes></Parameter>
          <Parameter name='at' type='System.String'><Attributes><Attribute name='Anchor' /></Attributes></Parameter>
        </Parameters></Method>
        <Method name='D'><Attributes><Attribute name='PageMethod'><Argument value='True' /></Attribute></Attributes><Parameters>
          <Parameter name='p' type='System.String' /></Parameters></Method>
        <Method name='F'><Attributes><Attribute name='PageMethod' /><Attribute name='UrlFormat'><Argument value='~/items/{id}.aspx' /></Attribute></Attributes><Parameters>
          <Parameter name='id' type='System.String' /><Parameter name='q' type='System.String' /></Parameters></Method>
      </Methods></Page></Pages>");
      CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Web.dll", typeof(UrlParam).Assembly.Location });
      options.GenerateInMemory = true;
      // The code is generated from the document alone; namespace T comes from baseNamespace and
      // class P from the page URL /P.aspx.
      CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromDom(options, AlnoVan.PageMethods.CodeGenerator.CreateCompileUnit(doc, null));
      Assert.False(results.Errors.HasErrors);
      Type page = results.CompiledAssembly.GetType("T.P");
      Func<string, object[], string> call = (name, args) => (string) page.GetMethod(name).Invoke(null, args);

      CultureInfo culture = Thread.CurrentThread.CurrentCulture;
      // Under de-DE a double would format as 1,5, so the expected d=1.5 shows the 0.0 format is
      // applied independent of the thread culture. Traced: s is null and left out. "a&b ü" becomes
      // a%26b+%c3%bc under the name "k y", encoded as k+y. c passes through UpperConverter to ABC,
      // and the Anchor parameter becomes the fragment #top.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        Assert.Equal("http://host/app/P.aspx?pm=M&k+y=a%26b+%c3%bc&ids=1&ids=2&d=1.5&c=ABC#top",
          call("M", new object[] { null, "a&b ü", new[] { 1, 2 }, 1.5, "abc", "top" }));
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = culture;
      }
      // D is the default page method, PageMethod(True). Its raw URL is app-relative with no pm
      // key, and a null p leaves GetPostData empty.
      Assert.Equal("~/P.aspx?p=3", call("D_Raw", new object[] { "3" }));
      Assert.Equal(string.Empty, call("D_GetPostData", new object[] { null }));
      // With UrlFormat, id fills the path slot and is path-encoded as a%20b while q stays in the
      // query. GetPostData puts every parameter in the query, with the space as +.
      Assert.Equal("http://host/app/items/a%20b.aspx?pm=F&q=x", call("F", new object[] { "a b", "x" }));
      Assert.Equal("?pm=F&id=a+b&q=x", call("F_GetPostData", new object[] { "a b", "x" }));
    }

    [Fact]
    public void JsonSerializerEscapesAndAllowsSharedButNotCyclicObjects()
    {
      Hashtable data = new Hashtable();
      data["path"] = "C:\\dir\t\"x\"";
      Assert.Equal("{\"path\":\"C:\\\\dir\\t\\\"x\\\"\"}", JsonSerializer.Serialize(data));

      ArrayList shared = new ArrayList { 1 };
      // A list reached twice through different paths is written out both times; only a list that
      // contains itself throws.
      Assert.Equal("[[1],[1]]", JsonSerializer.Serialize(new ArrayList { shared, shared }));

      ArrayList cyclic = new ArrayList();
      cyclic.Add(cyclic);
      Assert.Throws<PageMethodsException>(() => JsonSerializer.Serialize(cyclic));
    }
  }

  /// <summary>
  /// Named by assembly-qualified name in the TypeConverter attribute of the page list; it ignores
  /// context, culture and destinationType and upper-cases the string invariantly.
  /// </summary>
  public class UpperConverter : TypeConverter
  {
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      return ((string) value).ToUpperInvariant();
    }
  }
}
