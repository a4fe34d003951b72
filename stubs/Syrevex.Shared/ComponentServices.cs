// Stand-in for the host application's framework (Syrevex.Shared.Core), which can't be had here.
// Only the members that the customizers call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Syrevex.Shared.Core.ComponentServices
{
	/// <summary>
	/// The host's service locator: the host sets Value, the controls read it.
	/// </summary>
	public static class Svc<T>
	{
		public static T Value { get; set; }
	}

	/// <summary>
	/// The host's component manager.
	/// </summary>
	public class ComponentManager
	{
		/// <summary>
		/// The assemblies loaded in this process.
		/// </summary>
		public IList<Assembly> LoadedAssemblies
		{
			get { return AppDomain.CurrentDomain.GetAssemblies().ToList(); }
		}
	}

	public static class ComponentManagerAccess
	{
		public static ComponentManager ComponentManager { get; } = new ComponentManager();
	}
}
