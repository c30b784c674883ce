using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace AlnoVan.PageMethods.Addin
{
	/// <summary>
	///   The object for implementing an Add-in.
	/// </summary>
	/// <seealso class='IDTExtensibility2' />
	[Guid("0466B42A-E50B-4c30-95FE-CAB40127A1BA"), ComVisible(true)]
	[ProgId("PageMethods.VSAddin")]
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>
		/// The command is matched under two full names, the type's full name plus ".PageMethods"
		/// and the ProgId plus this name. QueryStatus, Exec and RemoveCommands all accept both.
		/// </summary>
		private const string COMMAND_PageMethods = "PageMethods";
		private const string ProgId = "PageMethods.VSAddin";
		/// <summary>
		/// Kind GUID of a solution folder. Only projects of this kind are searched for nested
		/// projects.
		/// </summary>
		private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";


		private AddIn _addInInstance;
		private DTE2 _applicationObject;
		private BuildEvents _buildEvents;
		/// <summary>
		/// In command-line mode no message box is shown after errors, and the Processor is told it
		/// runs from the command line.
		/// </summary>
		private ext_ConnectMode _connectMode;

		/// <summary>
		///   Implements the constructor for the Add-in object.
		///   Place your initialization code within this method.
		/// </summary>
		public Connect()
		{
		}

		/// <summary>
		///     Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
		///     Receives notification when the collection of Add-ins has changed.
		/// </summary>
		/// <param name="custom"></param>
		/// <seealso class='IDTExtensibility2' />      
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param name="custom"></param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param name="custom"></param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		#region IDTCommandTarget Members

		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param name="commandName">The name of the command to determine state for.</param>
		/// <param name="neededText">Text that is needed for the command.</param>
		/// <param name="status">The state of the command in the user interface.</param>
		/// <param name="commandText">Text requested by the neededText parameter.</param>
		/// <seealso class="Exec" />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status,
			ref object commandText)
		{
			// Status is set only when no text is requested. Other requests and other commands
			// leave status unchanged.
			if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if (commandName == GetType().FullName + "." + COMMAND_PageMethods || commandName == (ProgId + "." + COMMAND_PageMethods))
				{
					status = vsCommandStatus.vsCommandStatusSupported |
					         vsCommandStatus.vsCommandStatusEnabled;
					return;
				}
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param name="commandName">The name of the command to execute.</param>
		/// <param name="executeOption">Describes how the command should be run.</param>
		/// <param name="varIn">Parameters passed from the caller to the command handler.</param>
		/// <param name="varOut">Parameters passed from the command handler to the caller.</param>
		/// <param name="handled">Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut,
			ref bool handled)
		{
			handled = false;
			if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if (commandName == GetType().FullName + "." + COMMAND_PageMethods || commandName == (ProgId + "." + COMMAND_PageMethods))
				{
					// The command's only action is to show the about dialog modally.
					using (FrmAbout dlg = new FrmAbout())
						dlg.ShowDialog();
					handled = true;
					return;
				}
			}
		}

		#endregion

		/// <summary>
		/// Runs before each project configuration builds. An empty name, an unknown project or a
		/// disabled project returns from inside the try, which skips the error summary and the
		/// "finished" message, so such projects write nothing.
		/// </summary>
		private void buildEvents_OnBuildProjConfigBegin(string projectName, string projectConfigName, string platform,
			string solutionConfigName)
		{
			uint errors = 0;
			Processor processor = null;
			Project project;

			System.Diagnostics.Stopwatch sw = null;

			try
			{
				// Timing starts before the project lookup, so the reported seconds include it.
				sw = System.Diagnostics.Stopwatch.StartNew();

				if (string.IsNullOrEmpty(projectName)) return;

				try
				{
					project = GetProject(projectName);
				}
				catch (Exception ex)
				{
					// A failed lookup is logged and ends processing without counting an error or
					// asking to cancel.
					Utils.OutputMessage(_applicationObject,
						"PageMethods cannot handle project \"" + projectName + "\"." + Environment.NewLine + "Exception: " + ex.ToString() +
						Environment.NewLine);
					return;
				}

				if (project == null)
				{
					return;
				}

				// The enabled flag comes from the project global, or from web.config when the
				// global is absent.
				if (!IsProjectEnabled(project))
				{
					return;
				}

				Utils.OutputMessage(_applicationObject, string.Format("{0}PageMethods processing starting{0}{0}", Environment.NewLine));

				processor = new Processor(_applicationObject, (_connectMode == ext_ConnectMode.ext_cm_CommandLine), sw);

				// Exclusions are read again on every build. An absent or empty global gives an
				// empty list.
				processor.ExcludedFolders = GetExcludedFolders(project);

				processor.Execute(project);
			}
			catch (Exception ex)
			{
				// A COMException with error code -2147467260 is counted as an error but not
				// reported.
				if (!(ex is System.Runtime.InteropServices.COMException) || ((System.Runtime.InteropServices.COMException) ex).ErrorCode != -2147467260)

					Utils.ReportError(_applicationObject,
						"Error during PageMethods add-in execution: " + ex.Message + Environment.NewLine + ex.ToString(), null);

				// Any exception counts as one error, on top of what the processor had counted
				// before it threw: 2 processor errors plus a thrown exception gives 3.
				errors += 1;
			}

			if (processor != null)
				errors += processor.ErrorCount;

			if (errors > 0)
			{
				Utils.OutputMessage(_applicationObject,
					Environment.NewLine + "Errors occured during PageMethods processing: " + errors + " error(s)");

				// Interactive builds ask whether to cancel. Command-line builds only log the
				// count, so nothing waits for input.
				if (_connectMode != ext_ConnectMode.ext_cm_CommandLine)

					if (MessageBox.Show(
						"Errors occured during PageMethods processing." + Environment.NewLine +
						"Do you want to cancel the build?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button1) == DialogResult.Yes)
					{
						// Answering No lets the build continue despite the errors.
						_applicationObject.ExecuteCommand("Build.Cancel", "");

						Utils.OutputMessage(_applicationObject, " - Build Stopped");
					}
			}

			if (sw != null)
			{
				sw.Stop();
				Utils.OutputMessage(_applicationObject,
					string.Format("{0}PageMethods processing finished. ({1:0.##} seconds){0}{0}", Environment.NewLine,
						sw.Elapsed.TotalSeconds));
			}
			else
			{
				Utils.OutputMessage(_applicationObject,
					string.Format("{0}PageMethods processing finished.{0}{0}", Environment.NewLine));
			}
		}

		private string[] GetExcludedFolders(Project project)
		{
			return ProjectExtender.GetPropertyValue(project.Globals, ProjectExtender.PROPERTY_PageMethodsExcludedFolders,
				new string[] { });
		}

		private bool IsProjectEnabled(Project project)
		{
			return ProjectExtender.GetPropertyValue(project.Globals, ProjectExtender.PROPERTY_PageMethodsEnabled, false);
		}

		private void CreateCommands()
		{
			object[] contextGUIDS = new object[] { };

			Commands2 commands = (Commands2) _applicationObject.Commands;

			// Registration failures are swallowed, so the add-in still loads without the command.
			try
			{
				commands.AddNamedCommand2(_addInInstance, COMMAND_PageMethods, COMMAND_PageMethods,
					"Executes the command for PageMethods",
					true, 610, ref contextGUIDS, (int) (vsCommandStatus.vsCommandStatusSupported |
					                                    vsCommandStatus.vsCommandStatusEnabled),
					(int) vsCommandStyle.vsCommandStylePictAndText,
					vsCommandControlType.vsCommandControlTypeButton);
			}
			catch { }
		}

		private void RemoveCommands()
		{
			foreach (Command command in _applicationObject.Commands)
			{
				if (command.Name == (GetType().FullName + "." + COMMAND_PageMethods) || command.Name == (ProgId + "." + COMMAND_PageMethods))
				{
					// A command that fails to delete is skipped, so the remaining matches are
					// still removed.
					try
					{
						command.Delete();
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Matches by UniqueName across top-level projects, descending into solution folders. The
		/// first match wins and null means none was found.
		/// </summary>
		private Project GetProject(string projectName)
		{
			if (string.IsNullOrEmpty(projectName))
				throw new ArgumentNullException("projectName");

			foreach (Project project in ((_Solution) _applicationObject.Solution).Projects)
			{
				Project result = GetProject(project, projectName);

				if (result != null)
					return result;
			}

			return null;
		}

		private Project GetProject(Project project, string projectName)
		{
			if (project == null)
				throw new ArgumentNullException("project");

			if (string.IsNullOrEmpty(projectName))
				throw new ArgumentNullException("projectName");

			try
			{
				// A NullReferenceException from UniqueName is ignored, so the project can still be
				// searched as a folder.
				if (project.UniqueName == projectName)
					return project;
			}
			catch (NullReferenceException) { }

			if (project.ProjectItems == null)
				return null;

			// Only solution folders are descended into. Items of an ordinary project are never
			// searched.
			if (project.Kind != PROJECT_KIND_SOLUTION_FOLDER)
				return null;

			return GetProject(project.ProjectItems, projectName);
		}

		private Project GetProject(ProjectItems projectItems, string projectName)
		{
			if (projectItems == null)
				throw new ArgumentNullException("projectItems");

			if (string.IsNullOrEmpty(projectName))
				throw new ArgumentNullException("projectName");

			foreach (ProjectItem projectItem in projectItems)
			{
				// Items without a SubProject, such as files in a solution folder, are skipped.
				if (projectItem.SubProject != null)
				{
					Project result = GetProject(projectItem.SubProject, projectName);

					if (result != null)
						return result;
				}
			}

			return null;
		}
	}
}
