using System;
using EnvDTE;
using EnvDTE80;

namespace AlnoVan.PageMethods.Addin
{
	/// <summary>
	/// Reports the add-in's progress and errors in Visual Studio's Output window and Task List.
	/// </summary>
	internal static class Utils
	{
		private const string PANE_PageMethods = "PageMethods";

		/// <summary>
		/// Writes to the "PageMethods" pane of the Output window, which is created at its first use.
		/// </summary>
		public static void OutputMessage(DTE2 applicationObject, string message)
		{
			OutputWindowPanes panes = applicationObject.ToolWindows.OutputWindow.OutputWindowPanes;
			OutputWindowPane pane = null;

			foreach (OutputWindowPane p in panes)
				if (p.Name == PANE_PageMethods)
					pane = p;

			if (pane == null)
				pane = panes.Add(PANE_PageMethods);

			pane.OutputString(message);
		}

		/// <summary>
		/// Writes the error to the Output window and adds it to the Task List, pointing at file when
		/// one is given.
		/// </summary>
		public static void ReportError(DTE2 applicationObject, string message, string file)
		{
			OutputMessage(applicationObject, message + Environment.NewLine);

			applicationObject.ToolWindows.TaskList.TaskItems.Add(vsTaskCategories.vsTaskCategoryBuildCompile, string.Empty,
				message, vsTaskPriority.vsTaskPriorityHigh, vsTaskIcon.vsTaskIconCompile, false, file ?? string.Empty, 0, true, true);
		}
	}
}
