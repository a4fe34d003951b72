using System.IO;
using System.Windows;

using Syrevex.Shared.Core.ComponentServices;
using Syrevex.Shared.Interop.Services;
using Syrevex.Shared.Interop.Services.DataStore;
using Syrevex.Shared.UI.WPF.GAMLInterfaces;

namespace Studio
{
	/// <summary>
	/// Does the host's part: sets the services and settings that the customizers read.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Where CustomizeRibbons reads and the Save button writes the custom layout.
		/// </summary>
		public static string CustomGamlPath
		{
			get { return Path.Combine(DirectoryFinder.findDir("userconfig").FullName, "Custom.gaml"); }
		}

		void SetHostServices(object sender, StartupEventArgs e)
		{
			Svc<IGAMLUtils>.Value = new GAMLUtils();
			Svc<IAppRegistry>.Value = new AppRegistry { { "APP/UseGAMLModes", "true" } };
			new StringItem("General/GAML Name").Value = CustomGamlPath;
			new CStringItem("General/RibbonMode").Value = "Standard";
		}
	}
}
