/*
 * Edits a user's custom context menu. The constructor loads the product's GAML configuration for
 * the first recognised loaded assembly into _original. It loads the user's saved menu, or a
 * built-in default, into _custom. A combo of licensed tabs fills a list of available commands from
 * _original, and the user builds a tree of commands, separators and submenus from it. Save writes
 * that tree back as a small Menu XML document. Each tree item records its kind in the
 * VisibilityString of the EditableTextBlock in its header, which the TreeViewItemIs* helpers read
 * back. Every edit sets HasUnsavedChanges, and both change flags refresh the button states.
 */
using Syrevex.Shared.UI.WPF.GAMLInterfaces;
using Syrevex.Shared.Core.ComponentServices;
using Syrevex.Shared.Interop.Services;
using Syrevex.Customizer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Linq;

namespace Syrevex.Customizer
{
	public partial class CustomizeContextMenu : UserControl
	{
		/// <summary>
		/// Set only in the branch for a recognised assembly name, so it stays null when none of the
		/// four names is loaded and _original is then never loaded.
		/// </summary>
		private string           _gamlPath          = null;
		/// <summary>
		/// The single file that Save writes and that the constructor and OnRestore read back.
		/// </summary>
		private string           _customMenuPath    = null;
		/// <summary>
		/// Kept parallel to TabCombo.Items: entry i holds the untranslated text of the tab shown
		/// translated at combo index i, and OnComboSelectionChanged uses it to build XPath queries
		/// against _original.
		/// </summary>
		private IList<string>    _untranslatedComboList = new List<string>();
		/// <summary>
		/// Fallback icon given to listed commands that have no image of their own.
		/// </summary>
		private ImageSource      _swirl             = null;
		/// <summary>
		/// Source document for the tree; it is replaced, not edited, by SetDefault and OnRestore.
		/// </summary>
		private XmlDocument      _custom            = null;
		/// <summary>
		/// The product's full GAML document, read only as the source of available tabs and
		/// commands.
		/// </summary>
		private XmlDocument      _original          = null;
		/// <summary>
		/// Set true by Save and never reset in this class; readable from outside through
		/// ChangesMade.
		/// </summary>
		private bool _changesMade           = false;
		/// <summary>
		/// Cleared by Save; set by every tree edit, by submenu renames, Restore and SetDefault.
		/// </summary>
		private bool _hasUnsavedChanges     = false;

		public bool ChangesMade
		{
			get { return _changesMade; }
			// Each assignment re-runs UpdateButtonSensitivities so the buttons follow the flag.
			private set
			{ 
				_changesMade = value;
				UpdateButtonSensitivities();
			}
		}

		public bool HasUnsavedChanges
		{
			get { return _hasUnsavedChanges; }
			private set 
			{
				_hasUnsavedChanges = value;
				UpdateButtonSensitivities();
			}
		}

		public CustomizeContextMenu()
		{
			InitializeComponent();

			// The config directory holds the product GAML files; the user config directory holds
			// the custom menu file.
			DirectoryInfo configDir = DirectoryFinder.findDir("config");
			DirectoryInfo userConfigDir = DirectoryFinder.findDir("userconfig");
			_customMenuPath = Path.Combine(userConfigDir.FullName, "CustomContextMenu.xml");

			IGAMLUtils gamlUtils = Svc<IGAMLUtils>.Value;

			// Search through all the loaded assemblies for the first match
			// Reason: If we are running from CustomizeOEM, the Studio or Qualify Assembly will not be in memory
			IList<Assembly> assemblies = ComponentManagerAccess.ComponentManager.LoadedAssemblies;
			// The first assembly whose name matches one of the four cases wins, because the loop
			// breaks as soon as _gamlPath has been set.
			foreach (Assembly asm in assemblies)
			{
				string assemblyName = asm.GetName().Name;
				if (assemblyName == "Studio")
				{
					// The image is loaded from resources of the matched assembly itself.
					_swirl = gamlUtils.GetImage("localresource:Images/swirl.png", asm);
					_gamlPath = Path.Combine(configDir.FullName, "Studio.gaml");
				}
				else if (assemblyName == "Qualify")
				{
					_swirl = gamlUtils.GetImage("localresource:Images/qualify_swirl.png", asm);
					_gamlPath = Path.Combine(configDir.FullName, "Qualify.gaml");
				}
				else if (assemblyName == "QualifyProbe")
				{
					_swirl = gamlUtils.GetImage("localresource:Images/qualify_swirl.png", asm);
					_gamlPath = Path.Combine(configDir.FullName, "QualifyProbe.gaml");
				}
				else if (assemblyName == "Wrap")
				{
					_swirl = gamlUtils.GetImage("localresource:Images/swirl.png", asm);
					_gamlPath = Path.Combine(configDir.FullName, "Wrap.gaml"); // Wrap 2 version.
					// Test for existence of the Wrap 2 gaml file, and if not, assume it's Wrap 1.5
					XmlDocument doc = new XmlDocument();
					// This Load only probes whether Wrap.gaml can be read and parsed; any
					// exception switches the path to WrapOEM.gaml. The probed document is
					// discarded and the chosen file is loaded again below.
					try{ doc.Load(_gamlPath);}
					catch
					{ _gamlPath = Path.Combine(configDir.FullName, "WrapOEM.gaml"); }
				}

				// True only right after a matching branch, since no other code in the loop assigns
				// _gamlPath.
				if (_gamlPath != null)
				{
					// Load original gaml document
					_original = new XmlDocument();
					// A load or parse failure here propagates out of the constructor.
					_original.Load(_gamlPath);
					break;
				}
			}
			
			// An existing custom file always takes precedence over the default layout.
			_custom = new XmlDocument();
			if (File.Exists(_customMenuPath))
            {
				_custom.Load(_customMenuPath);
            }
			else
            {
				// No custom menu yet: start from the default layout
				_custom.LoadXml(DefaultContextMenuString());
			}

			// Both steps read the documents loaded above: the command list reads _original and the
			// tree reads _custom.
			InitializeCommandList();
			InitializeTreeView();
        }

