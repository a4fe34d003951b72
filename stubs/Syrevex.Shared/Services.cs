// Stand-in for the host application's framework (Syrevex.Shared.Interop.Services), which can't be
// had here. Only the members that the customizers call.
using System;
using System.IO;

namespace Syrevex.Shared.Interop.Services
{
	/// <summary>
	/// Translation: the stand-in has English only, so the text comes back as it is.
	/// </summary>
	public static class I18n
	{
		public static string Value(string text)
		{
			return text;
		}
	}

	/// <summary>
	/// The host's named folders ("config", "userconfig") under the application's base folder.
	/// </summary>
	public static class DirectoryFinder
	{
		/// <summary>
		/// The named folder, created when missing.
		/// </summary>
		public static DirectoryInfo findDir(string name)
		{
			return Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, name));
		}
	}

	/// <summary>
	/// The host's licence service. The stand-in holds no licence and always refuses.
	/// </summary>
	public static class LicenseService
	{
		public static bool IsLicensed(string name)
		{
			return false;
		}
	}
}
