/*
 * Parses a comma-separated list of phase names into a bit set, lets callers toggle single phases,
 * and writes the set back as a list. Parsing passes each name through StringToPhase and Apply, so
 * a name toggles its bit rather than adding it. Toggle collapses a set that holds every phase from
 * Point to HardProbePlugin into All. PhaseList and ShortName turn the bits back into names, with
 * All and a Blade-only set given special strings.
 */
using System;

namespace Syrevex.Customizer
{
	public class PhaseVisibility
	{
		public enum Phase : int
		{
			None = 0,
			Point = 0x1,
			Scan = 0x2,
			Polygon = 0x4,
			Wrap = 0x8,
			Curve = 0x10,
			Result = 0x20,
			Shape = 0x40,
			Fashion = 0x80,
			Cad = 0x100,
			Blade = 0x200,
			Plugin = 0x400,
			HardProbePlugin = 0x800,
			EditSketch = 0x1000,
			All = 0x7FFFFFFF
		};

		Phase _phase;

		/// <summary>
		/// Names are compared exactly, so a different case or a space after a comma makes a name
		/// unknown. Unknown names map to None, which Toggle ignores.
		/// </summary>
		Phase StringToPhase(string phase)
		{
			switch (phase)
			{
				case "True":
					return Phase.All;
				case "False":
					return Phase.None;
				case "Point":
					return Phase.Point;
				case "Scan":
					return Phase.Scan;
				case "Polygon":
					return Phase.Polygon;
				case "Wrap":
					return Phase.Wrap;
				case "Curve":
					return Phase.Curve;
				case "Result":
					return Phase.Result;
				case "Shape":
					return Phase.Shape;
				case "Fashion":
					return Phase.Fashion;
				case "CAD":
					return Phase.Cad;
				case "Blade":
					return Phase.Blade;
				case "Plug-In":
					return Phase.Plugin;
				case "Hard Probe Plug-In":
					return Phase.HardProbePlugin;
				case "Edit Sketch":
					return Phase.EditSketch;
				case "All":
					return Phase.All;
			}
			return Phase.None;
		}


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="value">Value to initailize</param>
		public PhaseVisibility(string value)
		{
			if (value == "")
			{
				_phase = Phase.None;
				return;
			}
			if (value == "All")
			{
				_phase = Phase.All;
				return;
			}
			if(value == "Edit Sketch")
			{
				_phase = Phase.EditSketch;
				return;
			}
			try
			{
				_phase = Phase.None;
				string remaining = value;
				string phase = "";
				int index = remaining.IndexOf(",");
				// A comma at index 0, as in a leading comma or ",,", ends the loop at once. The
				// whole remaining string then goes to StringToPhase as one name and matches
				// nothing.
				while (index > 0)
				{
					phase = remaining.Substring(0, index);
					Apply(StringToPhase(phase));
					remaining = remaining.Substring(index + 1);
					index = remaining.IndexOf(",");
				}
				// The text after the last comma, or the whole value when it has no comma, is the
				// final name.
				Apply(StringToPhase(remaining));
			}
			catch
			{
				_phase = Phase.None;
			}
		}

		/// <summary>
		/// Applies one name of the list: All (or True) makes the set All, any other name toggles.
		/// </summary>
		void Apply(Phase phase)
		{
			if (Phase.All == phase)
			{
				_phase = Phase.All;
				return;
			}
			Toggle(phase);
		}

		public void Toggle(Phase phase)
		{
			if(Phase.All == phase || Phase.None == phase)
			{
				return;
			}
			// Because names toggle, a repeated name cancels: "Point,Curve,Point" leaves only
			// Curve.
			if((phase & _phase) == Phase.None)
			{
				_phase |= phase;
				if(AllOn())
				{
					_phase = Phase.All;
				}
			}
			else
			{
				// Clearing a phase from All keeps every other bit of 0x7FFFFFFF: toggling Scan
				// gives 0x7FFFFFFD.
				_phase &= ~phase;
			}
		}

		public Phase Phases { get { return _phase; } }

		public string PhaseList
		{
			get
			{
				if (_phase == Phase.All)
				{
					return "All";
				}
				// A set holding only Blade is written as an empty list. Blade is also left out of
				// the array below, so it is never listed next to other phases.
				if (_phase == Phase.Blade)
				{
					return "";
				}
				Phase[] phases = {Phase.Point,
								  Phase.Scan,
								  Phase.Polygon,
								  Phase.Wrap,
								  Phase.Curve,
								  Phase.Result,
								  Phase.Shape,
								  Phase.Fashion,
								  Phase.Cad,
								  Phase.Plugin,
								  Phase.HardProbePlugin,
								  Phase.EditSketch};

				string lst = "";
				for (int i = 0; i < phases.Length; ++i)
				{
					Phase p = _phase & phases[i];
					if (p != Phase.None)
					{
						// For example, Point|Curve builds "Point,Curve," before the trailing comma
						// is cut, and an empty set gives "".
						lst += ShortName(p) + ",";
					}
				}
				if(lst.EndsWith(","))
				{
					lst = lst.Substring(0, lst.Length-1);
				}
				return lst;
			}
		}

		/// <summary>
		/// Only single flags, None and All have names; any combination of flags falls through to an
		/// empty string.
		/// </summary>
		public static string ShortName(Phase phase)
		{
			switch (phase)
			{
				case Phase.None:
					return "";
				case Phase.Point:
					return "Point";
				case Phase.Scan:
					return "Scan";
				case Phase.Polygon:
					return "Polygon";
				case Phase.Wrap:
					return "Wrap";
				case Phase.Curve:
					return "Curve";
				case Phase.Result:
					return "Result";
				case Phase.Shape:
					return "Shape";
				case Phase.Fashion:
					return "Fashion";
				case Phase.Cad:
					return "CAD";
				case Phase.Blade:
					return "Blade";
				case Phase.Plugin:
					return "Plug-In";
				case Phase.HardProbePlugin:
					return "Hard Probe Plug-In";
				case Phase.EditSketch:
					return "Edit Sketch";
				case Phase.All:
					return "All";
			}
			return "";
		}

		/// <summary>
		/// Returns true when all twelve flags from Point to HardProbePlugin are set, Blade
		/// included; EditSketch is not checked.
		/// </summary>
		private bool AllOn()
		{
			bool all = true;
			all = all && (_phase & Phase.Point) != 0;
			all = all && (_phase & Phase.Scan) != 0;
			all = all && (_phase & Phase.Polygon) != 0;
			all = all && (_phase & Phase.Wrap) != 0;
			all = all && (_phase & Phase.Curve) != 0;
			all = all && (_phase & Phase.Result) != 0;
			all = all && (_phase & Phase.Shape) != 0;
			all = all && (_phase & Phase.Fashion) != 0;
			all = all && (_phase & Phase.Cad) != 0;
			all = all && (_phase & Phase.Blade) != 0;
			all = all && (_phase & Phase.Plugin) != 0;
			all = all && (_phase & Phase.HardProbePlugin) != 0;
			return all;
		}
	}
}