		/// <summary>
		/// Returns the default layout as XML text with the same shape Save writes and VisitMenu
		/// reads: a root Menu holding Command and Separator elements and one Submenu. Each Command
		/// carries i18n_Text, a Ref and an optional Image.
		/// </summary>
		private string DefaultContextMenuString()
        {
			string defaultLayout;
			defaultLayout = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\n";
			defaultLayout += "<Menu>\n";
			defaultLayout += "\t<Command i18n_Text=\"Fit Model to View\" Ref=\"Fit Model to View\" Image=\"zoom_fit\"/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Zoom In\" Ref=\"Magnify In\" Image=\"zoom_in\"/>\n";
			defaultLayout += "\t<Command i18n_Text=\"User Defined Views\" Ref=\"User Defined Views\" Image=\"resource:UserDefinedViews\"/>\n";
			defaultLayout += "\t<Separator/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Set Rotation Center\" Ref=\"Set Rotation Center\" Image=\"SetRotation_active_32\"/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Reset Rotation Center\" Ref=\"Reset Rotation Center\"/>\n";
			defaultLayout += "\t<Separator/>\n";
			defaultLayout += "\t<Submenu i18n_Text=\"Select\">\n";
			defaultLayout += "\t\t<Command i18n_Text=\"Bounded Components\" Ref=\"Select Bounded Components\"/>\n";
			defaultLayout += "\t\t<Command i18n_Text=\"Boundaries\" Ref=\"Detect Boundary\" Image=\"resource:SelectBoundaries\"/>\n";
			defaultLayout += "\t\t<Command i18n_Text=\"By Curvature\" Ref=\"Select By Curvature\" Image=\"resource:SelectByCurvature\"/>\n";
			defaultLayout += "\t\t<Command i18n_Text=\"Chain\" Ref=\"Select Curve Chain\"/>\n";
			defaultLayout += "\t\t<Command i18n_Text=\"Expand Selection\" Ref=\"Expand Selection\" Image=\"expand_selection\"/>\n";
			defaultLayout += "\t</Submenu>\n";
			defaultLayout += "\t<Command i18n_Text=\"Select All\" Ref=\"Select All\"/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Clear All\" Ref=\"Clear All\"/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Reverse Selection\" Ref=\"Reverse Selection\"/>\n";
			defaultLayout += "\t<Separator/>\n";
			defaultLayout += "\t<Command i18n_Text=\"Add Selection\" Ref=\"Add Selection\"/>\n";
			defaultLayout += "</Menu>\n";
			return defaultLayout;
		}

		private void InitializeCommandList()
		{
			XmlNodeList options;
			string untranslated,
				   translated;

			// Regular tabs are added before context tabs, so combo indexes follow that order.
			options = _original.SelectNodes("/GAML/Tabs/Tab");
			foreach (XmlNode tab in options)
			{
				// Unlicensed tabs are skipped for both the combo and _untranslatedComboList,
				// keeping the two lists index-aligned.
				if (GAMLUtilities.LicenseAvailable(tab))
				{
					untranslated = GAMLUtilities.GetText(tab, false, false);
					translated = GAMLUtilities.GetText(tab, false, true);
					TabCombo.Items.Add(translated);
					_untranslatedComboList.Add(untranslated);
				}
			}

			options = _original.SelectNodes("/GAML/Tabs/Context/Tab");
			foreach (XmlNode tab in options)
			{
				if (GAMLUtilities.LicenseAvailable(tab))
				{
					untranslated = GAMLUtilities.GetText(tab, false, false);
					translated = GAMLUtilities.GetText(tab, false, true);
					TabCombo.Items.Add(translated);
					_untranslatedComboList.Add(untranslated);
				}
			}

			TabCombo.SelectedIndex = 0;
		}

