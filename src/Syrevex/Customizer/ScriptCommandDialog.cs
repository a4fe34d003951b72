/*
 * Window that collects a script command's reference name, script file, command text, phase list
 * and two flags. The phase list is kept as a comma-separated string in _phases. The Phases setter
 * ticks the matching check boxes from a list, and OnCheckBoxClick edits the string as boxes are
 * clicked, with the All box clearing it. OK succeeds only when the three text fields are filled.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Windows;
using System.Windows.Controls;

using System.Linq;

namespace Syrevex.Customizer
{
	/// <summary>
	/// Interaction logic for ScriptCommandDialog.xaml
	/// </summary>
	public partial class ScriptCommandDialog : Window
	{
		/// <summary>
		/// Maps each phase check box's Name to the token written into the list; ExactSurfaces
		/// writes Shape and ParametricSurfaces writes Fashion.
		/// </summary>
		Dictionary<string, string> _phaseNames = new Dictionary<string, string>();
		/// <summary>
		/// Maps the other way, from a list token to its check box, for the Phases setter.
		/// </summary>
		Dictionary<string, UIElement> _phaseControls = new Dictionary<string, UIElement>();
		string _phases = "";
		bool _inCmd;
		bool _recordingMacro;
		public ScriptCommandDialog()
		{
			this.InitializeComponent();
			_phaseNames.Add("Point", "Point");
			_phaseControls.Add("Point", Point);

			_phaseNames.Add("Scan", "Scan");
			_phaseControls.Add("Scan", Scan);

			_phaseNames.Add("Polygon", "Polygon");
			_phaseControls.Add("Polygon", Polygon);

			_phaseNames.Add("Wrap", "Wrap");
			_phaseControls.Add("Wrap", Wrap);

			_phaseNames.Add("Curve", "Curve");
			_phaseControls.Add("Curve", Curve);

			_phaseNames.Add("ExactSurfaces", "Shape");
			_phaseControls.Add("Shape", ExactSurfaces);

			_phaseNames.Add("ParametricSurfaces", "Fashion");
			_phaseControls.Add("Fashion", ParametricSurfaces);

			_phaseNames.Add("CAD", "CAD");
			_phaseControls.Add("CAD", CAD);

			_phaseNames.Add("World", "World");
			_phaseControls.Add("World", World);

			_phaseNames.Add("Test", "Test");
			_phaseControls.Add("Test", Test);
					
			_phaseNames.Add("Ref", "Ref");
			_phaseControls.Add("Ref", Ref);

			_phaseNames.Add("Result", "Result");
			_phaseControls.Add("Result", Result);
		}

		public string RefName
		{
			get { return _refName.Text; }
			set { _refName.Text = value; }
		}

		public string FileName
		{
			get { return _fileName.Text; }
			set { _fileName.Text = value; }
		}

		public string CommandText
		{
			get { return _cmdText.Text; }
			set { _cmdText.Text = value; }
		}

		public string Phases
		{
			get { return _phases; }
			set 
			{
				// Split does not trim, so "Point, Scan" ticks only Point. Unknown tokens are kept
				// in _phases but tick nothing.
				string[] phases = value.Split(',');
				bool hasPhase = false;
				foreach (string phase in phases)
				{
					if (_phaseControls.Keys.Contains(phase))
					{
						CheckBox cb = _phaseControls[phase] as CheckBox;
						cb.IsChecked = true;
						hasPhase = true;
					}
				}
				_phases = value;
				// All is ticked exactly when no token matched a box, which includes an empty list.
				// Boxes ticked earlier and not named in the list stay ticked.
				All.IsChecked = hasPhase == false;
			}
		}

		public bool AvailableInCommand
		{
			get { return _inCmd; }
			set
			{
				// Both flags are also updated from their boxes by the click handlers at the end of
				// the class.
				_inCmd = value;
				InCommandCheck.IsChecked = value;
			}
		}

		public bool AvaialableRecordingMacro
		{
			get { return _recordingMacro; }
			set
			{
				_recordingMacro = value;
				RecordingMacroCheck.IsChecked = value;
			}
		}

		/// <summary>
		/// Callback for browse
		/// </summary>
		void Button_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.DefaultExt = ".py";
			// The filter text is passed through Shared.Interop.Services.I18n.Value before it
			// reaches the dialog.
			dlg.Filter = Shared.Interop.Services.I18n.Value("Python Scripts (*.py)|*.py|All Files (*.*)|*.*");
			dlg.FilterIndex = 0;

			// Show open file dialog box
			bool? result = dlg.ShowDialog();
			if (result == true)
			{
				_fileName.Text = dlg.FileName;
			}
		}

		void Button_Click_1(object sender, RoutedEventArgs e)
		{
			// When any of the three fields is empty, DialogResult stays unset and the window stays
			// open with no message.
			if(_fileName.Text.Length > 0 &&
			   _cmdText.Text.Length > 0 &&
			   _refName.Text.Length > 0)
			{
				// Setting DialogResult to true closes a window opened with ShowDialog, which then
				// returns true.
				DialogResult = true;
			}
		}

		void OnCheckBoxClick(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb != null)
			{
				string name = cb.Name;
				if (name == "All")
				{
					// All means no restriction, so the list is emptied and all twelve phase boxes
					// are cleared. The All box keeps the state the click gave it.
					_phases = "";
					Point.IsChecked = false;
					Scan.IsChecked = false;
					Polygon.IsChecked = false;
					Wrap.IsChecked = false;
					Curve.IsChecked = false;
					ExactSurfaces.IsChecked = false;
					ParametricSurfaces.IsChecked = false;
					CAD.IsChecked = false;
					World.IsChecked = false;
					Test.IsChecked = false;
					Ref.IsChecked = false;
					Result.IsChecked = false;
				}
				else
				{
					if (cb.IsChecked == true)
					{
						// Contains is a substring test on the whole list, so a token that is
						// already present is never added twice.
						if (!_phases.Contains(_phaseNames[name]))
						{
							StringBuilder sb = new StringBuilder(_phases);
							if (_phases.Length > 0)
							{
								sb.Append(",");
							}
							sb.Append(_phaseNames[name]);
							_phases = sb.ToString();
						}
						All.IsChecked = false;
					}
					else if (_phases.Contains(_phaseNames[name]))
					{
						int start = _phases.IndexOf(_phaseNames[name]);
						int stop = _phaseNames[name].Length;
						// Takes the preceding comma along with the token: removing Scan from
						// "Point,Scan,Wrap" gives start 5, length 5, leaving "Point,Wrap". The first
						// token takes the comma after it: "Point,Scan" less Point leaves "Scan".
						if (start != 0 && _phases[start - 1] == ',')
						{
							--start;
							++stop;
						}
						else if (start == 0 && _phases.Length > stop && _phases[stop] == ',')
						{
							++stop;
						}
						// stop holds a length, so the text kept is everything before start plus
						// everything from start + stop onward.
						StringBuilder sb = new StringBuilder(_phases.Substring(0, start));
						sb.Append(_phases.Substring(start + stop));
						_phases = sb.ToString();
					}
				}
			}
		}

		private void RecordingMacroCheck_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb != null)
			{
				_recordingMacro = cb.IsChecked == true;
			}
		}

		private void InCommandCheck_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb != null)
			{
				_inCmd = cb.IsChecked == true;
			}
		}
	}
}
