using System.Collections.Generic;

using System.Xml;

namespace Syrevex.Customizer
{
	/// <summary>
	/// The commands of one tab, beside the Add button: one item for each command of the tab's
	/// groups in document order, those inside a group's Layout too.
	/// </summary>
	class CustomCommandList : List<CustomCommandItem>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="tab">The tab's layout node</param>
		/// <param name="expandMenus">Whether each Menu's and ButtonGroup's own commands follow it
		/// as indented items</param>
		public CustomCommandList(XmlNode tab, bool expandMenus)
		{
			foreach (XmlNode group in tab.ChildNodes)
			{
				if (group.Name == "Group")
				{
					foreach (XmlNode child in group.ChildNodes)
					{
						if (child.Name == "Layout")
						{
							foreach (XmlNode layoutChild in child.ChildNodes)
							{
								AddCommand(layoutChild, expandMenus);
							}
						}
						else
						{
							AddCommand(child, expandMenus);
						}
					}
				}
			}
		}

		static bool IsCommand(XmlNode node)
		{
			string name = node.Name;
			return name == "Menu" || name == "ButtonGroup" || name == "Button" || name == "Toggle" || name == "CheckBox";
		}

		void AddCommand(XmlNode node, bool expandMenus)
		{
			if (!IsCommand(node))
			{
				return;
			}
			Add(new CustomCommandItem(node, false));
			if (expandMenus && (node.Name == "Menu" || node.Name == "ButtonGroup"))
			{
				foreach (XmlNode child in node.ChildNodes)
				{
					if (IsCommand(child))
					{
						Add(new CustomCommandItem(child, true));
					}
				}
			}
		}
	}
}