		/// <summary>
		/// Builds a fresh document instead of editing _custom and walks two levels: root items,
		/// plus the direct children of root submenus. A submenu's i18n_Text comes from its label,
		/// which the user may have renamed. Its Image comes from the label's Metadata.
		/// </summary>
		public void Save()
		{
			XmlDocument doc = new XmlDocument();
			XmlNode decl = doc.CreateXmlDeclaration("1.0", "utf-16", null);
			doc.AppendChild(decl);
			XmlNode root = doc.CreateNode(XmlNodeType.Element, "Menu", "");
			// Places the Menu element after the declaration so it becomes the document element.
			doc.InsertAfter(root, decl);

			foreach (TreeViewItem item in GuiTree.Items)
			{
				// Root-level commands and separators share ProcessElement, with the Menu element
				// as parent.
				if (TreeViewItemIsCommand(item) || TreeViewItemIsSeparator(item))
				{
					ProcessElement(item, doc, root);
				}
				else if (TreeViewItemIsSubmenu(item))
				{
					XmlNode submenuNode = doc.CreateNode(XmlNodeType.Element, "Submenu", "");

					XmlAttribute submenuName = doc.CreateAttribute("i18n_Text");
					submenuName.Value = GetTreeItemText(item);
					submenuNode.Attributes.Append(submenuName);

					string imageSourceString = GetImageSourceString(item);
					if (imageSourceString != null)
					{
						XmlAttribute image = doc.CreateAttribute("Image");
						image.Value = imageSourceString;
						submenuNode.Attributes.Append(image);
					}

					// Children are written through ProcessElement under the Submenu element, in
					// tree order.
					foreach (TreeViewItem childItem in item.Items)
					{
						ProcessElement(childItem, doc, submenuNode);
					}

					root.AppendChild(submenuNode);
				}
			}

			// Save options to the user's custom configuration document
			doc.Save(_customMenuPath);

			// Clears the unsaved flag and then records that a save happened; each setter refreshes
			// the buttons.
			HasUnsavedChanges = false;
			ChangesMade = true;
		}

		/// <summary>
		/// Converts one tree item into an XML element under parent. A separator is detected by null
		/// text. Separator items are plain TreeViewItems with a StackPanel header, so
		/// GetTreeItemText's non-command branch casts the header to EditableTextBlock, gets null,
		/// and returns null. Command attributes are copied from the GAML node stored on the item,
		/// not from its label.
		/// </summary>
		private void ProcessElement(TreeViewItem item, XmlDocument doc, XmlNode parent)
		{
			string itemName = GetTreeItemText(item);
			if (itemName == null)
			{
				// This a separator
				XmlNode sepNode = doc.CreateNode(XmlNodeType.Element, "Separator", "");
				parent.AppendChild(sepNode);
				return;
			}
			
			// An item with text that is not a CommandTreeViewItem produces no output.
			CommandTreeViewItem commandItem = item as CommandTreeViewItem;
			if (commandItem != null)
			{
				// Get original node string values
				string nodeText = null;
				GAMLUtilities.FindAttributeValue(commandItem.Node, "i18n_Text", ref nodeText);
				string nodeImage = null;
				GAMLUtilities.FindAttributeValue(commandItem.Node, "Image", ref nodeImage);
				string nodeExtraCmdString = null;
				GAMLUtilities.FindAttributeValue(commandItem.Node, "ExtraCmdString", ref nodeExtraCmdString);

				XmlNode commandNode = null;
				
				// Menu nodes keep the element name Menu. The one exception is User Defined Views,
				// which is written as a Command with its Ref, matching OnAdd, which adds it as a
				// single command.
				if (commandItem.Node.Name == "Menu" && nodeText != "User Defined Views")
                {
					//sub menus from Qualify Probe
					//append as XML menu node
					commandNode = doc.CreateNode(XmlNodeType.Element, "Menu", "");
					if (nodeText != null)
					{
						XmlAttribute text = doc.CreateAttribute("i18n_Text");
						text.Value = nodeText;
						commandNode.Attributes.Append(text);
					}
						
					if (nodeImage != null)
					{
						XmlAttribute image = doc.CreateAttribute("Image");
						image.Value = nodeImage;
						commandNode.Attributes.Append(image);
					}
				}
				else
                {
					// Create a command node and append the attributes
					string nodeRef = null;
					GAMLUtilities.FindAttributeValue(commandItem.Node, "Ref", ref nodeRef);

					commandNode = doc.CreateNode(XmlNodeType.Element, "Command", "");

					if (nodeRef != null)
					{
						XmlAttribute reference = doc.CreateAttribute("Ref");
						reference.Value = nodeRef;
						commandNode.Attributes.Append(reference);
					}
				}

				if (nodeText != null)
				{
					XmlAttribute text = doc.CreateAttribute("i18n_Text");
					text.Value = nodeText;
					commandNode.Attributes.Append(text);
				}

				if (nodeImage != null)
				{
					XmlAttribute image = doc.CreateAttribute("Image");
					image.Value = nodeImage;
					commandNode.Attributes.Append(image);
				}

				// ExtraCmdString is copied only when the source node has one.
				if (nodeExtraCmdString != null)
				{
					XmlAttribute extraCmdString = doc.CreateAttribute("ExtraCmdString");
					extraCmdString.Value = nodeExtraCmdString;
					commandNode.Attributes.Append(extraCmdString);
				}

				parent.AppendChild(commandNode);
			}
		}

		/// <summary>
		/// Rebuilds the whole tree from _custom, so every unsaved tree edit is lost.
		/// </summary>
		private void InitializeTreeView()
        {
			// Clear the tree just in case.
			GuiTree.Items.Clear();

            // Iterate all child elements of <Menu> and add a TreeView node for them
            XmlNodeList menuList = _custom.SelectNodes("/Menu");
            // SelectNodes("/Menu") matches only a root element named Menu, and the first match is
            // used.
            VisitMenu(menuList[0]);

			// Give the first item the focus
			TreeViewItem firstItem = GuiTree.Items.Count > 0 ? GuiTree.Items[0] as TreeViewItem : null;
			if (firstItem != null)
			{
				firstItem.IsSelected = true;
			}
		}

