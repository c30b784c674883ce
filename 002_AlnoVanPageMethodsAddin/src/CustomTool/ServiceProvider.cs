/*
 * Wraps an OLE service provider so managed code can look up services by type or GUID, and lets the
 * host replace that provider through IObjectWithSite.SetSite. A lookup returns null for the empty
 * GUID or a missing provider, and returns the wrapped provider or this wrapper for their own
 * interface GUIDs. Any other GUID goes to QueryService asking for IUnknown, and a non-null pointer
 * is turned into a managed object before the raw reference is released.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;
using System.Runtime.InteropServices;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace AlnoVan.PageMethods.Addin.CustomTool
{
	/// <summary>
	///   This class provides access to visual studio's services.
	///   It implements the basic service locator design pattern (GetService), as well
	///   as the IServiceProvider interface.  See the MSDN Platform SDK for more information on
	///   the IServiceProvider interface.
	/// </summary>
	public class ServiceProvider : System.IServiceProvider, IObjectWithSite
	{
		private IServiceProvider serviceProvider;

		private static Guid IID_IUnknown = new Guid("{00000000-0000-0000-C000-000000000046}");

		public ServiceProvider(IServiceProvider sp)
		{
			this.serviceProvider = sp;
		}

		public virtual void Dispose()
		{
			if (this.serviceProvider != null) this.serviceProvider = null;
		}

		public static bool Failed(int hr)
		{
			return (hr < 0);
		}

		public virtual Object GetService(Type serviceClass)
		{
			if (serviceClass == null) return null;
			return GetService(serviceClass.GUID, serviceClass);
		}

		public virtual Object GetService(Guid guid)
		{
			return GetService(guid, null);
		}

		private Object GetService(Guid guid, Type serviceClass)
		{
			if (this.serviceProvider == null) return null;

			Object service = null;

			if (guid.Equals(Guid.Empty)) return null;

			if (guid.Equals(typeof (IServiceProvider).GUID)) return this.serviceProvider;

			if (guid.Equals(typeof (IObjectWithSite).GUID)) return this;


			IntPtr pService;
			// Asks for IUnknown rather than the service's own interface, so the caller casts the
			// returned object itself.
			int hr = serviceProvider.QueryService(ref guid, ref IID_IUnknown, out pService);

			if (Succeeded(hr) && pService != IntPtr.Zero)
			{
				service = Marshal.GetObjectForIUnknown(pService);
				// Drops the reference that QueryService added, because the managed wrapper keeps
				// its own.
				Marshal.Release(pService);
			}

			return service;
		}

		//
		// interface IObjectWithSite
		//
		void IObjectWithSite.GetSite(ref Guid riid, out IntPtr ppvSite)
		{
			ppvSite = Marshal.GetIUnknownForObject(GetService(riid));
		}

		void IObjectWithSite.SetSite(Object pUnkSite)
		{
			// A site that is not an OLE service provider, including null, is ignored and the
			// previous provider is kept.
			if (pUnkSite is IServiceProvider)
			{
				this.serviceProvider = (IServiceProvider) pUnkSite;
			}
		}


		public static bool Succeeded(int hr)
		{
			return (hr >= 0);
		}
	}
}
