using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using EnvDTE;
using EnvDTE80;

namespace AlnoVan.PageMethods.Addin
{
	/// <summary>
	/// Keeps the project's App_Code/PageList.xml up to date with the page methods that its pages'
	/// code-behind declares, for PageMethodsBuildProvider and the custom tool to turn into code.
	/// </summary>
	internal class Processor
	{
		private const string FOLDER_AppCode = "App_Code";
		private const string FILE_PageList = "PageList.xml";

		private DTE2 _applicationObject;
		private bool _commandLine;
		private Stopwatch _stopwatch;
		private uint _errorCount;
		private string[] _excludedFolders = new string[] { };

		public Processor(DTE2 applicationObject, bool commandLine, Stopwatch stopwatch)
		{
			_applicationObject = applicationObject;
			_commandLine = commandLine;
			_stopwatch = stopwatch;
		}

		/// <summary>
		/// Folders, such as /Example/ExcludeMe, whose pages are not looked at.
		/// </summary>
		public string[] ExcludedFolders
		{
			get { return _excludedFolders; }
			set { _excludedFolders = value; }
		}

		/// <summary>
		/// The pages that failed, each reported on its own while the others went on.
		/// </summary>
		public uint ErrorCount
		{
			get { return _errorCount; }
		}

		public void Execute(Project project)
		{
			string fileName = Path.Combine(Path.Combine((string) project.Properties.Item("FullPath").Value, FOLDER_AppCode), FILE_PageList);
			PageList pageList = new PageList();

			if (File.Exists(fileName))
				pageList.InitializeFromFile(fileName);

			ProcessItems(project.ProjectItems, "/", pageList);

			// Pages that the file lists and the project no longer holds drop out.
			foreach (PageList.Page page in new List<PageList.Page>(pageList.PreviousPages))
				if (!pageList.ContainsUrl(page.Url))
					pageList.RemoveExistingInfo(page.Url);

			if (pageList.HasChanges || !File.Exists(fileName))
			{
				Write(pageList, fileName);
				Utils.OutputMessage(_applicationObject, string.Format("{0}/{1} written. ({2:0.##} seconds){3}", FOLDER_AppCode, FILE_PageList,
					_stopwatch.Elapsed.TotalSeconds, Environment.NewLine));
			}
			else
				Utils.OutputMessage(_applicationObject, FOLDER_AppCode + "/" + FILE_PageList + " is up to date." + Environment.NewLine);
		}