		/// <summary>
		/// Walks the children of the root Menu element: Submenu elements get a submenu item filled
		/// with its children, and every other child goes to Visit under the tree root.
		/// </summary>
		private void VisitMenu(XmlNode node)
        {
            string nodeType;
            foreach (XmlNode child in node.ChildNodes)
            {
                nodeType = child.Name;
                if (nodeType == "Submenu")
                {
                    VisitSubmenu(child, GuiTree);
                    continue;
                }
                Visit(child, GuiTree);
            }
        }

        // Creates a TreeView node for the submenu and processes the child nodes recursively
        private void VisitSubmenu(XmlNode node, TreeView parent)
        {          
			// Get the text and image for this submenu node
			string nodeText = null;
			GAMLUtilities.FindAttributeValue(node, "i18n_Text", ref nodeText);
			string imageSourceString = GAMLUtilities.GetImageSourceString(node);

			// Create a TreeView item representing the submenu
			TreeViewItem submenu = CreateTreeViewSubmenu(nodeText, imageSourceString);
			parent.Items.Add(submenu);

			// Iterate submenu children and fill the submenu node
			foreach (XmlNode child in node.ChildNodes)
			{
				Visit(child, submenu);
			}
        }

		/// <summary>
		/// Takes parent as object so the same code adds to the TreeView root and to a submenu
		/// TreeViewItem. Only Separator, Command and Menu elements produce an item.
		/// </summary>
		private void Visit(XmlNode node, object parent)
		{
			// Create a TreeView item to represent the menu item or separator
			TreeViewItem treeitem = null;
			string nodeType = node.Name;

			if (nodeType == "Separator")
			{
				treeitem = CreateSeparator();
			}
			else if (nodeType == "Command" || nodeType == "Menu")
			{
				treeitem = CreateTreeViewCommand(node);
			}

			// Add new item to the TreeView or another TreeViewItem
			if (parent is TreeView)
			{
				TreeView tree = parent as TreeView;
				tree.Items.Add(treeitem);
			}
			else if (parent is TreeViewItem)
			{
				TreeViewItem item = parent as TreeViewItem;
				item.Items.Add(treeitem);
			}
		}

		/// <summary>
		/// The header is a horizontal StackPanel holding an optional 16 by 16 icon and a label
		/// marked "Command". Node keeps the source XmlNode so that Save can copy its attributes.
		/// The label gets no EditedEvent, and BeginEditSelectedItem edits only submenus.
		/// </summary>
		private TreeViewItem CreateTreeViewCommand(XmlNode node)
		{
			string text = GAMLUtilities.GetText(node, false, true);
			ImageSource image = GAMLUtilities.GetImage(node);
			
			CommandTreeViewItem item = new CommandTreeViewItem();

			StackPanel panel = new StackPanel();
			panel.Orientation = Orientation.Horizontal;

			if (image != null)
			{
				Image img = new Image();
				img.Width = 16;
				img.Height = 16;

				item.IconSize = CommandTreeViewItem.Size.Large;

				img.Source = image; 
				panel.Children.Add(img);
			}

			EditableTextBlock label = new EditableTextBlock();
			label.Text = text;
			label.VisibilityString = "Command";
			
			panel.Children.Add(label);
			
			item.Header = panel;
			item.Node = node;			
			
			return item;
		}

		private TreeViewItem CreateTreeViewSubmenu(XmlNode node)
        {
			string text = GAMLUtilities.GetText(node, false, true);
			string imageSourceString = GAMLUtilities.GetImageSourceString(node);

			return CreateTreeViewSubmenu(text, imageSourceString);
        }

		/// <summary>
		/// Node is left unset for submenus. The image source string is stored in the label's
		/// Metadata so that GetImageSourceString can return it to Save. EditedEvent routes renames
		/// to OnTreeItemEdited.
		/// </summary>
		private TreeViewItem CreateTreeViewSubmenu(string text, string imageSourceString)
        {
			CommandTreeViewItem item = new CommandTreeViewItem();
			StackPanel panel = new StackPanel();
			panel.Orientation = Orientation.Horizontal;

			// Add the image if it exists
			if (imageSourceString != null)
			{
				Image img = new Image();
				img.Width = 16;
				img.Height = 16;

				item.IconSize = CommandTreeViewItem.Size.Large;

				img.Source = GAMLUtilities.GetImageSource(imageSourceString);
				panel.Children.Add(img);
			}

			// Add a text label for the submenu
			EditableTextBlock label = new EditableTextBlock();
			label.Text = text;
			label.Metadata = imageSourceString;
			label.EditedEvent = OnTreeItemEdited;
			label.VisibilityString = "Submenu";

			panel.Children.Add(label);

			item.Header = panel;

			return item;
		}

		/// <summary>
		/// The header here is a bare EditableTextBlock rather than a StackPanel, so
		/// TreeViewItemVisibilityString returns null for such items.
		/// </summary>
		private TreeViewItem CreateTreeItem(string text, string reference, bool isSubMenu)
		{
			TreeViewItem item = new TreeViewItem();

			EditableTextBlock label = new EditableTextBlock();
			label.EditedEvent = OnTreeItemEdited;
			label.Text = text;
			label.Reference = reference;
			label.VisibilityString = null;
			label.Metadata = isSubMenu;

			item.Header = label;

			return item;
		}

