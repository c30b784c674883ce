using System;
using System.IO;
using System.Web;
using System.Xml;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Web.Compilation;
using System.Web.Profile;
using System.Web.UI;

/*
 * Object model support for page methods.
*/
namespace AlnoVan.PageMethods
{
  /// <summary>
  /// The build provider is responsible for loading the PageList.xml file when
  /// the first page request comes in to the application.  This file is parsed
  /// and the relevant code is added to the assembly as the runtime compiles
  /// pages.
  /// </summary>
  public class PageMethodsBuildProvider : BuildProvider
  {
    void ProcessDocument(AssemblyBuilder assemblyBuilder)
    {
      XmlDocument document = new XmlDocument();
      // The stream is closed before code generation starts. Load throws on malformed XML, which
      // fails the build.
      using (Stream stream = OpenStream())
      {
        document.Load(stream);
      }

      // The whole parsed list becomes a single compile unit. The second argument is passed as
      // null.
      CodeCompileUnit compileUnit = CodeGenerator.CreateCompileUnit(document, null);

      assemblyBuilder.AddCodeCompileUnit(this, compileUnit);
    }

    /// <summary>
    /// Generates the code representing the specified XML content.
    /// </summary>
    /// 
    /// <param name="assemblyBuilder">
    /// An <see cref="AssemblyBuilder"/> that represents the dynamically 
    /// generated assembly in which to embed the generated code.
    /// </param>
	  public override void GenerateCode(AssemblyBuilder assemblyBuilder)
	  {
      // Every XML file routed to this provider arrives here. Only the list at exactly this path
      // produces generated code; any other file adds nothing to the assembly.
      if (!VirtualPath.EndsWith("/App_Code/PageList.xml"))
		    return;
      ProcessDocument(assemblyBuilder);
	  }
  }
}
