using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Xml;

namespace Syrevex.Customizer
{
	/// <summary>
	/// Same row as CommandHotkeyItem without the separator and hotkey column, and with unbounded
	/// text width.
	/// </summary>
	class CustomCommandItem : StackPanel
	{
		XmlNode _node;
		string _text;
		Image _image;
		ImageSource _imageSource;
		bool _indent;

		/// <summary>
		/// Constructor
		/// </summary>
		public CustomCommandItem(XmlNode node, bool indent)
		{
			string text = "";
			if(node.Name == "Menu")
			{
				// A Menu without i18n_Text takes its label from its first child, and stays empty
				// when it has none.
				if (!GAMLUtilities.FindAttributeValue(node, "i18n_Text", ref text))
				{
					if(node.ChildNodes.Count > 0)
					{
						text = GAMLUtilities.GetText(node.ChildNodes[0], true, true);
					}
				}
				else
				{
					// The attribute value found above is replaced by GetText.
					text = GAMLUtilities.GetText(node, false, true);
				}
			}
			else
			{
				text = GAMLUtilities.GetText(node, false, true);
			}
			_imageSource = GAMLUtilities.GetImage(node);
			_node = node;
			_text = text;
			Orientation = Orientation.Horizontal;

			_image = new Image();
			_image.Width = 16;
			_image.Height = 16;
			_image.Source = _imageSource;
			Children.Add(_image);

			if (indent)
			{
				// Indented rows sit 20 pixels further right.
				Margin = new Thickness(20, 2, 0, 0);
			}
			else
			{
				Margin = new Thickness(0, 2, 0, 0);
			}
			_indent = indent;

			TextBlock tb = new TextBlock();
			tb.Margin = new Thickness(2);
			tb.Text = text;
			Children.Add(tb);
		}
	
		#region Public Properties
		/// <summary>
		/// Gets or sets the image for the item
		/// </summary>
		public ImageSource Image
		{
			get { return _imageSource; }
			set
			{
				_imageSource = value;
				_image.Source = _imageSource;
			}
		}

		/// <summary>
		/// Gets the label shown for the item
		/// </summary>
		public string Text
		{
			get { return _text; }
		}

		/// <summary>
		/// Gets the xml node
		/// </summary>
		public XmlNode Node
		{
			get { return _node; }
		}

		/// <summary>
		/// Imports the node into an XmlDocument
		/// </summary>
		public XmlNode ImportNode()
		{
			XmlDocument doc = _node.OwnerDocument;
			return doc.ImportNode(_node, true);
		}

		#endregion
	}
}