		/// <summary>
		/// A plain TreeViewItem, not a CommandTreeViewItem; the "[Separator]" label is only display
		/// text, and its kind is carried by the "Separator" visibility string.
		/// </summary>
		private TreeViewItem CreateSeparator()
		{
			TreeViewItem item = new TreeViewItem();

			StackPanel panel = new StackPanel();

			EditableTextBlock label = new EditableTextBlock();
			label.Text = "[Separator]";
			label.VisibilityString = "Separator";

			panel.Children.Add(label);
			item.Header = panel;

			return item;
		}

		/// <summary>
		/// Public entry that reloads the saved file, or the default, through the same path as the
		/// Restore button.
		/// </summary>
		public void Restore()
		{
			OnRestore(null, null);
		}

		/// <summary>
		/// Removes every character that is not a letter, digit or underscore, then prefixes an
		/// underscore when the result starts with a digit. For example, "3D View!" becomes "3DView"
		/// and then "_3DView". At least one character must remain after stripping, because index 0
		/// is read.
		/// </summary>
		private string MakeVariableName(string s)
		{
			string variableString = s;
			foreach (char c in s)
			{
				if (!Char.IsLetterOrDigit(c) && c != '_')
				{
					variableString = variableString.Replace(c + "", "");
				}
			}

			// Make sure the beginning of the string is not a number
			if (Char.IsDigit(variableString[0]))
			{
				variableString = "_" + variableString;
			}

			return variableString;
		}

		/// <summary>
		/// Climbs the visual tree to the nearest TreeViewItem or TreeView, so the item must already
		/// be realised in the visual tree. Root items return GuiTree and submenu children return
		/// their submenu. A null item or an item with no visual parent returns null.
		/// </summary>
		private ItemsControl GetTreeViewItemParent(TreeViewItem item)
		{
			if (item == null)
			{
				return null;
			}

			DependencyObject parent = VisualTreeHelper.GetParent(item);

			if (parent == null)
			{
				return null;
			}

			while (!(parent is TreeViewItem) && !(parent is TreeView))
			{
				parent = VisualTreeHelper.GetParent(parent);
			}

			return parent as ItemsControl;
		}
		
		/// <summary>
		/// Reads the VisibilityString of the first EditableTextBlock in a StackPanel header; it
		/// returns null for a null item, a missing header or a non-panel header.
		/// </summary>
		private string TreeViewItemVisibilityString(TreeViewItem item)
		{
			if (item == null || item.Header == null)
			{
				return null;
			}

			StackPanel panel = item.Header as StackPanel;
			if (panel == null)
			{
				return null;
			}

			string visibility = null;
			foreach (UIElement element in panel.Children)
			{
				if (element is EditableTextBlock)
				{
					EditableTextBlock text = element as EditableTextBlock;
					visibility = text.VisibilityString;
					break;
				}
			}

			return visibility;
		}

		private bool TreeViewItemIsCommand(TreeViewItem item)
		{
			return TreeViewItemVisibilityString(item) == "Command";
		}
		
		private bool TreeViewItemIsSeparator(TreeViewItem item)
		{
			return TreeViewItemVisibilityString(item) == "Separator";
		}

		private bool TreeViewItemIsSubmenu(TreeViewItem item)
		{
			return TreeViewItemVisibilityString(item) == "Submenu";
		}
		
		/// <summary>
		/// True for GAML Menu nodes, which OnAdd turns into submenus unless they are User Defined
		/// Views.
		/// </summary>
		private bool CommandItemIsMenu(CustomCommandItem item)
		{
			return item.Node.Name == "Menu";
		}
		
		/// <summary>
		/// A CommandTreeViewItem's label sits inside its StackPanel header. Any other item is
		/// expected to have an EditableTextBlock header directly, so a separator, whose header is a
		/// panel, yields null.
		/// </summary>
		private static string GetTreeItemText(TreeViewItem item)
		{
			EditableTextBlock textBlock = null;

			CommandTreeViewItem commandItem = item as CommandTreeViewItem;
			if (commandItem != null)
			{
				StackPanel panel = commandItem.Header as StackPanel;
				foreach (object child in panel.Children)
				{
					if (child is EditableTextBlock)
					{
						textBlock = child as EditableTextBlock;
						break;
					}
				}
			}
			else
			{
				textBlock = item.Header as EditableTextBlock;
			}
			
			if (textBlock == null)
			{
				return null;
			}

			return textBlock.Text;
		}

		/// <summary>
		/// Returns the label's Metadata only when it is a string; CreateTreeItem stores a bool
		/// there, which yields null.
		/// </summary>
		private static string GetImageSourceString(TreeViewItem item)
		{
			EditableTextBlock textBlock = null;

			CommandTreeViewItem commandItem = item as CommandTreeViewItem;
			if (commandItem != null)
			{
				StackPanel panel = commandItem.Header as StackPanel;
				foreach (object child in panel.Children)
				{
					if (child is EditableTextBlock)
					{
						textBlock = child as EditableTextBlock;
						break;
					}
				}
			}
			else
			{
				textBlock = item.Header as EditableTextBlock;
			}


			if (textBlock != null)
			{
				return textBlock.Metadata as string;
			}

			return null;
		}


		#region Events

		private void OnTreeItemEdited()
		{
			HasUnsavedChanges = true;
			UpdateButtonSensitivities();
		}
		#endregion	
		#region Control Events

