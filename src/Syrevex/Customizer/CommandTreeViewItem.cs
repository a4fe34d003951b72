using System.Windows.Controls;

using System.Xml;

namespace Syrevex.Customizer
{
	/// <summary>
	/// A command in either customizer's tree: the layout node it stands for and its icon size.
	/// </summary>
	public class CommandTreeViewItem : TreeViewItem
	{
		/// <summary>
		/// In the order of the icon size radio buttons.
		/// </summary>
		public enum Size
		{
			Large,
			Small,
			NameOnly,
			ImageOnly
		}

		XmlNode _node;
		Size _iconSize;

		#region Public Properties
		/// <summary>
		/// Gets or sets the icon size
		/// </summary>
		public Size IconSize
		{
			get { return _iconSize; }
			set { _iconSize = value; }
		}

		/// <summary>
		/// Gets or sets the layout node
		/// </summary>
		public XmlNode Node
		{
			get { return _node; }
			set { _node = value; }
		}

		/// <summary>
		/// A copy of Node as it is now, with a Size attribute holding IconSize's name, for Save to
		/// append. GAMLUtilities.GetIconSize reads it back.
		/// </summary>
		public XmlNode NodeForSave
		{
			get
			{
				XmlNode copy = _node.CloneNode(true);
				XmlAttribute sizeAtt = copy.OwnerDocument.CreateAttribute("Size");
				sizeAtt.Value = _iconSize.ToString();
				copy.Attributes.Append(sizeAtt);
				return copy;
			}
		}
		#endregion
	}
}