		private void ProcessItems(ProjectItems items, string folderUrl, PageList pageList)
		{
			foreach (ProjectItem item in items)
			{
				string url = folderUrl + item.Name;

				if (IsExcluded(url))
					continue;

				if (item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
					ProcessItems(item.ProjectItems, url + "/", pageList);
				else if (url.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
					ProcessPage(item, url, pageList);
			}
		}

		private bool IsExcluded(string url)
		{
			foreach (string folder in _excludedFolders)
				if (string.Compare(url, "/" + folder.Trim('/'), true) == 0)
					return true;

			return false;
		}

		/// <summary>
		/// A page whose file and code-behind have kept their last write times is taken from the
		/// file as it was; any other is read again from its code-behind's code model.
		/// </summary>
		private void ProcessPage(ProjectItem item, string url, PageList pageList)
		{
			PageList.Page existing = pageList.GetExistingInfo(url);

			try
			{
				PageList.Page page = new PageList.Page(url);

				AddFile(page, item);
				foreach (ProjectItem codeBehind in item.ProjectItems)
					AddFile(page, codeBehind);

				if (existing != null && SameFiles(existing, page))
				{
					pageList.AddExisting(existing);
					return;
				}

				foreach (ProjectItem codeBehind in item.ProjectItems)
				{
					FileCodeModel codeModel = codeBehind.FileCodeModel;
					if (codeModel != null)
						FindPageMethods(codeModel.CodeElements, page);
				}

				Utils.OutputMessage(_applicationObject, string.Format("{0}: {1} page method(s){2}", url, page.Methods.Count, Environment.NewLine));

				if (page.Methods.Count > 0)
					pageList.AddNew(page);
				else
					pageList.RemoveExistingInfo(url);
			}
			catch (Exception ex)
			{
				_errorCount++;
				Utils.ReportError(_applicationObject, "PageMethods cannot process page \"" + url + "\": " + ex.Message, item.get_FileNames(1));

				// The page keeps what the file held for it.
				if (existing != null && !pageList.ContainsUrl(url))
					pageList.AddExisting(existing);
			}
		}

		private static void AddFile(PageList.Page page, ProjectItem item)
		{
			page.Files.Add(item.Name, new PageList.PageFile(item.Name, File.GetLastWriteTime(item.get_FileNames(1))));
		}

		private static bool SameFiles(PageList.Page existing, PageList.Page page)
		{
			if (existing.Files.Count != page.Files.Count)
				return false;

			foreach (PageList.PageFile file in page.Files.Values)
			{
				PageList.PageFile existingFile = existing.GetFile(file.Name);
				if (existingFile == null || existingFile.ChangeDate != file.ChangeDate)
					return false;
			}

			return true;
		}

		private static void FindPageMethods(CodeElements elements, PageList.Page page)
		{
			foreach (CodeElement element in elements)
			{
				if (element.Kind == vsCMElement.vsCMElementNamespace)
					FindPageMethods(((CodeNamespace) element).Members, page);
				else if (element.Kind == vsCMElement.vsCMElementClass)
				{
					CodeClass codeClass = (CodeClass) element;

					foreach (CodeElement member in codeClass.Members)
						if (member.Kind == vsCMElement.vsCMElementFunction && IsPageMethod((CodeFunction) member))
						{
							page.DocComment = codeClass.DocComment;
							page.Methods.Add((CodeFunction) member);
						}
				}
			}
		}

		/// <summary>
		/// Matches the attribute by name as CodeGenerator does.
		/// </summary>
		private static bool IsPageMethod(CodeFunction function)
		{
			foreach (CodeAttribute attribute in function.Attributes)
				if (attribute.FullName == typeof(PageMethodAttribute).FullName ||
				    string.Compare(attribute.Name, typeof(PageMethodAttribute).Name, true) == 0 ||
				    attribute.Name.ToLower() == "pagemethod")
					return true;

			return false;
		}

		/// <summary>
		/// Writes the list in the format that PageList and CodeGenerator read. Pages kept from the
		/// file are written back as they were.
		/// </summary>
		private static void Write(PageList pageList, string fileName)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = AddElement(doc, "Pages");
			XmlElement settings = AddElement(root, "Settings");
			settings.SetAttribute("baseNamespace", pageList.BaseNamespace);
			settings.SetAttribute("baseUrl", pageList.BaseUrl);

			foreach (PageList.Page page in pageList)
			{
				if (page.XmlElement != null)
				{
					root.AppendChild(doc.ImportNode(page.XmlElement, true));
					continue;
				}

				XmlElement xmlPage = AddElement(root, "Page");
				xmlPage.SetAttribute("url", page.Url);
				xmlPage.SetAttribute("docComment", GetDocComment(page.DocComment));

				XmlElement xmlFiles = AddElement(xmlPage, "Files");
				foreach (PageList.PageFile file in page.Files.Values)
				{
					XmlElement xmlFile = AddElement(xmlFiles, "File");
					xmlFile.SetAttribute("name", file.Name);
					// The round-trip form keeps the offset and every tick, so the date reads back as
					// the same instant.
					xmlFile.SetAttribute("changeDate", file.ChangeDate.ToString("o"));
				}

				XmlElement xmlMethods = AddElement(xmlPage, "Methods");
				foreach (CodeFunction function in page.Methods)
				{
					XmlElement xmlMethod = AddElement(xmlMethods, "Method");
					xmlMethod.SetAttribute("name", function.Name);
					xmlMethod.SetAttribute("docComment", GetDocComment(function.DocComment));
					AddAttributes(xmlMethod, function.Attributes);

					XmlElement xmlParameters = AddElement(xmlMethod, "Parameters");
					foreach (CodeParameter parameter in function.Parameters)
					{
						XmlElement xmlParameter = AddElement(xmlParameters, "Parameter");
						CodeTypeRef type = parameter.Type;

						xmlParameter.SetAttribute("name", parameter.Name);
						if (type.TypeKind == vsCMTypeRef.vsCMTypeRefArray)
						{
							xmlParameter.SetAttribute("type", type.ElementType.AsFullName);
							xmlParameter.SetAttribute("arrayRank", type.Rank.ToString());
						}
						else
							xmlParameter.SetAttribute("type", type.AsFullName);

						AddAttributes(xmlParameter, parameter.Attributes);
					}
				}
			}

			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			doc.Save(fileName);
		}

		private static void AddAttributes(XmlElement parent, CodeElements attributes)
		{
			XmlElement xmlAttributes = AddElement(parent, "Attributes");

			foreach (CodeAttribute attribute in attributes)
			{
				XmlElement xmlAttribute = AddElement(xmlAttributes, "Attribute");
				xmlAttribute.SetAttribute("name", attribute.FullName);

				if (!string.IsNullOrEmpty(attribute.Value))
					AddElement(xmlAttribute, "Argument").SetAttribute("value", GetArgumentValue(attribute.Value));
			}
		}

		private static XmlElement AddElement(XmlNode parent, string name)
		{
			XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;

			return (XmlElement) parent.AppendChild(doc.CreateElement(name));
		}

		/// <summary>
		/// An attribute's argument as its value: a string literal without its quotes, typeof(X) as X.
		/// </summary>
		private static string GetArgumentValue(string value)
		{
			Match typeOf = Regex.Match(value, @"^typeof\s*\((.*)\)$");

			if (typeOf.Success)
				return typeOf.Groups[1].Value.Trim();
			if (value.StartsWith("@\""))
				return value.Substring(2, value.Length - 3).Replace("\"\"", "\"");
			if (value.StartsWith("\""))
				return Regex.Unescape(value.Substring(1, value.Length - 2));

			return value;
		}

		/// <summary>
		/// The inside of Visual Studio's &lt;doc&gt;...&lt;/doc&gt;.
		/// </summary>
		private static string GetDocComment(string docComment)
		{
			string text = (docComment ?? string.Empty).Trim();

			if (text.StartsWith("<doc>") && text.EndsWith("</doc>"))
				text = text.Substring(5, text.Length - 11);

			return text.Trim();
		}
	}
}