		private void OnComboSelectionChanged(object sender, RoutedEventArgs e)
		{
			int selectedIndex = TabCombo.SelectedIndex;

			string untranslatedName = _untranslatedComboList[selectedIndex];
			string[] possiblePaths = new string[] { "/GAML/Tabs/Tab[@CustomizerName='", "/GAML/Tabs/Context/Tab[@CustomizerName='", "/GAML/Tabs/Tab[@i18n_Text='", "/GAML/Tabs/Context/Tab[@i18n_Text='" };
			CustomCommandList commands = null;
			XmlNode tabNode = null; 
			foreach (string path in possiblePaths)
			{
				tabNode = _original.SelectSingleNode(path + untranslatedName + "']");
				if (tabNode != null)
				{
					commands = new CustomCommandList(tabNode, false);
					break;
				}
			}
			
			// When no form matches, the command list keeps showing the previous tab's commands.
			if (commands == null)
			{
				return;
			}

			// Populate any specific commands with our descriptive icons
			foreach (CustomCommandItem item in commands)
			{
				// Only commands without an image get the swirl placeholder.
				if (item.Image == null)
				{
					item.Image = _swirl;
				}
			}

			// Update the list given the current tab selection
			CommandList.ItemsSource = commands;
			// Refresh is followed by scrolling to the first entry so each new tab starts at the
			// top.
			CommandList.Items.Refresh();
			if (CommandList.Items.Count > 0)
			{
				CommandList.ScrollIntoView(CommandList.Items[0]);
			}
		}

		/// <summary>
		/// A Menu entry becomes a submenu holding one command item per child of its GAML node. User
		/// Defined Views is the exception and becomes a single command. Placement: a non-menu item
		/// goes first into a selected submenu; anything else goes right after the selected item in
		/// its parent. With no tree selection, the parent falls back to GuiTree and IndexOf returns
		/// -1, so the item is inserted at index 0.
		/// </summary>
		private void OnAdd(object sender, RoutedEventArgs e)
		{
			CustomCommandItem selectedItem = CommandList.SelectedItem as CustomCommandItem;
			if (selectedItem == null)
			{
				return;
			}

			TreeViewItem item = null;

			// If the item is a submenu, iterate all the children of the submenu
			// and append them to the new submenu TreeViewItem that will be created
			bool itemIsMenu = (selectedItem.Node.Name == "Menu");
			if (itemIsMenu)
            {
				// Except for 'User Defined Views', which is added as a single command
				string nodeText = null;
				GAMLUtilities.FindAttributeValue(selectedItem.Node, "i18n_Text", ref nodeText);
				if (nodeText != null && nodeText == "User Defined Views")
                {
					item = CreateTreeViewCommand(selectedItem.Node);
				}
				else
                {
					item = CreateTreeViewSubmenu(selectedItem.Node);

					// Iterate submenu children and fill the submenu node
					foreach (XmlNode child in selectedItem.Node.ChildNodes)
					{
						TreeViewItem childItem = CreateTreeViewCommand(child);
						item.Items.Add(childItem);
					}
				}
            }
            else
            {
				item = CreateTreeViewCommand(selectedItem.Node);
            }

			TreeViewItem selectedTreeItem = GuiTree.SelectedItem as TreeViewItem;
			// TreeViewItemIsSubmenu(null) is false, so an empty selection takes the else branch.
			if (TreeViewItemIsSubmenu(selectedTreeItem) && !itemIsMenu)
			{
				// Add the command as the first child of the submenu
				selectedTreeItem.Items.Insert(0, item);
			}
			else
			{
				// Either a toplevel command or submenu should be added immediately after the selected item
				ItemsControl parent = GetTreeViewItemParent(selectedTreeItem);
				if (parent == null)
				{
					parent = GuiTree;
				}
				
				int itemIndex = parent.Items.IndexOf(selectedTreeItem);
				parent.Items.Insert(itemIndex + 1, item);
			}

			GuiTree.Focus();
			// Expands the submenu that may just have received the new command.
			if (selectedTreeItem != null && !itemIsMenu)
			{
				selectedTreeItem.IsExpanded = true;
			}

			item.IsSelected = true;
			item.BringIntoView();

			HasUnsavedChanges = true;
		}

