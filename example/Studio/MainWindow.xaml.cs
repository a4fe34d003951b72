using System.Windows;

namespace Studio
{
	/// <summary>
	/// The host's Customize dialog: the three customizers and Save.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		void OnSave(object sender, RoutedEventArgs e)
		{
			Ribbons.Save(App.CustomGamlPath);
			RightClickMenu.Save();
		}
	}
}
