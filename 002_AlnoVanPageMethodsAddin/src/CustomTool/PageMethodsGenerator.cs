/*
 * Turns an XML input file into generated source. GenerateCode parses the content with external
 * entity resolution turned off, builds a CodeDOM compile unit through CodeGenerator in the file's
 * namespace, renders it with the site's code provider and returns the text as UTF-8 bytes.
 */
using System;
using System.IO;
using System.CodeDom;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell.Interop;
using System.CodeDom.Compiler;
using System.Text;
using System.Xml;

namespace AlnoVan.PageMethods.Addin.CustomTool
{
	[Guid("82618F88-37A3-4504-BFFC-E933B71F81FB"), ComVisible(true)]
	public class PageMethodsGenerator : BaseCodeGeneratorWithSite
	{
		public override string GetDefaultExtension()
		{
			// Puts .xml in front of whatever extension the base class reports.
			return ".xml" + base.GetDefaultExtension();
		}

		protected override byte[] GenerateCode(string inputFileName, string inputFileContent)
		{
			var doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(inputFileContent);

			var unit = CodeGenerator.CreateCompileUnit(doc, this.FileNameSpace);

			using (StringWriter sw = new StringWriter())
			{
				CodeProvider.GenerateCodeFromCompileUnit(unit, sw, null);

				return Encoding.UTF8.GetBytes(sw.ToString());
			}
		}
	}
}
