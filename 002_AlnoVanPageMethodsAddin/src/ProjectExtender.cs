/*
 * Adds PageMethods settings to the property grid of C#, VB and web site projects through the DTE
 * extender mechanism. ExtenderProvider is registered once for each project category, and
 * GetExtender hands back a ProjectExtender bound to a project. That extender stores its two
 * settings as persisted globals of the project. Its static GetPropertyValue helpers, which the
 * build handler also calls, read those settings back and return the default on any failure. When
 * no global exists, the enabled flag falls back to an appSettings entry in the project's
 * web.config.
 */
using System;
using System.Xml;
using System.IO;
using EnvDTE;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace AlnoVan.PageMethods.Addin
{
	[ProgId("PageMethods.ProjectExtender"), ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true), Guid("2040E688-902A-420f-A0ED-FE6A82E5E922")]
	public class ProjectExtender : IProjectExtender
	{
		public const string PROPERTY_PageMethodsEnabled = "PageMethodsEnabled";
		public const string PROPERTY_PageMethodsExcludedFolders = "PageMethodsExcludedFolders";

		/// <summary>
		/// Cookie received from GetExtender and handed back to the site in NotifyDelete so the host
		/// can drop this extender.
		/// </summary>
		private int _Cookie;
		private Project _Project;
		private IExtenderSite _Site;

		public ProjectExtender() { }

		public void Init(Project project, int extenderCookie, IExtenderSite extenderSite)
		{
			_Site = extenderSite;
			_Cookie = extenderCookie;
			_Project = project;
		}

		/// <summary>
		/// The finalizer tells the site the extender is gone, and swallows any error so
		/// finalization cannot throw.
		/// </summary>
		~ProjectExtender()
		{
			try
			{
				if (_Site != null)
					_Site.NotifyDelete(_Cookie);
			}
			catch { }
		}

		[Category("PageMethods"), Description("Gets or sets whether PageMethods is enabled for this project."), DefaultValue(false)]
		public bool PageMethodsEnabled
		{
			get { return GetPropertyValue(_Project.Globals, PROPERTY_PageMethodsEnabled, false); }

			set
			{
				// Writes only when the value changes. Convert.ToString produces "True" or "False",
				// which bool.Parse reads back.
				if (value != this.PageMethodsEnabled)
				{
					var globals = _Project.Globals;

					globals[PROPERTY_PageMethodsEnabled] = Convert.ToString(value);
					// Marks the global to be saved with the project; without this the value lasts
					// only for the session.
					globals.VariablePersists[PROPERTY_PageMethodsEnabled] = true;
				}
			}
		}

		[Category("PageMethods"), Description("Gets or sets the list of folders excluded by PageMethods. Sample folder: /Example/ExcludeMe")]
		public string[] PageMethodsExcludedFolders
		{
			get { return GetPropertyValue(_Project.Globals, PROPERTY_PageMethodsExcludedFolders, new string[] { }); }

			set
			{
				// Compares references, and the getter builds a new array on each call, so every
				// assignment is written.
				if (value != this.PageMethodsExcludedFolders)
				{
					var globals = _Project.Globals;

					// Stored as one pipe-joined string, for example {"/A", "/B"} becomes "/A|/B".
					globals[PROPERTY_PageMethodsExcludedFolders] = string.Join("|", value);
					globals.VariablePersists[PROPERTY_PageMethodsExcludedFolders] = true;
				}
			}
		}

		public static bool GetPropertyValue(Globals globals, string name, bool defaultValue)
		{
			try
			{
				// Only a missing global leads to the web.config fallback. An existing value that
				// cannot be parsed ends in the catch and returns the default.
				if (!globals.get_VariableExists(name))
				{
					// check web.config
					var project = globals.Parent as Project;
					if (project == null)
						return defaultValue;

					var folderPath = (string) project.Properties.Item("FullPath").Value;

					var configFilePath = Path.Combine(folderPath, "web.config");

					if (File.Exists(configFilePath))
					{
						var configDoc = new XmlDocument();
						configDoc.XmlResolver = null;
						configDoc.Load(configFilePath);

						var nsmgr = new XmlNamespaceManager(configDoc.NameTable);

						// The fallback always looks up the PageMethodsEnabled key, whatever name
						// was requested.
						var node = configDoc.SelectSingleNode("/configuration/appSettings/add[@key='PageMethodsEnabled']/@value",
							nsmgr);

						if (node == null)
						{
							// Retries with the .NET 2.0 configuration namespace, for web.config
							// files that declare it on the root element.
							nsmgr.AddNamespace("conf", "http://schemas.microsoft.com/.NetConfiguration/v2.0");

							node =
								configDoc.SelectSingleNode("/conf:configuration/conf:appSettings/conf:add[@key='PageMethodsEnabled']/@value",
									nsmgr);
						}

						if (node == null)
							return defaultValue;

						// Case-insensitive, so "True" or "TRUE" counts as enabled and any other
						// text gives false.
						return (node.InnerText.ToLower() == "true");
					}

					return defaultValue;
				}

				var g = globals[name];
				// A global that is not a string returns the default.
				return g != null && g is string ? bool.Parse((string) g) : defaultValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string[] GetPropertyValue(Globals globals, string name, string[] defaultValue)
		{
			try
			{
				if (globals.get_VariableExists(name) == false)
					return defaultValue;

				string value = globals[name] as string;

				if (String.IsNullOrEmpty(value))
					return defaultValue;

				// Empty segments are dropped, so "|/A||/B|" yields two folders.
				return value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			}
			catch
			{
				return defaultValue;
			}
		}
	}

	[Guid("D629F716-77FE-49cd-8F9A-564111B80AFF"), ProgId("PageMethods.ProjectExtenderProvider")]
	[ComVisible(true)]
	public class ExtenderProvider : EnvDTE.IExtenderProvider
	{
		private const string ProjectExtensionName = "PageMethods_ProjectExtender";
		private const string CATID_CSharpProject = "{4EF9F003-DE95-4d60-96B0-212979F2A857}";
		private const string CATID_VBProject = "{E0FDC879-C32A-4751-A3D3-0B3824BD575F}";
		private const string CATID_WebSite = "{EEF81A81-D390-4725-B16D-E103E0F967B4}";

		/// <summary>
		/// Provider and cookies are static so that Unregister can reach what Register created; -1
		/// means that category was not registered.
		/// </summary>
		internal static ExtenderProvider _Provider;
		internal static int _CookieCSharp = -1;
		internal static int _CookieVB = -1;
		internal static int _CookieWebSite = -1;

		public ExtenderProvider() { }

		public bool CanExtend(string extenderCATID, string extenderName, object extendeeObject)
		{
			return extenderName.ToUpper() == ProjectExtensionName.ToUpper() &&
			       (extenderCATID.ToUpper() == CATID_CSharpProject.ToUpper() ||
			        extenderCATID.ToUpper() == CATID_VBProject.ToUpper() ||
			        extenderCATID.ToUpper() == CATID_WebSite.ToUpper());
		}

		public object GetExtender(string extenderCATID, string extenderName, object extendeeObject, IExtenderSite extenderSite,
			int cookie)
		{
			if (CanExtend(extenderCATID, extenderName, extendeeObject))
			{
				// The extended project is the extendee where it is one; otherwise the only active
				// solution project, and no extender when none or several are selected.
				var sln = extendeeObject as Solution;
				if (sln == null)
				{
					// When the extendee is not a solution, the solution is taken from the DTE that
					// the site returns.
					var ide = (DTE) extenderSite.GetObject("");
					sln = ide.Solution;
				}

				if (sln != null)
				{
					var active = (Array) sln.DTE.ActiveSolutionProjects;
					var proj = extendeeObject as Project ?? (active.Length == 1 ? active.GetValue(0) as Project : null);
					if (proj == null)
						return null;
					var extender = new ProjectExtender();

					extender.Init(proj, cookie, extenderSite);

					return extender;
				}
			}

			return null;
		}

		/// <summary>
		/// Registers the same provider instance under all three project categories and keeps each
		/// cookie for Unregister.
		/// </summary>
		internal static void Register(_DTE dte)
		{
			_Provider = new ExtenderProvider();
			_CookieCSharp = dte.ObjectExtenders.RegisterExtenderProvider(CATID_CSharpProject,
				ProjectExtensionName, _Provider, string.Empty);
			_CookieVB = dte.ObjectExtenders.RegisterExtenderProvider(CATID_VBProject,
				ProjectExtensionName, _Provider, string.Empty);
			_CookieWebSite = dte.ObjectExtenders.RegisterExtenderProvider(CATID_WebSite,
				ProjectExtensionName, _Provider, string.Empty);
		}

		internal static void Unregister(_DTE dte)
		{
			if (_CookieCSharp != -1)
				dte.ObjectExtenders.UnregisterExtenderProvider(_CookieCSharp);
			if (_CookieVB != -1)
				dte.ObjectExtenders.UnregisterExtenderProvider(_CookieVB);
			if (_CookieWebSite != -1)
				dte.ObjectExtenders.UnregisterExtenderProvider(_CookieWebSite);
		}
	}
}
