// Stand-in for the host application's framework (Syrevex.Shared.UI.WPF.GAMLInterfaces), which
// can't be had here. Only the members that the customizers call.
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Syrevex.Shared.UI.WPF.GAMLInterfaces
{
	/// <summary>
	/// The host's layout helpers.
	/// </summary>
	public interface IGAMLUtils
	{
		/// <summary>
		/// The image that reference names; throws when it does not load.
		/// </summary>
		ImageSource GetImage(string reference, Assembly asm);
	}

	/// <summary>
	/// Loads "localresource:Images/x.png" as that WPF resource of asm (the entry assembly when asm
	/// is null). Any other reference throws, as a missing image does.
	/// </summary>
	public class GAMLUtils : IGAMLUtils
	{
		const string LocalResource = "localresource:";

		public ImageSource GetImage(string reference, Assembly asm)
		{
			if (reference == null || !reference.StartsWith(LocalResource))
			{
				throw new ArgumentException("No image for " + reference);
			}
			Assembly owner = asm ?? Assembly.GetEntryAssembly();
			string path = reference.Substring(LocalResource.Length);
			return new BitmapImage(new Uri("pack://application:,,,/" + owner.GetName().Name + ";component/" + path));
		}
	}
}
