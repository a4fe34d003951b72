/*
 * Pins down how PhaseVisibility parses a comma-separated list of phase names and writes it back
 * through PhaseList. Covers the special values "", All, True and Edit Sketch, and how Toggle flips
 * single flags. It also shows that Blade can be set but is never written as a name.
 */
using Syrevex.Customizer;
using Xunit;

using Phase = Syrevex.Customizer.PhaseVisibility.Phase;

namespace RibbonCustomizer.Tests
{
	public class PhaseVisibilityTests
	{
		[Fact]
		public void ParsesAListAndWritesItBackInTheFixedOrder()
		{
			// The unknown "Nonsense" is dropped. The output follows the fixed order, with Point
			// before Curve, whatever the input order.
			PhaseVisibility pv = new PhaseVisibility("Curve,Point,Hard Probe Plug-In,Nonsense");
			Assert.Equal(Phase.Point | Phase.Curve | Phase.HardProbePlugin, pv.Phases);
			Assert.Equal("Point,Curve,Hard Probe Plug-In", pv.PhaseList);
		}

		[Fact]
		public void SpecialListsAndRepeatedNames()
		{
			Assert.Equal(Phase.None, new PhaseVisibility("").Phases);
			Assert.Equal(Phase.All, new PhaseVisibility("All").Phases);
			Assert.Equal(Phase.EditSketch, new PhaseVisibility("Edit Sketch").Phases);
			// True, or All within a list, stands for every phase.
			Assert.Equal(Phase.All, new PhaseVisibility("True").Phases);
			// All inside a list still yields every phase, even after Point.
			Assert.Equal(Phase.All, new PhaseVisibility("Point,All").Phases);
			// Names toggle, so a repeated one cancels out.
			Assert.Equal(Phase.None, new PhaseVisibility("Point,Point").Phases);
		}

		[Fact]
		public void EveryNamedPhaseButEditSketchCollapsesToAll()
		{
			// These are the eleven names other than Edit Sketch and Blade. They fall short of All
			// until Blade is toggled in, and then PhaseList collapses to "All".
			PhaseVisibility pv = new PhaseVisibility("Point,Scan,Polygon,Wrap,Curve,Result,Shape,Fashion,CAD,Plug-In,Hard Probe Plug-In");
			Assert.NotEqual(Phase.All, pv.Phases);
			pv.Toggle(Phase.Blade);
			Assert.Equal(Phase.All, pv.Phases);
			Assert.Equal("All", pv.PhaseList);
		}

		[Fact]
		public void BladeIsNeverListed()
		{
			PhaseVisibility pv = new PhaseVisibility("");
			// The Blade flag is set, yet PhaseList stays "". Blade comes back only through a
			// DataSource's LicenseNames, as GetPhaseVisibility reads it.
			pv.Toggle(Phase.Blade);
			Assert.Equal("", pv.PhaseList);
			pv.Toggle(Phase.Scan);
			Assert.Equal("Scan", pv.PhaseList);
		}

		[Fact]
		public void AFlagClearedFromAllLeavesTheOthersListed()
		{
			PhaseVisibility pv = new PhaseVisibility("All");
			pv.Toggle(Phase.Point);
			// Clearing Point from All lists the rest in the fixed order, with Edit Sketch last and
			// no Blade.
			Assert.Equal("Scan,Polygon,Wrap,Curve,Result,Shape,Fashion,CAD,Plug-In,Hard Probe Plug-In,Edit Sketch", pv.PhaseList);
			// All and None are not flags: toggling them changes nothing.
			pv.Toggle(Phase.All);
			pv.Toggle(Phase.None);
			Assert.Equal(Phase.All & ~Phase.Point, pv.Phases);
		}
	}
}