		/// <summary>
		/// Submenus move only among their siblings. The first command in a submenu leaves it and
		/// takes the submenu's own index in the grandparent, which puts it just above the submenu.
		/// A root command below a submenu moves into that submenu as its last child.
		/// </summary>
		private void OnUp(object sender, RoutedEventArgs e)
		{
			TreeViewItem item = GuiTree.SelectedItem as TreeViewItem;
			if (item == null)
			{
				return;
			}

			// Assumes the selected item is realised, so that a parent is found.
			ItemsControl parent = GetTreeViewItemParent(item);
			int index = parent.Items.IndexOf(item);

			if (TreeViewItemIsSubmenu(item))
			{
				// This is a submenu, so move it up in the items collection
				if (index == 0)
				{
					// It is already the first item - do nothing
					return;
				}

				parent.Items.Remove(item);
				parent.Items.Insert(index - 1, item);
			}
			else
			{
				TreeViewItem pitem = parent as TreeViewItem;
				if (TreeViewItemIsSubmenu(pitem))
				{
					// It is the first item in a submenu - move it out of the submenu
					if (index == 0)
					{
						ItemsControl ppar = GetTreeViewItemParent(pitem);
						// Index of the submenu within its own parent; inserting at that index
						// places the item just above it.
						int ppi = ppar.Items.IndexOf(parent);
						parent.Items.Remove(item);
						ppar.Items.Insert(ppi, item);
					}
					else
					{
						// It is inside a submenu - move it up one position in the submenu
						parent.Items.Remove(item);
						parent.Items.Insert(index - 1, item);
					}
				}
				else
				{
					// It is at the root - move it above the submenu or other root item, or into the submenu above it
					if (index == 0)
					{
						// It is already the first item - do nothing
						return;
					}

					TreeViewItem itemAbove = parent.Items[index - 1] as TreeViewItem;
					parent.Items.Remove(item);

					if (TreeViewItemIsSubmenu(itemAbove))
					{
						// Put item inside the submenu above it
						itemAbove.Items.Add(item);
						itemAbove.IsExpanded = true;
					}
					else
					{
						// Move item to position above it
						parent.Items.Remove(item);
						parent.Items.Insert(index - 1, item);
					}
				}
			}

			GuiTree.Focus();
			item.IsSelected = true;

			HasUnsavedChanges = true;
		}

