using System;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace AlnoVan.PageMethods.Addin
{
	public partial class Connect
	{
		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param name="application">Root object of the host application.</param>
		/// <param name="connectMode">Describes how the Add-in is being loaded.</param>
		/// <param name="addInInst">Object representing this Add-in.</param>
		/// <param name="custom"></param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (DTE2) application;
			_addInInstance = (AddIn) addInInst;
			_connectMode = connectMode;

			_buildEvents = _applicationObject.Events.BuildEvents;
			_buildEvents.OnBuildProjConfigBegin += buildEvents_OnBuildProjConfigBegin;

			CreateCommands();
			ExtenderProvider.Register(_applicationObject);
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param name="disconnectMode">Describes how the Add-in is being unloaded.</param>
		/// <param name="custom"></param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			if (_buildEvents != null)
			{
				_buildEvents.OnBuildProjConfigBegin -= buildEvents_OnBuildProjConfigBegin;
				_buildEvents = null;
			}

			RemoveCommands();
			ExtenderProvider.Unregister(_applicationObject);
		}
	}
}
