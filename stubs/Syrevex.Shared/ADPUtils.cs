// Stand-in for the host application's framework (Syrevex.Apps.Generic.ADPUtils), which can't be
// had here. The customizers only write these classes' full names into the saved layout.
namespace Syrevex.Apps.Generic.ADPUtils
{
	/// <summary>
	/// The host's data source that is true in the phases it names.
	/// </summary>
	public class MultiPhaseChecker
	{
	}

	/// <summary>
	/// The host's data source over one boolean value.
	/// </summary>
	public class BoolDsItem
	{
	}
}
