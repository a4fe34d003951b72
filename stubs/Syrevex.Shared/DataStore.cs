// Stand-in for the host application's framework (Syrevex.Shared.Interop.Services.DataStore), which
// can't be had here. Only the members that the customizers call.
using System.Collections.Generic;

namespace Syrevex.Shared.Interop.Services.DataStore
{
	/// <summary>
	/// One of the host's settings, such as "General/GAML Name": one in-process store, null when
	/// unset, settable by the host.
	/// </summary>
	public class StringItem
	{
		static readonly Dictionary<string, string> _store = new Dictionary<string, string>();
		readonly string _key;

		public StringItem(string key)
		{
			_key = key;
		}

		public string Value
		{
			get
			{
				string value;
				return _store.TryGetValue(_key, out value) ? value : null;
			}
			set { _store[_key] = value; }
		}
	}

	/// <summary>
	/// A setting of the same store, as the host reads "General/RibbonMode".
	/// </summary>
	public class CStringItem : StringItem
	{
		public CStringItem(string key) : base(key)
		{
		}
	}

	/// <summary>
	/// The host's application registry.
	/// </summary>
	public interface IAppRegistry
	{
		/// <summary>
		/// The value under key, or null.
		/// </summary>
		string find(string key);
	}

	/// <summary>
	/// A plain registry: the host fills it as a dictionary.
	/// </summary>
	public class AppRegistry : Dictionary<string, string>, IAppRegistry
	{
		public string find(string key)
		{
			string value;
			return TryGetValue(key, out value) ? value : null;
		}
	}
}