		/// <summary>
		/// After removal, selects the item now at the same index, or the previous one when the last
		/// was removed. For example, with three items, deleting index 2 leaves two, so index 1 is
		/// selected. Emptying a submenu selects the submenu itself. Emptying the root leaves
		/// nothing selected.
		/// </summary>
		private void OnDelete(object sender, RoutedEventArgs e)
		{
			TreeViewItem item = GuiTree.SelectedItem as TreeViewItem;
			if (item != null)
			{
				ItemsControl parent = GetTreeViewItemParent(item);
				if (parent is TreeView)
				{
					TreeView control = parent as TreeView;
					int itemIndex = control.Items.IndexOf(item);
					control.Items.Remove(item);

					if (control.Items.Count > 0)
					{
						if (itemIndex >= control.Items.Count)
						{
							itemIndex--;
						}
						TreeViewItem select = control.Items[itemIndex] as TreeViewItem;
						select.IsSelected = true;
					}
					GuiTree.Focus();

				}
                else if (parent is TreeViewItem)
                {
					TreeViewItem control = parent as TreeViewItem;
					int itemIndex = control.Items.IndexOf(item);
					control.Items.Remove(item);

					if (control.Items.Count > 0)
                    {
						if (itemIndex >= control.Items.Count)
						{
							itemIndex--;
						}
						TreeViewItem select = control.Items[itemIndex] as TreeViewItem;
						select.IsSelected = true;
                    }
					else
                    {
						control.IsSelected = true;
                    }
					GuiTree.Focus();
				}

				HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// Mirrors OnUp. The last command in a submenu moves out to just below it, and a root
		/// command above a submenu moves in as that submenu's first child.
		/// </summary>
		private void OnDown(object sender, RoutedEventArgs e)
		{
			TreeViewItem item = GuiTree.SelectedItem as TreeViewItem;
			if (item == null)
			{
				return;
			}

			ItemsControl parent = GetTreeViewItemParent(item);
			int index = parent.Items.IndexOf(item);
			if (TreeViewItemIsSubmenu(item))
			{
				// This is a submenu, so move it down in the items collection
				if (index == parent.Items.Count - 1)
				{
					// It is already the last item - do nothing
					return;
				}

				parent.Items.Remove(item);
				parent.Items.Insert(index + 1, item);
			}
			else
			{
				TreeViewItem pitem = parent as TreeViewItem;
				if (TreeViewItemIsSubmenu(pitem))
				{
					// It is the last item in a submenu - move it out of the submenu 
					if (index == parent.Items.Count - 1)
					{
						ItemsControl ppar = GetTreeViewItemParent(pitem);
						int ppi = ppar.Items.IndexOf(parent);
						parent.Items.Remove(item);
						ppar.Items.Insert(ppi + 1, item);
					}
					else
					{
						// It is not the last thing in the submenu - move it back one position in the submenu
						parent.Items.Remove(item);
						parent.Items.Insert(index + 1, item);
					}
				}
				else
				{
					// It is at the root - move it below the submenu, or into the submenu below it
					if (index == parent.Items.Count - 1)
					{
						// It is already the last item - do nothing
						return;
					}

					TreeViewItem itemBelow = parent.Items[index + 1] as TreeViewItem;
					parent.Items.Remove(item);

					if (TreeViewItemIsSubmenu(itemBelow))
					{
						// Put item inside the submenu below it
						itemBelow.Items.Insert(0, item);
						itemBelow.IsExpanded = true;
					}
					else
					{
						// Move item below it
						parent.Items.Remove(item);
						parent.Items.Insert(index + 1, item);
					}
				}
			}

			GuiTree.Focus();
			item.IsSelected = true;

			HasUnsavedChanges = true;
		}

		/// <summary>
		/// A new submenu is always appended at the end of the root, whatever is selected, and its
		/// label enters edit mode at once so the user can type its name.
		/// </summary>
		private void OnNewSubmenu(object sender, RoutedEventArgs e)
		{
			// Create a new menu item with default text
			TreeViewItem item = CreateTreeViewSubmenu(I18n.Value("New Submenu"), null);

			GuiTree.Focus();

			item.IsSelected = true;
			GuiTree.Items.Add(item);
			item.BringIntoView();

			// Put the text into 'Edit' mode from the beginning so the user can type right away
			StackPanel sp = item.Header as StackPanel;
			foreach (object child in sp.Children)
			{
				if (child is EditableTextBlock)
				{
					EditableTextBlock tb = child as EditableTextBlock;
					tb.IsInEditMode = true;
				}
			}

			HasUnsavedChanges = true;
		}

		/// <summary>
		/// The separator goes right after the selected item in that item's own parent, so inside a
		/// submenu it becomes one of the submenu's children.
		/// </summary>
		private void OnSeparator(object sender, RoutedEventArgs e)
		{
			object selected = GuiTree.SelectedItem;
			if (selected != null)
			{
				TreeViewItem item = selected as TreeViewItem;
				ItemsControl parent = GetTreeViewItemParent(item);

				TreeViewItem separator = CreateSeparator();

				GuiTree.Focus();

				int itemIndex = parent.Items.IndexOf(selected);
				parent.Items.Insert(itemIndex + 1, separator);
				item.BringIntoView();

				HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// Replaces the tree with the default layout only; the custom file on disk is not touched
		/// until Save.
		/// </summary>
		public void SetDefault()
        {
			_custom = new XmlDocument();
			_custom.LoadXml(DefaultContextMenuString());

			InitializeTreeView();

			HasUnsavedChanges = true;
		}

		private void OnDefault(object sender, RoutedEventArgs e)
		{
			SetDefault();
		}

		/// <summary>
		/// Discards tree edits by reloading the saved file, or the default if none exists, and
		/// still marks the state as unsaved.
		/// </summary>
		private void OnRestore(object sender, RoutedEventArgs e)
		{
			_custom = new XmlDocument();
			if (File.Exists(_customMenuPath))
			{
				_custom.Load(_customMenuPath);
			}
            else
            {
				_custom.LoadXml(DefaultContextMenuString());
			}

			InitializeTreeView();

			HasUnsavedChanges = true;
		}

		/// <summary>
		/// Only submenu labels are put into edit mode; command labels are never edited here.
		/// </summary>
		private void BeginEditSelectedItem()
		{
			TreeViewItem item = GuiTree.SelectedItem as TreeViewItem;
			if (TreeViewItemIsSubmenu(item))
			{
				StackPanel panel = item.Header as StackPanel;
				if (panel != null)
				{
					foreach (object child in panel.Children)
					{
						if (child is EditableTextBlock)
						{
							EditableTextBlock tb = child as EditableTextBlock;
							tb.IsInEditMode = true;
						}
					}
				}
			}
		}

		private void OnCommandListSelectionChanged(object sender, RoutedEventArgs e)
		{
			UpdateButtonSensitivities();
		}

		private void OnListKeyDown(object sender, KeyEventArgs e)
		{
			// The key is checked against AddButton.IsEnabled, so keyboard adds follow the same
			// rules as the button.
			if ((e.Key == Key.Enter || e.Key == Key.Return) && AddButton.IsEnabled)
			{
				OnAdd(null, null);
			}
		}

		private void OnTreeKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F2)
			{
				BeginEditSelectedItem();
			}
		}
		private void OnTreePreviewMouseDoubleClick(object sender, MouseEventArgs e)
		{
			BeginEditSelectedItem();
		}

		private void OnTreeViewSelectedItemChanged(object sender, RoutedEventArgs e)
		{
			UpdateButtonSensitivities();
		}
		
		/// <summary>
		/// Add needs both a list selection and a tree selection. Up, Down and Delete need only a
		/// tree selection.
		/// </summary>
		private void UpdateButtonSensitivities()
		{
			bool validAddSelection = (CommandList.SelectedItem != null);
			bool validTreeSelection = (GuiTree.SelectedItem != null);
			bool validTreeSelectionForCommand = (validAddSelection && validTreeSelection);

			if (validTreeSelectionForCommand)
			{
				// Check to see if a menu needs to be added to root
				CustomCommandItem selectedItem = CommandList.SelectedItem as CustomCommandItem;
				// A Menu entry becomes a submenu, and submenus exist only at the root. Add is
				// therefore blocked while an entry inside a submenu is selected.
				if (CommandItemIsMenu(selectedItem))
				{
					TreeViewItem selectedTreeItem = GuiTree.SelectedItem as TreeViewItem;
					// A parent that is the TreeView means the selected item sits at the root.
					if (!TreeViewItemIsSubmenu(selectedTreeItem) && !(GetTreeViewItemParent(selectedTreeItem) is TreeView))
					{
						// A menu cannot be added inside a submenu, so disable add
						validTreeSelectionForCommand = false;
					}
				}
			}
			
			// With an empty tree, Add stays enabled even without a list selection; OnAdd then
			// returns early when nothing is selected in the list.
			if (GuiTree.Items.Count == 0)
            {
				// Keep the Add button enabled when all menu entries are deleted
				validTreeSelectionForCommand = true;
            }

			AddButton.IsEnabled = validTreeSelectionForCommand;
			UpButton.IsEnabled = validTreeSelection;
			DeleteButton.IsEnabled = validTreeSelection;
			DownButton.IsEnabled = validTreeSelection;
		}
		#endregion		
	}
}
