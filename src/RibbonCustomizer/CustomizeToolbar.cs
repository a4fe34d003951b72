using System.Windows;
using System.Windows.Controls;

namespace RibbonCustomizer
{
	/// <summary>
	/// Interaction logic for CustomizeToolbar.xaml
	/// </summary>
	public partial class CustomizeToolbar : UserControl
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public CustomizeToolbar()
		{
			// Loads the XAML layout, which is an empty grid.
			this.InitializeComponent();
		}

	}
}
