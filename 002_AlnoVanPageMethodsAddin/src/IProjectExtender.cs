using System;
using System.Runtime.InteropServices;

namespace AlnoVan.PageMethods.Addin
{
    /// <summary>
    /// Represents the methods exposed to a project's extended object which allow someone to turn on or off page methods external to the settings file
    /// </summary>
	[ComVisible(true)]
	[Guid("E4690060-797C-416b-A60B-81D8571EDF0C")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IProjectExtender
    {
        /// <summary>
        /// If set to true, page methods will be generated for this extension
        /// </summary>
        /// <remarks>
        /// ASP.NET 2.0 Page Methods must be turned explicitly. They may be turned on by editing AlnoVan.PageMethods.xml in the website folder, and setting pageMethodApplication="custom"
        /// </remarks>
		bool PageMethodsEnabled { get; set; }
		
		/// <summary>
		/// Represents folders to exclude from pagemethods, such as if there's an area of pages which should not be scanned
		/// </summary>
		string[] PageMethodsExcludedFolders { get; set; }
    }
}
