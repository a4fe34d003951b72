/*
 * Builds one horizontal row for an XML command node: a 16-by-16 image, a fixed-width label, a
 * one-pixel border and the hotkey text, in that child order. The label and image come from
 * GAMLUtilities calls on the node. The Image and Hotkey properties later update those children in
 * place, and Hotkey relies on the hotkey text sitting at child index 3.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Xml;

namespace Syrevex.Customizer
{
	class CommandHotkeyItem : StackPanel
	{
		XmlNode _node;
		Image _image;
		ImageSource _imageSource;
		bool _indent;
		string _hotkey;

		/// <summary>
		/// Constructor
		/// </summary>
		public CommandHotkeyItem(XmlNode node, bool indent, string hotkey)
		{
			string text = GAMLUtilities.GetText(node, false, true);
			_imageSource = GAMLUtilities.GetImage(node);
			_node = node;
			Orientation = Orientation.Horizontal;

			_image = new Image();
			_image.Width = 16;
			_image.Height = 16;
			_image.Source = _imageSource;
			Children.Add(_image);

			if (indent)
			{
				Margin = new Thickness(20, 2, 0, 0);
			}
			else
			{
				Margin = new Thickness(0, 2, 0, 0);
			}
			_indent = indent;

			TextBlock tb = new TextBlock();
			// A fixed 185-pixel label puts the hotkey at the same offset in every row that has the
			// same indent.
			tb.Width = 185;
			tb.Margin = new Thickness(2);
			tb.Text = text;
			Children.Add(tb);

			Border br = new Border();
			br.Width = 1;
			Children.Add(br);

			tb = new TextBlock();
			tb.Margin = new Thickness(2);
			tb.Text = hotkey;
			_hotkey = hotkey;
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

		public string Hotkey
		{
			get { return _hotkey; }
			set 
			{
				// Index 3 is the hotkey TextBlock that the constructor adds last; if that child is
				// not a TextBlock, the value is dropped and _hotkey keeps its old text.
				TextBlock tb = Children[3] as TextBlock;
				if (tb != null)
				{
					_hotkey = value;
					tb.Text = _hotkey;
				}
			}
		}

		#endregion
	}
}
