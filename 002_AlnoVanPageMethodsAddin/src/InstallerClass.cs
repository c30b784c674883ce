/*
 * Installer hooks that register the add-in with Visual Studio by writing a .Addin file into the
 * shared add-ins folder under common application data. Install deletes any old copy, reads the
 * template shipped under the TargetDir parameter and points its assembly path at the installed
 * DLL. Uninstall deletes the same file.
 */
using System;
using System.IO;
using System.Text;

namespace AlnoVan.PageMethods.Addin
{
	[System.ComponentModel.RunInstaller(true)]
	public class InstallerClass : System.Configuration.Install.Installer
	{
		public InstallerClass()
			: base()
		{

		}

		public override void Install(System.Collections.IDictionary savedState)
		{
			base.Install(savedState);

			string dllFilename, content, addinFilePath = GetAddinFilename();

			if (File.Exists(addinFilePath))
				File.Delete(addinFilePath);

			// TargetDir must be supplied as an installer parameter, because Path.Combine throws if
			// it is null.
			var targetDir = Context.Parameters["TargetDir"];
			var sourceAddinFilePath = Path.Combine(targetDir, @"Addin\PageMethods.Addin");
			dllFilename = Path.Combine(targetDir, @"Addin\PageMethods.Addin.dll");

			// The .Addin file is UTF-16. Only the exact default Assembly element is replaced;
			// otherwise the shared copy is written unchanged.
			content = File.ReadAllText(sourceAddinFilePath, Encoding.Unicode);
			content =
				content.Replace(
					@"<Assembly>C:\Program Files\alnoVan\PageMethods for VS 2005\Addin\PageMethods.Addin.dll</Assembly>",
					@"<Assembly>" + dllFilename + "</Assembly>");

			File.WriteAllText(addinFilePath, content, Encoding.Unicode);
		}

		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			base.Uninstall(savedState);

			string addinFilePath = GetAddinFilename();

			if (File.Exists(addinFilePath))
				File.Delete(addinFilePath);
		}

		private string GetAddinFilename()
		{
			return Path.Combine(
				   Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\MSEnvShared\Addins\PageMethods.Addin");
		}

	}
}
