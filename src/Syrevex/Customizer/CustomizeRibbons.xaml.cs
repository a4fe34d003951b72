/*
 * Lets the user rebuild the application's ribbon as a tree of tabs, groups and commands, and
 * writes the result to a GAML XML file. Three XmlDocuments are loaded: _original (the standard
 * file) feeds the command palette, _custom (the custom file when it exists, else the standard one)
 * fills the tree, and _newCustom keeps that file's non-tab content. Command items hold copies of
 * XML nodes owned by _newCustom, while tab and group items hold display text and a
 * PhaseVisibility. Save walks the tree to add tabs, visibility checkers and contexts to
 * _newCustom, writes it, then strips the tabs again. Script commands add DataSource elements to
 * _newCustom, tied to their button by a shared Custom/Name value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using System.Linq;

using CStringItem = Syrevex.Shared.Interop.Services.DataStore.CStringItem;
using I18n = Syrevex.Shared.Interop.Services.I18n;

namespace Syrevex.Customizer
{
   public partial class CustomizeRibbons : System.Windows.Controls.UserControl
   {
      /// <summary>
      /// Path of the application's standard GAML file, filled by
      /// GAMLUtilities.GetApplicationSpecifics. It is always loaded into _original, and it is the
      /// fallback when the custom file is absent or SetDefault is used.
      /// </summary>
      private string                                   _gamlPath;
      /// <summary>
      /// Path read from the General/GAML Name setting. The constructor and OnRestore load it only
      /// when File.Exists finds it.
      /// </summary>
      private string                                   _customGamlPath;
      /// <summary>
      /// True when _custom came from the custom file. InitializeTreeView applies mode filtering
      /// only when this is false, so a saved custom layout is shown as it was saved.
      /// </summary>
      private bool                                     _usingCustom;
      /// <summary>
      /// Document the tree is built from. InitializeTreeView may remove nodes from it in place by
      /// mode, and it also reads it to restore the state of DisableTabSwitchingCheck.
      /// </summary>
      private XmlDocument                              _custom;
      /// <summary>
      /// Unmodified standard GAML. Only the command palette reads it, through InitializeCommandList
      /// and OnComboSelectionChanged.
      /// </summary>
      private XmlDocument                              _original;
      /// <summary>
      /// Document that Save writes. It holds the loaded file minus tabs, contexts and DataSources
      /// marked Custom='True', plus the imported command nodes and the script-command DataSources.
      /// Save adds tabs to it for the write, and RemoveTabs strips them again.
      /// </summary>
      private XmlDocument                              _newCustom;
      /// <summary>
      /// Fallback icon used wherever a command has no image or its image cannot be resolved.
      /// </summary>
      private System.Windows.Media.ImageSource         _swirl;
      /// <summary>
      /// Counter appended to names to keep them distinct. Mangle writes it in hexadecimal and
      /// AttachVisibility in decimal, and both increment it. Save resets it to 0 after writing, so
      /// suffixes are only unique within one save.
      /// </summary>
      private Int32                                    _mangle = 0;
      /// <summary>
      /// Untranslated tab names, kept at the same indexes as the translated entries in
      /// TabCombo.Items. OnComboSelectionChanged uses the combo index to look a name up here, so
      /// both lists must be filled together and in the same order.
      /// </summary>
      private IList<string>                            _untranslatedComboList = new List<string>();
      private string                                   _applicationName;
      /// <summary>
      /// These flags select how Save places tabs in contexts and which default icon path it writes.
      /// Studio and Wrap share one path, and the two Qualify names share the other.
      /// </summary>
      private bool                                     _editingStudio;
      private bool                                     _editingQualify;
      private bool                                     _editingWrap;
      /// <summary>
      /// Backing fields for HasUnsavedChanges and ChangesMade. The property setters also refresh
      /// the button states.
      /// </summary>
      private bool                                     _hasUnsavedChanges  = false;
      private bool                                     _changesMade        = false;

      public CustomizeRibbons()
      {
         InitializeComponent();
         // The setting's Value is used directly as a file path. If it is unset or names a missing
         // file, the standard GAML is used below.
         Syrevex.Shared.Interop.Services.DataStore.StringItem customGamlNameSetting = new Syrevex.Shared.Interop.Services.DataStore.StringItem("General/GAML Name");
         _customGamlPath = customGamlNameSetting.Value;
         // Fills the application name, the standard GAML path and the fallback icon through ref
         // parameters. The three flags below depend on the name, so this call must come first.
         GAMLUtilities.GetApplicationSpecifics(ref _applicationName, ref _gamlPath, ref _swirl);
         _editingStudio = (_applicationName == "Studio");
         _editingQualify = (_applicationName == "Qualify" || _applicationName == "Qualify Probe");
         _editingWrap = (_applicationName == "Wrap" || _applicationName == "Wrap OEM");

         _custom = new XmlDocument();
         string startupGamlPath;
         if (File.Exists(_customGamlPath))
         {
            // The custom GAML exists.  Start by using it.
            _custom.Load(_customGamlPath);
            startupGamlPath = _customGamlPath;
            _usingCustom = true;
         }
         else
         {
            // if there is no custom gaml file then use the standard file
            _custom.Load(_gamlPath);
            startupGamlPath = _gamlPath;
            _usingCustom = false;
         }
         // _original always comes from the standard file, even when the tree uses the custom one,
         // so the palette offers every licensed standard tab.
         _original = new XmlDocument();
         _original.Load(_gamlPath);

         // _newCustom starts from the same file as _custom and then loses its tabs. Whatever else
         // that file holds, such as script-command DataSources, is kept for saving.
         _newCustom = new XmlDocument();
         _newCustom.Load(startupGamlPath);
         RemoveTabs();

         InitializeCommandList();
         InitializeTreeView();

         // Called with null arguments to set the initial enabled and checked state of the radios,
         // checkboxes and buttons for the tree's current selection.
         OnTreeViewSelectedItemChanged(null, null);
      }

      /// <summary>
      /// Reduces _newCustom to its non-tab content: plain tabs, tabs inside contexts, the contexts
      /// themselves, and the visibility checkers that AttachVisibility marks Custom='True'.
      /// Script-command DataSources carry their reference name in Custom, so this selector does not
      /// match them. Save calls this after writing so the tabs it just generated do not pile up on
      /// the next save.
      /// </summary>
      private void RemoveTabs()
      {
         XmlNodeList nodes = _newCustom.SelectNodes("/GAML/Tabs/Tab");
         foreach (XmlNode node in nodes)
         {
            node.ParentNode.RemoveChild(node);
         }
         nodes = _newCustom.SelectNodes("/GAML/Tabs/Context/Tab");
         foreach (XmlNode node in nodes)
         {
            node.ParentNode.RemoveChild(node);
         }
         nodes = _newCustom.SelectNodes("/GAML/Tabs/Context");
         foreach (XmlNode node in nodes)
         {
            node.ParentNode.RemoveChild(node);
         }
         nodes = _newCustom.SelectNodes("/GAML/Tabs/DataSource[@Custom='True']");

         foreach (XmlNode node in nodes)
         {
            node.ParentNode.RemoveChild(node);
         }
      }

      /// <summary>
      /// Lists every licensed tab of the standard GAML, plain tabs first and then tabs inside
      /// contexts. The translated text goes into the combo and the untranslated text into
      /// _untranslatedComboList, in the same order, so the indexes match.
      /// </summary>
      private void InitializeCommandList()
      {
         XmlNodeList tabs = _original.SelectNodes("/GAML/Tabs/Tab");
         foreach (XmlNode tab in tabs)
         {
            if (GAMLUtilities.LicenseAvailable(tab))
            {
               string name = GAMLUtilities.GetText(tab, false, false);
               string translation = GAMLUtilities.GetText(tab, false, true);
               TabCombo.Items.Add(translation);
               _untranslatedComboList.Add(name);
            }
         }
         tabs = _original.SelectNodes("/GAML/Tabs/Context/Tab");
         foreach (XmlNode tab in tabs)
         {
            if (GAMLUtilities.LicenseAvailable(tab))
            {
               string name = GAMLUtilities.GetText(tab, false, false);
               string translation = GAMLUtilities.GetText(tab, false, true);
               TabCombo.Items.Add(translation);
               _untranslatedComboList.Add(name);
            }
         }
         TabCombo.SelectedIndex = 0;
      }

      /// <summary>
      /// Turns display text into an identifier. Every character other than a letter, digit or
      /// underscore is removed, and a leading digit gets an underscore prefix. Example: "3D Scan
      /// (new)" becomes "3DScannew" and then "_3DScannew". Text with no letters, digits or
      /// underscores yields an empty string.
      /// </summary>
      private string MakeVariableName(string s)
      {
         string name = s;
         foreach (char c in s)
         {
            if ((!char.IsLetterOrDigit(c)) && (c != '_'))
            {
               // Replace removes every occurrence of the character at once, so later repeats of it
               // in the loop find nothing left to remove.
               name = name.Replace(c.ToString(), "");
            }
         }
         if (name.Length > 0)
         {
            if (char.IsDigit(name[0]))
            {
               name = "_" + name;
            }
         }
         return name;
      }

      /// <summary>
      /// Turns the PhaseVisibility stored on a tab or group header into a Visibility attribute on
      /// its new XML node. All adds nothing, and None hides the node outright. Exactly EditSketch
      /// reuses the sketch-profile binding, and any other mix gets its own MultiPhaseChecker
      /// DataSource. Save calls this before AttachWithContext, which reads the Visibility written
      /// here in the Qualify case.
      /// </summary>
      private void AttachVisibility(System.Windows.Controls.TreeViewItem item, XmlNode node)
      {
         EditableTextBlock block = item.Header as EditableTextBlock;
         if (block != null)
         {
            if (block.Metadata != null)
            {
               PhaseVisibility pv = block.Metadata as PhaseVisibility;
               if (pv.Phases == PhaseVisibility.Phase.None)
               {
                  XmlAttribute a = _newCustom.CreateAttribute("Visibility");
                  a.Value = "False";
                  node.Attributes.Append(a);
               }
               else if (pv.Phases == PhaseVisibility.Phase.EditSketch)
               {
                  XmlAttribute a = _newCustom.CreateAttribute("Visibility");
                  a.Value = "@SketchProfileTabVisibility.Value";
                  node.Attributes.Append(a);
               }
               else if (pv.Phases != PhaseVisibility.Phase.All)
               {
                  // Example: text "My Tab" with _mangle at 3 gives the key "MyTab3Visibility" and
                  // the attribute "@MyTab3Visibility.Value". The increment keeps a second item
                  // with the same text from getting the same key within this save.
                  string name = block.Text.Replace(" ", "");
                  string vizDataSourceName = name + _mangle.ToString() + "Visibility";
                  _mangle++;

                  XmlAttribute a = _newCustom.CreateAttribute("Visibility");
                  a.Value = "@" + vizDataSourceName + ".Value";
                  node.Attributes.Append(a);

                  // build up the multiphasechecker.
                  XmlNode multiPhaseCheck = _newCustom.CreateNode(XmlNodeType.Element, "DataSource", "");
                  XmlAttribute keyAtt = _newCustom.CreateAttribute("Key");
                  keyAtt.Value = vizDataSourceName;
                  multiPhaseCheck.Attributes.Append(keyAtt);
                  XmlAttribute typeAtt = _newCustom.CreateAttribute("Type");
                  typeAtt.Value = "Syrevex.Apps.Generic.ADPUtils.MultiPhaseChecker";
                  multiPhaseCheck.Attributes.Append(typeAtt);

                  // An empty PhaseList writes no PhaseNames attribute.
                  if (pv.PhaseList != "")
                  {
                     XmlAttribute phasesAtt = _newCustom.CreateAttribute("PhaseNames");
                     phasesAtt.Value = pv.PhaseList;
                     multiPhaseCheck.Attributes.Append(phasesAtt);
                  }
                  // The Blade bit is not passed as a phase name; it becomes a license name
                  // instead.
                  if ((pv.Phases & PhaseVisibility.Phase.Blade) != 0)
                  {
                     XmlAttribute licenseAtt = _newCustom.CreateAttribute("LicenseNames");
                     licenseAtt.Value = "Blade";
                     multiPhaseCheck.Attributes.Append(licenseAtt);
                  }
                  // Custom='True' is the marker RemoveTabs looks for, so these checkers are
                  // discarded after each save and rebuilt from the tree the next time.
                  XmlAttribute customAtt = _newCustom.CreateAttribute("Custom");
                  customAtt.Value = "True";
                  multiPhaseCheck.Attributes.Append(customAtt);

                  // Prepending puts the checker before every tab and earlier DataSource in
                  // /GAML/Tabs.
                  XmlNode root = _newCustom.SelectSingleNode("/GAML/Tabs");
                  root.PrependChild(multiPhaseCheck);
               }
            }
         }
      }

      /// <summary>
      /// Chooses context placement by application. Studio and Wrap use fixed tab-name and phase
      /// rules, while Qualify uses the tab's Visibility. The checkbox is read at save time, not
      /// stored per tab. Save ignores the returned flag, which is true only when a context was
      /// applied.
      /// </summary>
      private bool AttachWithContext(System.Windows.Controls.TreeViewItem item, XmlNode parent, XmlNode node)
      {
         bool disableTabSwitching = (DisableTabSwitchingCheck.IsChecked == true);
         if (_editingStudio || _editingWrap)
         {
            return StudioAttach(item, parent, node, disableTabSwitching);
         }
         else if (_editingQualify)
         {
            return QualifyAttach(item, parent, node, disableTabSwitching);
         }
         return false;
      }

      /// <summary>
      /// For a Studio or Wrap tab, the first rule whose tab name and phase bit both match picks the
      /// context. For example, a "Points" tab with both the Scan and Point bits goes to ScanContext
      /// because that rule is tested first, and "Polygons" with Wrap set wins over Polygon. Tab
      /// names are compared with fixed literals, case-sensitively.
      /// </summary>
      private bool StudioAttach(System.Windows.Controls.TreeViewItem item, XmlNode parent, XmlNode node, bool disableTabSwitching)
      {
         EditableTextBlock block = (item.Header as EditableTextBlock);
         if (block == null)
            return false;
         PhaseVisibility pv = (block.Metadata as PhaseVisibility);
         if (pv == null)
            return false;
         string tabName = block.Text;
         PhaseVisibility.Phase phases = pv.Phases;
         string contextName = null;
         string contextText = "Active";
         string contextVisibility = null;
         if (tabName == "Curves" && (phases & PhaseVisibility.Phase.Curve) != 0)
         {
            contextName = "CurvesContext";
            contextVisibility = "@CurvePhase.Value";
         }
         else if (tabName == "Points" && (phases & PhaseVisibility.Phase.Scan) != 0)
         {
            contextName = "ScanContext";
            contextVisibility = "@ScanPhase.Value";
         }
         else if (tabName == "Points" && (phases & PhaseVisibility.Phase.Point) != 0)
         {
            contextName = "PointsContext";
            contextVisibility = "@PointsPhase.Value";
         }
         else if (tabName == "Polygons" && (phases & PhaseVisibility.Phase.Wrap) != 0)
         {
            contextName = "WrapContext";
            contextVisibility = "@WrapPolygonsTabVisibility.Value";
         }
         else if (tabName == "Polygons" && (phases & PhaseVisibility.Phase.Polygon) != 0)
         {
            contextName = "PolygonsContext";
            contextVisibility = "@PolygonsTabVisibility.Value";
         }
         else if (tabName == "Exact Surfaces" && (phases & PhaseVisibility.Phase.Shape) != 0)
         {
            contextName = "ExactSurfacesContext";
            contextVisibility = "@ShapePhase.Value";
         }
         else if (tabName == "Parametric Surfaces" && (phases & PhaseVisibility.Phase.Fashion) != 0)
         {
            contextName = "ParametricSurfacesContext";
            contextVisibility = "@FashionPhase.Value";
         }
         else if (tabName == "CAD" && (phases & PhaseVisibility.Phase.Cad) != 0)
         {
            contextName = "CADContext";
            contextVisibility = "@CADPhase.Value";
         }
         else if (tabName == "Edit Sketch" && (phases & PhaseVisibility.Phase.EditSketch) != 0)
         {
            contextName = "EditSketchContext";
            contextVisibility = "@SketchProfileTabVisibility.Value";
         }
         // No rule matched, so the tab is added as it is, keeping any Visibility from
         // AttachVisibility.
         if (contextVisibility == null)
         {
            parent.AppendChild(node);
            return false;
         }

         // With tab switching disabled, the tab is wrapped in a Context element whose Visibility
         // is the phase binding, and the tab becomes its only child.
         if (disableTabSwitching)
         {
            XmlNode context = _newCustom.CreateNode(XmlNodeType.Element, "Context", "");
            XmlAttribute nameAtt = _newCustom.CreateAttribute("Name");
            nameAtt.Value = contextName;
            context.Attributes.Append(nameAtt);
            XmlAttribute i18nTextAtt = _newCustom.CreateAttribute("i18n_Text");
            i18nTextAtt.Value = contextText;
            context.Attributes.Append(i18nTextAtt);
            XmlAttribute vizAtt = _newCustom.CreateAttribute("Visibility");
            vizAtt.Value = contextVisibility;
            context.Attributes.Append(vizAtt);
            XmlAttribute labAtt = _newCustom.CreateAttribute("i18n_ContextLabel");
            labAtt.Value = contextText;
            context.Attributes.Append(labAtt);
            parent.AppendChild(context);
            context.AppendChild(node);
            return true;
         }
         else
         {
            // Otherwise the tab stays a direct child of parent and carries the binding itself as
            // ActiveContext plus the label, so no Context element is written.
            XmlAttribute activeAtt = _newCustom.CreateAttribute("ActiveContext");
            activeAtt.Value = contextVisibility;
            node.Attributes.Append(activeAtt);
            XmlAttribute labAtt = _newCustom.CreateAttribute("i18n_ContextLabel");
            labAtt.Value = "Active";
            node.Attributes.Append(labAtt);
            parent.AppendChild(node);
            return true;
         }
      }

      /// <summary>
      /// Places a Qualify tab node. A context is built only when the node already has a Visibility
      /// attribute from AttachVisibility and its text equals the translation of one of six fixed
      /// tab names; every other tab is appended directly. A tab set to All phases has no
      /// Visibility, so it never gets a context.
      /// </summary>
      private bool QualifyAttach(System.Windows.Controls.TreeViewItem item, XmlNode parent, XmlNode node, bool disableTabSwitching)
      {
         EditableTextBlock block = (item.Header as EditableTextBlock);
         string tabName = block.Text;

         string contextName = null;
         string contextText = null;
         string contextVisibility = null;
         foreach (XmlAttribute att in node.Attributes)
         {
            if (att.Name == "Visibility")
            {
               contextVisibility = att.Value;
            }
         }
         if (tabName != null && contextVisibility != null)
         {
            // A fresh GUID names the context, so the name differs on every save.
            contextName = Guid.NewGuid().ToString();
            if (tabName == I18n.Value("CAD") ||
                tabName == I18n.Value("Points") ||
                tabName == I18n.Value("Curves") ||
                tabName == I18n.Value("Polygons") ||
                tabName == I18n.Value("Result") ||
                tabName == I18n.Value("Hidden"))
            {
               contextText = "Active";
            }
         }
         // disableTabSwitching is not consulted here: a matching Qualify tab always gets a
         // Context, and its Visibility also remains on the tab node.
         if (contextName == null || contextText == null || contextVisibility == null)
         {
            parent.AppendChild(node);
            return false;
         }

         XmlNode context = _newCustom.CreateNode(XmlNodeType.Element, "Context", "");
         XmlAttribute nameAtt = _newCustom.CreateAttribute("Name");
         nameAtt.Value = contextName;
         context.Attributes.Append(nameAtt);
         XmlAttribute i18nTextAtt = _newCustom.CreateAttribute("i18n_Text");
         i18nTextAtt.Value = contextText;
         context.Attributes.Append(i18nTextAtt);
         XmlAttribute vizAtt = _newCustom.CreateAttribute("Visibility");
         vizAtt.Value = contextVisibility;
         context.Attributes.Append(vizAtt);
         parent.AppendChild(context);
         context.AppendChild(node);
         return true;
      }

      /// <summary>
      /// Serialises the tree into _newCustom under /GAML/Tabs and writes it to filePath. Each
      /// top-level item becomes a Tab, each child of it a Group, and each command item contributes
      /// its stored node. Names come from MakeVariableName of the display text, and Mangle suffixes
      /// them when another tab, or another group anywhere in the tree, shows the same text.
      /// Afterwards the generated tabs are stripped again, so _newCustom returns to its base
      /// content.
      /// </summary>
      public void Save(string filePath)
      {
         XmlNode root = _newCustom.SelectSingleNode("/GAML/Tabs");
         string attributeText = null;
         XmlAttribute nameAtt = null, i18nTextAtt = null;
         foreach (System.Windows.Controls.TreeViewItem tab in GuiTree.Items)
         {
            // The display text goes into an attribute named Text, and Name holds its identifier
            // form; for example, "New Tab" gives Name="NewTab".
            i18nTextAtt = _newCustom.CreateAttribute("Text");
            attributeText = GetTreeItemText(tab);
            i18nTextAtt.Value = attributeText;
            nameAtt = _newCustom.CreateAttribute("Name");
            nameAtt.Value = MakeVariableName(attributeText);

            XmlNode tabNode = _newCustom.CreateNode(XmlNodeType.Element, "Tab", "");
            tabNode.Attributes.Append(nameAtt);
            tabNode.Attributes.Append(i18nTextAtt);
            // Visibility is attached before AttachWithContext, which reads it in the Qualify case,
            // and before Mangle, which only renames the Name attribute.
            AttachVisibility(tab, tabNode);
            if (!UniqueTab(tab))
            {
               // The tab node has no children yet, so only its own Name is renamed. Both
               // duplicates are renamed: two tabs labelled "Scan" become Scan0 and Scan1 when the
               // counter starts at 0 and no checker took a number in between.
               Mangle(tabNode);
            }
            AttachWithContext(tab, root, tabNode);

            foreach (System.Windows.Controls.TreeViewItem group in tab.Items)
            {
               attributeText = GetTreeItemText(group);
               i18nTextAtt = _newCustom.CreateAttribute("Text");
               i18nTextAtt.Value = attributeText;
               nameAtt = _newCustom.CreateAttribute("Name");
               nameAtt.Value = MakeVariableName(attributeText);

               XmlNode groupNode = _newCustom.CreateNode(XmlNodeType.Element, "Group", "");
               groupNode.Attributes.Append(nameAtt);
               groupNode.Attributes.Append(i18nTextAtt);
               // Only groups read from a file with a Ref keep one; groups created with New Group
               // have none.
               string reference = GetTreeItemReference(group);
               if (reference != null)
               {
                  XmlAttribute referenceAtt = _newCustom.CreateAttribute("Ref");
                  referenceAtt.Value = reference;
                  groupNode.Attributes.Append(referenceAtt);
               }
               AttachVisibility(group, groupNode);
               // Group text is compared across all tabs, so two groups with the same name in
               // different tabs are both renamed.
               if (!UniqueGroup(group))
               {
                  Mangle(groupNode);
               }
               tabNode.AppendChild(groupNode);

               foreach (CommandTreeViewItem ctvi in group.Items)
               {
                  // do not add Images in export if size is not NameOnly and image is not in node.Export
                  bool hasIconImageElem = false;
                  foreach (XmlAttribute attrib in ctvi.Node.Attributes)
                  {
                     if (attrib.Name == "Image")
                     {
                        hasIconImageElem = true;
                        break;
                     }
                  }
                  // A command shown with an icon but lacking an Image attribute gets the
                  // application's swirl image. The attribute is added to the command's own node,
                  // so it is still there on later saves.
                  if (!hasIconImageElem && ctvi.IconSize != CommandTreeViewItem.Size.NameOnly)
                  {
                     string iconPath = null;
                     if (_editingQualify)
                     {
                        iconPath = "localresource:Images/qualify_swirl.png";
                     }
                     else if (_editingStudio || _editingWrap)
                     {
                        iconPath = "localresource:Images/swirl.png";
                     }
                     if (iconPath != null)
                     {
                        XmlAttribute iconImageAtt = _newCustom.CreateAttribute("Image");
                        iconImageAtt.Value = iconPath;
                        ctvi.Node.Attributes.Append(iconImageAtt);
                     }
                  }
                  // Commands are appended in tree order, which is the order MoveSelectedItem and
                  // OnAdd maintain.
                  groupNode.AppendChild(ctvi.NodeForSave);
               }
            }
         }
         // The file is written before RemoveTabs runs. Without RemoveTabs, the next Save would
         // append a second set of tabs and checker DataSources to the same document.
         _newCustom.Save(filePath);
         RemoveTabs();
         // The counter resets, so suffixes on the next save start again at 0.
         _mangle = 0;
         HasUnsavedChanges = false;
         ChangesMade = true;
      }

      /// <summary>
      /// Lazily yields child nodes for FilterNodesByMode. The null check skips text and comment
      /// nodes, whose Attributes is null.
      /// </summary>
      public IEnumerable<XmlNode> Shim(XmlNodeList nodes)
      {
         foreach (XmlNode node in nodes)
         {
            // only nodes that carry an Availability attribute
            if (node.Attributes != null && node.Attributes["Availability"] != null)
            {
               yield return node;
            }
         }
      }

      // recursively goes through each of the nodes and removes the ones whose availability does not contain the GAML mode. Nodes with the availability of "All" are kept
      public void FilterNodesByMode(XmlNode root, string GAMLMode)
      {
         // The test is a substring match, so an Availability of "Basic,Pro" is kept for mode
         // "Pro", and "All" is kept for any mode. Nodes without Availability are never removed.
         // ToList completes the query before any removal, because removing children while
         // ChildNodes is being enumerated would disturb the enumeration.
         var nodesToRemove = Shim(root.ChildNodes).Where(r => !r.Attributes["Availability"].Value.Contains(GAMLMode) && r.Attributes["Availability"].Value != "All").ToList();
         foreach (var nt in nodesToRemove)
         {
            root.RemoveChild(nt);
         }

         // Recursion visits only the children that survived the removal above.
         foreach (XmlNode n in root.ChildNodes)
         {
            FilterNodesByMode(n, GAMLMode);
         }
      }


      /// <summary>
      /// Rebuilds GuiTree from _custom, listing plain tabs first and then tabs inside contexts. A
      /// saved layout whose tabs were wrapped in contexts is therefore listed after the plain ones,
      /// not in file order.
      /// </summary>
      private void InitializeTreeView()
      {
         GuiTree.Items.Clear();
         XmlElement root = _custom.DocumentElement;

         // remove document level licensed tabs by mode.
         if (!_usingCustom)
         {
            // Mode filtering needs the registry entry APP/UseGAMLModes to compare equal to "true"
            // and a non-empty General/RibbonMode. It removes nodes from _custom itself, so the
            // standard layout shown is the mode-specific one.
            var registry = Syrevex.Shared.Core.ComponentServices.Svc<Syrevex.Shared.Interop.Services.DataStore.IAppRegistry>.Value;
            var useGamlModes = registry.find("APP/UseGAMLModes");
            var useGamlModeSettingsCheck = !string.IsNullOrEmpty(useGamlModes) && useGamlModes.CompareTo("true") == 0;
            if (useGamlModeSettingsCheck)
            {
               CStringItem modeSetting = new CStringItem("General/RibbonMode");
               var mode = modeSetting.Value;

               if (!String.IsNullOrEmpty(mode))
               {
                  FilterNodesByMode(root, mode);
               }
            }
         }        

         // The absolute XPath searches the whole document, whichever node it is called on.
         XmlNodeList tabs = root.SelectNodes("/GAML/Tabs/Tab");
         XmlNodeList contextTabs = root.SelectNodes("/GAML/Tabs/Context/Tab");
         foreach (XmlNode tab in tabs)
         {
            VisitTab(tab, GuiTree);
         }
         foreach (XmlNode tab in contextTabs)
         {
            VisitTab(tab, GuiTree);
         }
         // Save writes i18n_ContextLabel on a Context only when tab switching is disabled.
         DisableTabSwitchingCheck.IsChecked = (_custom.SelectSingleNode("/GAML/Tabs/Context[@i18n_ContextLabel]") != null);
      }

      #region - properties
      /// <summary>
      /// Both properties refresh the buttons whenever they are assigned, even to the same value;
      /// only this class sets them.
      /// </summary>
      public bool ChangesMade
      {
         get { return _changesMade; }
         private set { _changesMade = value; UpdateButtonSensitivities(); }
      }

      public bool HasUnsavedChanges
      {
         get { return _hasUnsavedChanges; }
         private set { _hasUnsavedChanges = value; UpdateButtonSensitivities(); }
      }
      #endregion

      #region - helpers
      /// <summary>
      /// Deep-copies node into document and makes sure the copy has a Name. An existing Name is
      /// kept; otherwise Ref is used, then i18n_Text, each passed through MakeVariableName, and
      /// "Unknown" if neither exists. Example: Ref="Document/Save" with no Name gives
      /// Name="DocumentSave". The copy belongs to document but is not inserted anywhere; the caller
      /// stores it in a command item.
      /// </summary>
      private XmlNode Import(XmlDocument document, XmlNode node)
      {
         XmlNode copy = document.ImportNode(node, true);
         XmlAttribute nameAtt = null;
         foreach (XmlAttribute attrib in node.Attributes)
         {
            if (attrib.Name == "Name")
            {
               return copy; // already has a name
            }
         }
         nameAtt = document.CreateAttribute("Name");
         foreach (XmlAttribute attrib in node.Attributes)
         {
            if (attrib.Name == "Ref")
            {
               nameAtt.Value = this.MakeVariableName(attrib.Value);
               copy.Attributes.Append(nameAtt);
               return copy;
            }
         }
         foreach (XmlAttribute attrib in node.Attributes)
         {
            if (attrib.Name == "i18n_Text")
            {
               nameAtt.Value = this.MakeVariableName(attrib.Value);
               copy.Attributes.Append(nameAtt);
               return copy;
            }
         }
         nameAtt.Value = "Unknown";
         copy.Attributes.Append(nameAtt);
         return copy;
      }

      /// <summary>
      /// Walks up the visual tree, not the items collections, until it reaches the nearest
      /// TreeViewItem or the TreeView itself. A top-level tab therefore gets the TreeView back, and
      /// the helpers below use that to tell tabs, groups and commands apart.
      /// </summary>
      private System.Windows.Controls.ItemsControl GetTreeViewItemParent(System.Windows.Controls.TreeViewItem item)
      {
         System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(item);
         while (!(parent is System.Windows.Controls.TreeViewItem || parent is System.Windows.Controls.TreeView))
         {
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
         }
         return parent as System.Windows.Controls.ItemsControl;
      }

      /// <summary>
      /// True when the item's nearest container is the TreeView. A null item, or any exception from
      /// the visual-tree walk, gives false.
      /// </summary>
      private bool TreeViewItemIsTab(System.Windows.Controls.TreeViewItem item)
      {
         try
         {
            if (item == null)
            {
               return false;
            }
            System.Windows.Controls.ItemsControl parent = GetTreeViewItemParent(item);
            return parent is System.Windows.Controls.TreeView;
         }
         catch
         {
         }
         return false;
      }

      /// <summary>
      /// A group is an item whose parent item is a tab, so this takes two walks up the visual tree.
      /// </summary>
      private bool TreeViewItemIsGroup(System.Windows.Controls.TreeViewItem item)
      {
         if (item == null)
         {
            return false;
         }
         System.Windows.Controls.ItemsControl parent = GetTreeViewItemParent(item);
         return TreeViewItemIsTab(parent as System.Windows.Controls.TreeViewItem);
      }

      /// <summary>
      /// Decided by type alone: command items are CommandTreeViewItem, while tabs and groups are
      /// plain TreeViewItems.
      /// </summary>
      private bool TreeViewItemIsGroupChild(System.Windows.Controls.TreeViewItem item)
      {
         if (item == null)
         {
            return false;
         }
         return (item is CommandTreeViewItem);
      }

      /// <summary>
      /// Any item whose header text is exactly "Edit Sketch" counts. BeginEditSelectedItem blocks
      /// renaming such a tab, so its text stays fixed.
      /// </summary>
      private bool TreeViewItemIsSketchTab(System.Windows.Controls.TreeViewItem item)
      {
         if (item == null)
         {
            return false;
         }
         EditableTextBlock block = (item.Header as EditableTextBlock);
         if (block == null)
         {
            return false;
         }
         return (block.Text == "Edit Sketch");
      }

      /// <summary>
      /// Groups of the sketch tab are excluded from renaming by BeginEditSelectedItem and from
      /// phase editing by UpdateCheckBoxes.
      /// </summary>
      private bool TreeViewItemIsGroupInSketchTab(System.Windows.Controls.TreeViewItem item)
      {
         if (item == null)
         {
            return false;
         }
         System.Windows.Controls.TreeViewItem parent = GetTreeViewItemParent(item) as System.Windows.Controls.TreeViewItem;
         return (TreeViewItemIsGroup(item) && TreeViewItemIsSketchTab(parent));
      }

      private bool TreeViewItemIsUnderSketchTab(System.Windows.Controls.TreeViewItem item)
      {
         // returns false if item is a tab, otherwise recurses upwards to see if it is a parent of the Sketch tab
         if (item == null || TreeViewItemIsTab(item))
         {
            return false;
         }
         // If item is a group, we just need to see if the groupInSketchTab function returns true
         if (TreeViewItemIsGroup(item))
         {
            return TreeViewItemIsGroupInSketchTab(item);
         }

         // item is a group child. Get its parent and see if that parent is a group in the sketch tab
         System.Windows.Controls.TreeViewItem parent = GetTreeViewItemParent(item) as System.Windows.Controls.TreeViewItem;

         return TreeViewItemIsGroupInSketchTab(parent);
      }

      /// <summary>
      /// Builds a tab or group item whose header is an EditableTextBlock. The block carries the
      /// PhaseVisibility edited through the checkboxes, the Ref and Visibility strings read from
      /// the file, and an edit callback that marks the layout unsaved.
      /// </summary>
      private System.Windows.Controls.TreeViewItem CreateTreeItem(string text, PhaseVisibility phases, string reference, string visibility)
      {
         System.Windows.Controls.TreeViewItem item = new System.Windows.Controls.TreeViewItem();
         EditableTextBlock block = new EditableTextBlock();
         block.EditedEvent = new EditableTextBlock.OnEditedEvent(this.OnTreeItemEdited);
         block.Text = text;
         block.Metadata = phases;
         block.Reference = reference;
         block.VisibilityString = visibility;
         item.Header = block;
         return item;
      }

      /// <summary>
      /// Asks the IGAMLUtils service for the image. A null reference is turned into an exception so
      /// that it, like any failure of the lookup, falls through to the swirl icon.
      /// </summary>
      private System.Windows.Media.ImageSource GetImageSource(string reference)
      {
         var gamlUtils = Syrevex.Shared.Core.ComponentServices.Svc<Syrevex.Shared.UI.WPF.GAMLInterfaces.IGAMLUtils>.Value;
         try
         {
            if (reference == null)
               throw new NullReferenceException();

            return gamlUtils.GetImage(reference, null);
         }
         catch
         {
         }

         return _swirl;
      }

      /// <summary>
      /// Finds the node's Image attribute and resolves it through GetImageSource. A null node or a
      /// missing attribute yields the swirl.
      /// </summary>
      private System.Windows.Media.ImageSource GetImage(XmlNode node)
      {
         string reference = null;
         if (node != null)
         {
            foreach (XmlAttribute attrib in node.Attributes)
            {
               if (attrib.Name == "Image")
               {
                  reference = attrib.Value;
                  break;
               }
            }
         }
         if (reference != null)
         {
            return GetImageSource(reference);
         }
         return _swirl;
      }

      /// <summary>
      /// Command items have a StackPanel header whose second child is the text block; the first is
      /// the icon, as built by CreateTreeViewCommand. Tabs and groups use the block itself as the
      /// header. Returns null when no block is found.
      /// </summary>
      private static string GetTreeItemText(System.Windows.Controls.TreeViewItem item)
      {
         EditableTextBlock block = null;
         CommandTreeViewItem ctvi = item as CommandTreeViewItem;
         if (ctvi != null)
         {
            System.Windows.Controls.StackPanel panel = (ctvi.Header as System.Windows.Controls.StackPanel);
            block = panel.Children[1] as EditableTextBlock;
         }
         else
         {
            block = item.Header as EditableTextBlock;
         }
         if (block == null)
         {
            return null;
         }
         return block.Text;
      }

      /// <summary>
      /// Command items return null here because their header is a StackPanel, not an
      /// EditableTextBlock.
      /// </summary>
      private static string GetTreeItemReference(System.Windows.Controls.TreeViewItem item)
      {
         EditableTextBlock block = item.Header as EditableTextBlock;
         if (block != null)
         {
            return block.Reference;
         }
         return null;
      }

      private static string GetTreeItemVisibilityString(System.Windows.Controls.TreeViewItem item)
      {
         EditableTextBlock block = item.Header as EditableTextBlock;
         if (block != null)
         {
            return block.VisibilityString;
         }
         return null;
      }

      /// <summary>
      /// Maps IconSize to a string. NameOnly, any unlisted value and non-command items all give
      /// null.
      /// </summary>
      private static string GetTreeItemSize(System.Windows.Controls.TreeViewItem item)
      {
         CommandTreeViewItem ctvi = item as CommandTreeViewItem;
         if (ctvi == null)
         {
            return null;
         }
         switch (ctvi.IconSize)
         {
            case CommandTreeViewItem.Size.Large: return "Large";
            case CommandTreeViewItem.Size.Small: return "Small";
            case CommandTreeViewItem.Size.NameOnly: return null;
            case CommandTreeViewItem.Size.ImageOnly: return "ImageOnly";
         }
         return null;
      }

      /// <summary>
      /// Appends the counter in hexadecimal to the node's Name, or sets Name to "a" plus the
      /// counter when there is none. It then does the same for every non-comment child, so nested
      /// elements get distinct names too. Each renamed node uses one counter value: with the
      /// counter at 0x0F, a Button named "Open" becomes "OpenF" and its first child named "Recent"
      /// becomes "Recent10".
      /// </summary>
      private void Mangle(XmlNode node)
      {
         string newName = null;
         foreach (XmlAttribute att in node.Attributes)
         {
            if (att.Name == "Name")
            {
               newName = att.Value + _mangle.ToString("X");
               _mangle++;
            }
         }
         if (newName == null)
         {
            newName = "a" + _mangle.ToString("X");
            _mangle++;
         }
         // The first loop only computes the new name; this loop writes it, and if the node had no
         // Name attribute one is appended.
         bool named = false;
         foreach (XmlAttribute att in node.Attributes)
         {
            if (att.Name == "Name")
            {
               att.Value = newName;
               named = true;
            }
         }
         if (!named)
         {
            XmlDocument doc = node.OwnerDocument;
            XmlAttribute att = doc.CreateAttribute("Name");
            att.Value = newName;
            node.Attributes.Append(att);
         }
         foreach (XmlNode child in node.ChildNodes)
         {
            if (child.NodeType != XmlNodeType.Comment)
            {
               Mangle(child);
            }
         }
      }

      /// <summary>
      /// Tells whether the node's Name is free among the commands already in the tree, checking
      /// each command node's Name and the Names of its direct children. CreateTreeViewCommand calls
      /// this before its item is added, so a node never matches itself. A null node or one without
      /// attributes counts as not unique and gets mangled.
      /// </summary>
      private bool Unique(XmlNode node)
      {
         if (node == null)
         {
            return false;
         }
         if (node.Attributes == null)
         {
            return false;
         }
         string key = "";
         foreach (XmlAttribute att in node.Attributes)
         {
            if (att.Name == "Name")
            {
               key = att.Value;
               break;
            }
         }
         foreach (System.Windows.Controls.TreeViewItem tab in this.GuiTree.Items)
         {
            foreach (System.Windows.Controls.TreeViewItem group in tab.Items)
            {
               foreach (CommandTreeViewItem command in group.Items)
               {
                  foreach (XmlAttribute att in command.Node.Attributes)
                  {
                     if (att.Name == "Name" && att.Value == key)
                     {
                        return false;
                     }
                  }
                  if (command.Node.ChildNodes != null)
                  {
                     foreach (XmlNode childNode in command.Node.ChildNodes)
                     {
                        if (childNode.Attributes != null)
                        {
                           foreach (XmlAttribute att in childNode.Attributes)
                           {
                              if (att.Name == "Name" && att.Value == key)
                              {
                                 return false;
                              }
                           }
                        }
                     }
                  }
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Compares the header text, case-sensitively, with every other top-level item. A tab without
      /// an EditableTextBlock header counts as a duplicate.
      /// </summary>
      private bool UniqueTab(System.Windows.Controls.TreeViewItem tab)
      {
         EditableTextBlock block = (tab.Header as EditableTextBlock);
         if (block == null)
         {
            return false;
         }
         string text = block.Text;
         foreach (System.Windows.Controls.TreeViewItem item in GuiTree.Items)
         {
            if (item != tab)
            {
               block = (item.Header as EditableTextBlock);
               if (block != null)
               {
                  if (block.Text == text)
                  {
                     return false;
                  }
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Checks the group's text against every other second-level item in all tabs, not only within
      /// its own tab.
      /// </summary>
      private bool UniqueGroup(System.Windows.Controls.TreeViewItem group)
      {
         EditableTextBlock block = (group.Header as EditableTextBlock);
         if (block == null)
         {
            return false;
         }
         string text = block.Text;
         foreach (System.Windows.Controls.TreeViewItem tab in GuiTree.Items)
         {
            foreach (System.Windows.Controls.TreeViewItem item in tab.Items)
            {
               if (item != group)
               {
                  block = (item.Header as EditableTextBlock);
                  if (block != null)
                  {
                     if (block.Text == text)
                     {
                        return false;
                     }
                  }
               }
            }
         }
         return true;
      }


      /// <summary>
      /// Adds a tab item for a licensed tab node and visits only its Group children; anything else
      /// under a tab is skipped. Unlicensed tabs never enter the tree, and since Save writes only
      /// the tree, they are missing from the next saved file.
      /// </summary>
      private void VisitTab(XmlNode node, System.Windows.Controls.TreeView parent)
      {
         if (GAMLUtilities.LicenseAvailable(node))
         {
            string text = GAMLUtilities.GetText(node, true, true);
            PhaseVisibility phases = GAMLUtilities.GetPhaseVisibility(node);
            string reference = null;
            GAMLUtilities.FindAttributeValue(node, "Ref", ref reference);
            System.Windows.Controls.TreeViewItem item = this.CreateTreeItem(text, phases, reference, null);
            // Added before its groups, so Unique sees the commands already read in this tab.
            parent.Items.Add(item);
            foreach (XmlNode child in node.ChildNodes)
            {
               string name = child.Name;
               if (name == "Group")
               {
                  VisitGroup(child, item);
               }
               else
               {
                  // No other child allowed
               }
            }
         }
      }

      /// <summary>
      /// Adds a group item that keeps its Ref and Visibility strings, then adds a command item for
      /// each Menu, ButtonGroup, Button, Toggle or CheckBox child. VisitLayout flattens commands
      /// inside a Layout into the group, so the Layout element itself is not kept.
      /// </summary>
      private void VisitGroup(XmlNode node, System.Windows.Controls.TreeViewItem parent)
      {
         string text = GAMLUtilities.GetText(node, true, true);
         PhaseVisibility phases = GAMLUtilities.GetPhaseVisibility(node);
         string reference = null;
         GAMLUtilities.FindAttributeValue(node, "Ref", ref reference);
         string visibility = null;
         GAMLUtilities.FindAttributeValue(node, "Visibility", ref visibility);
         System.Windows.Controls.TreeViewItem item = this.CreateTreeItem(text, phases, reference, visibility);
         parent.Items.Add(item);
         foreach (XmlNode child in node.ChildNodes)
         {
            string name = child.Name;
            if (name == "Menu" || name == "ButtonGroup" || name == "Button" || name == "Toggle" || name == "CheckBox")
            {
               Visit(child, item);
            }
            else if (name == "Layout")
            {
               this.VisitLayout(child, item);
            }
            else
            {
               // No other child allowed
            }
         }
      }

      /// <summary>
      /// Only direct children of the Layout are visited; a Layout nested inside a Layout, or any
      /// other element, is skipped.
      /// </summary>
      private void VisitLayout(XmlNode node, System.Windows.Controls.TreeViewItem parent)
      {
         foreach (XmlNode child in node.ChildNodes)
         {
            string name = child.Name;
            if (name == "Menu" || name == "ButtonGroup" || name == "Button" || name == "Toggle" || name == "CheckBox")
            {
               Visit(child, parent);
            }
            else if (name == "ButtonGroup")
            {
               Visit(child, parent);
            }
            else if (name == "Button")
            {
               Visit(child, parent);
            }
            else if (name == "Toggle")
            {
               Visit(child, parent);
            }
            else
            {
               // No other child allowed
            }
         }
      }

      /// <summary>
      /// Commands read from _custom are copied into _newCustom first, so the node Save later
      /// appends belongs to the document being saved.
      /// </summary>
      private void Visit(XmlNode node, System.Windows.Controls.TreeViewItem parent)
      {
         XmlNode copy = Import(_newCustom, node);
         CommandTreeViewItem commandTreeViewItem = CreateTreeViewCommand(copy);
         parent.Items.Add(commandTreeViewItem);
      }


      /// <summary>
      /// Builds a command item whose header holds a 16x16 icon and then an EditableTextBlock, in
      /// that order. GetTreeItemText and OnNewScriptCmd reach the text through Children[1].
      /// </summary>
      private CommandTreeViewItem CreateTreeViewCommand(XmlNode node)
      {
         string text = "";
         // A Menu without i18n_Text takes the text of its first child node, or stays empty when it
         // has none.
         if (node.Name == "Menu")
         {
            if (!GAMLUtilities.FindAttributeValue(node, "i18n_Text", ref text))
            {
               if (node.ChildNodes.Count > 0)
               {
                  text = GAMLUtilities.GetText(node.ChildNodes[0], true, true);
               }
            }
            else
            {
               text = GAMLUtilities.GetText(node, false, true);
            }
         }
         else
         {
            text = GAMLUtilities.GetText(node, false, true);
         }
         System.Windows.Media.ImageSource image = GAMLUtilities.GetImage(node);
         CommandTreeViewItem.Size size = GAMLUtilities.GetIconSize(node);

         CommandTreeViewItem commandTreeViewItem = new CommandTreeViewItem();

         System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel();
         stackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;

         System.Windows.Controls.Image cmdImage = new System.Windows.Controls.Image();
         cmdImage.Width = 16;
         cmdImage.Height = 16;
         if (image == null)
         {
            // The swirl fills the icon slot whenever GAMLUtilities.GetImage returns null.
            image = this._swirl;
         }
         cmdImage.Source = image;
         stackPanel.Children.Add(cmdImage);

         EditableTextBlock block = new EditableTextBlock();
         block.Text = text;
         stackPanel.Children.Add(block);

         commandTreeViewItem.Header = stackPanel;
         commandTreeViewItem.IconSize = size;

         // A command node is renamed only when its Name is already in the tree, so repeated copies
         // of the same command get distinct Names and a script button keeps its RefName.
         if (!this.Unique(node))
         {
            this.Mangle(node);
         }
         // The item keeps the node itself, so later script-command edits change this node
         // directly.
         commandTreeViewItem.Node = node;
         return commandTreeViewItem;
      }

      private void OnTreeItemEdited()
      {
         this.HasUnsavedChanges = true;
         this.UpdateButtonSensitivities();
      }

      /// <summary>
      /// Shows the commands of the tab picked in the combo. The untranslated name is tried against
      /// CustomizerName and then i18n_Text, each for plain tabs before context tabs. The first tab
      /// found in _original supplies the CustomCommandList; if nothing matches, the list is left as
      /// it was.
      /// </summary>
      private void OnComboSelectionChanged(object sender, System.Windows.RoutedEventArgs e)
      {
         int index = this.TabCombo.SelectedIndex;

         string name = this._untranslatedComboList[index];
         string[] xpaths =
         {
            "/GAML/Tabs/Tab[@CustomizerName='",
            "/GAML/Tabs/Context/Tab[@CustomizerName='",
            "/GAML/Tabs/Tab[@i18n_Text='",
            "/GAML/Tabs/Context/Tab[@i18n_Text='",
         };
         CustomCommandList list = null;
         foreach (string pathRoot in xpaths)
         {
            XmlNode tab = _original.SelectSingleNode(pathRoot + name + "']");
            if (tab != null)
            {
               list = new CustomCommandList(tab, true);
               break;
            }
         }
         if (list == null)
         {
            return;
         }

         // Commands without an image get the swirl so every row shows an icon.
         foreach (CustomCommandItem item in list)
         {
            if (item.Image == null)
            {
               item.Image = this._swirl;
            }
         }
         this.CommandList.ItemsSource = list;
         this.CommandList.Items.Refresh();
         if (this.CommandList.Items.Count > 0)
         {
            this.CommandList.ScrollIntoView(CommandList.Items[0]);
         }
      }

      /// <summary>
      /// Adds a copy of the palette's selected command to the tree. With a group selected, the copy
      /// goes to the end of that group; with a command selected, it is inserted right after it in
      /// the same group. Each add imports a fresh copy, so adding the same command twice gives two
      /// nodes, and Mangle renames the second.
      /// </summary>
      private void OnAdd(object sender, System.Windows.RoutedEventArgs e)
      {
         CustomCommandItem item = this.CommandList.SelectedItem as CustomCommandItem;
         if (item == null)
         {
            return;
         }
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         if (TreeViewItemIsGroup(selectedItem))
         {
            selectedItem.IsExpanded = true;
            XmlNode copy = Import(_newCustom, item.Node);
            CommandTreeViewItem commandTreeViewItem = CreateTreeViewCommand(copy);
            selectedItem.Items.Add(commandTreeViewItem);

            GuiTree.Focus();
            commandTreeViewItem.IsSelected = true;
            commandTreeViewItem.BringIntoView();
         }
         else if (TreeViewItemIsGroupChild(selectedItem))
         {
            var group = this.GetTreeViewItemParent(selectedItem) as System.Windows.Controls.TreeViewItem;
            group.IsExpanded = true;
            XmlNode copy = Import(_newCustom, item.Node);
            CommandTreeViewItem commandTreeViewItem = CreateTreeViewCommand(copy);
            int index = group.Items.IndexOf(selectedItem) + 1;
            group.Items.Insert(index, commandTreeViewItem);

            GuiTree.Focus();
            commandTreeViewItem.IsSelected = true;
            commandTreeViewItem.BringIntoView();
         }
         this.HasUnsavedChanges = true;
      }

      /// <summary>
      /// Moves the selected item one place among its siblings only. A direction below 0 moves up
      /// and anything else moves down; the first or last item stays put. Example: siblings A, B, C
      /// with B moving down: B is removed, leaving A, C, and is inserted at index 2, giving A, C,
      /// B.
      /// </summary>
      private void MoveSelectedItem(int direction)
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         if (selectedItem != null)
         {
            System.Windows.Controls.TreeViewItem parent = (this.GetTreeViewItemParent(selectedItem) as System.Windows.Controls.TreeViewItem);
            System.Windows.Controls.ItemCollection parentItems = null;

            // A null parent item means the selection is a top-level tab, whose siblings are
            // GuiTree.Items.
            if (parent == null)
            {
               parentItems = GuiTree.Items;
            }
            else
            {
               parentItems = parent.Items;
               parent.IsExpanded = true;
            }
            int index = parentItems.IndexOf(selectedItem);

            if (direction < 0 && index > 0)
            {
               parentItems.Remove(selectedItem);
               parentItems.Insert(index - 1, selectedItem);

               GuiTree.Focus();
               selectedItem.IsSelected = true;
               this.HasUnsavedChanges = true;
            }
            else if (direction >= 0 && index < parentItems.Count - 1)
            {
               parentItems.Remove(selectedItem);
               parentItems.Insert(index + 1, selectedItem);

               GuiTree.Focus();
               selectedItem.IsSelected = true;
               this.HasUnsavedChanges = true;
            }
         }
      }

      private void OnUp(object sender, System.Windows.RoutedEventArgs e)
      {
         MoveSelectedItem(-1);
      }

      /// <summary>
      /// Removes the selected item and selects the sibling now at the same index, or the previous
      /// one when the last was removed: deleting index 2 of three leaves two items and selects
      /// index 1. If a group or command was the only child, its parent is selected instead.
      /// </summary>
      private void OnDelete(object sender, System.Windows.RoutedEventArgs e)
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         if (selectedItem != null)
         {
            System.Windows.Controls.ItemsControl parent = this.GetTreeViewItemParent(selectedItem);
            if (parent is System.Windows.Controls.TreeView)
            {
               System.Windows.Controls.TreeView view = parent as System.Windows.Controls.TreeView;
               int index = view.Items.IndexOf(selectedItem);
               view.Items.Remove(selectedItem);
               if (view.Items.Count > 0)
               {
                  if (index >= view.Items.Count)
                  {
                     index--;
                  }
                  System.Windows.Controls.TreeViewItem item = (view.Items[index] as System.Windows.Controls.TreeViewItem);
                  item.IsSelected = true;
               }
               GuiTree.Focus();
            }
            else if (parent is System.Windows.Controls.TreeViewItem)
            {
               System.Windows.Controls.TreeViewItem view = parent as System.Windows.Controls.TreeViewItem;
               int index = view.Items.IndexOf(selectedItem);
               view.Items.Remove(selectedItem);
               if (view.Items.Count > 0)
               {
                  if (index >= view.Items.Count)
                  {
                     index--;
                  }
                  System.Windows.Controls.TreeViewItem item = (view.Items[index] as System.Windows.Controls.TreeViewItem);
                  item.IsSelected = true;
               }
               else
               {
                  view.IsSelected = true;
               }
               GuiTree.Focus();
            }
            this.HasUnsavedChanges = true;
            // A deleted command also takes its script-command DataSources out of _newCustom. The
            // lookup uses the node's Name, so it still works after the item has left the tree.
            if (selectedItem is CommandTreeViewItem)
            {
               RemoveScriptCommandData(selectedItem);
            }
         }
      }

      private void OnDown(object sender, System.Windows.RoutedEventArgs e)
      {
         MoveSelectedItem(1);
      }

      /// <summary>
      /// Appends a tab visible in all phases at the end of the tree and opens its name for editing.
      /// </summary>
      private void OnNewTab(object sender, System.Windows.RoutedEventArgs e)
      {
         System.Windows.Controls.TreeViewItem item = this.CreateTreeItem(I18n.Value("New Tab"), new PhaseVisibility("All"), null, null);

         this.GuiTree.Focus();
         item.IsSelected = true;
         this.GuiTree.Items.Add(item);
         item.BringIntoView();
         EditableTextBlock block = (item.Header as EditableTextBlock);
         block.IsInEditMode = true;
         this.HasUnsavedChanges = true;
      }

      /// <summary>
      /// Adds a group visible in all phases at the end of tab and opens its name for editing. It
      /// returns false without adding anything unless tab is a top-level item.
      /// </summary>
      private bool AttachNewGroup(System.Windows.Controls.TreeViewItem tab)
      {
         if (tab != null)
         {
            if (this.GetTreeViewItemParent(tab) is System.Windows.Controls.TreeView)
            {
               System.Windows.Controls.TreeViewItem item = this.CreateTreeItem(I18n.Value("New Group"), new PhaseVisibility("All"), null, null);
               this.GuiTree.Focus();
               item.IsSelected = true;
               tab.Items.Add(item);
               tab.IsExpanded = true;
               item.BringIntoView();
               EditableTextBlock block = (item.Header as EditableTextBlock);
               block.IsInEditMode = true;
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Finds the tab that holds the selection: a command's grandparent, a tab itself, or a
      /// group's parent. The new group always goes into that tab.
      /// </summary>
      private void OnNewGroup(object sender, System.Windows.RoutedEventArgs e)
      {
         var selected = this.GuiTree.SelectedItem;
         if (selected != null)
         {
            if (selected is CommandTreeViewItem)
            {
               System.Windows.Controls.TreeViewItem item = selected as System.Windows.Controls.TreeViewItem;
               System.Windows.Controls.TreeViewItem parent = (this.GetTreeViewItemParent(item) as System.Windows.Controls.TreeViewItem);
               System.Windows.Controls.TreeViewItem grandParent = (this.GetTreeViewItemParent(parent) as System.Windows.Controls.TreeViewItem);
               this.AttachNewGroup(grandParent);
            }
            else if (selected is System.Windows.Controls.TreeViewItem)
            {
               System.Windows.Controls.TreeViewItem item = selected as System.Windows.Controls.TreeViewItem;
               System.Windows.Controls.ItemsControl parent = this.GetTreeViewItemParent(item);
               System.Windows.Controls.TreeView tv = parent as System.Windows.Controls.TreeView;
               if (tv != null)
               {
                  this.AttachNewGroup(item);
               }
               else
               {
                  System.Windows.Controls.TreeViewItem ti = parent as System.Windows.Controls.TreeViewItem;
                  this.AttachNewGroup(ti);
               }
            }
            this.HasUnsavedChanges = true;
         }
      }


      /// <summary>
      /// XmlAttributeCollection.Append replaces an attribute of the same name, so calling this on
      /// an existing node overwrites instead of duplicating. OnNewScriptCmd relies on this when it
      /// edits a button.
      /// </summary>
      private void CreateAttribute(XmlDocument doc, string name, string innerText, XmlNode node)
      {
         XmlAttribute att = doc.CreateAttribute(name);
         att.InnerText = innerText;
         node.Attributes.Append(att);
      }

      /// <summary>
      /// Script command DataSources are found by a Custom attribute equal to the button's Name,
      /// which CreateTreeViewCommand leaves as the RefName written at creation.
      /// </summary>
      private XmlNodeList GetAssociatedDataSourceNodes(CommandTreeViewItem ctvi)
      {
         // retrieves the nodes for the datasources and other elements considered part of the script command.  Currently searches by commandname attrib, could
         // be modified to iterate over the data source names in the Button node and look for those datasources.

         XmlNode buttonNode = ctvi.Node;
         // With no node or no Name attribute there is nothing to match, and null is returned.
         if (buttonNode != null && buttonNode.Attributes["Name"] != null)
         {
            string dataSourceXPath = "/GAML/Tabs/DataSource[@Custom='" + buttonNode.Attributes["Name"].InnerText + "']";
            XmlNodeList dataSources = _newCustom.SelectNodes(dataSourceXPath);
            return dataSources;
         }
         return null;
      }

      /// <summary>
      /// Each matching DataSource is a direct child of /GAML/Tabs, because OnNewScriptCmd inserts
      /// them there.
      /// </summary>
      private void RemoveScriptCommandData(System.Windows.Controls.TreeViewItem item)
      {
         // removes the datasources used for enabling and disabling.
         CommandTreeViewItem ctvi = item as CommandTreeViewItem;
         XmlNodeList associatedDSNodes = GetAssociatedDataSourceNodes(ctvi);
         if (associatedDSNodes != null && associatedDSNodes.Count > 0)
         {
            XmlNode tabsNode = _newCustom.SelectSingleNode("/GAML/Tabs");
            foreach (XmlNode node in associatedDSNodes)
            {
               tabsNode.RemoveChild(node);
            }
         }
      }

      /// <summary>
      /// Creates a script command, or edits the selected one. For a selected command, its
      /// DataSources are read back into the dialog by Key suffix: ScriptCmd gives the file and
      /// reference name, PhaseSens gives the phase list, and the mere presence of CmdSens or
      /// MacroSens sets AvailableInCommand or AvaialableRecordingMacro to false. On OK, the whole
      /// DataSource set is rebuilt from the dialog values.
      /// </summary>
      private void OnNewScriptCmd(object sender, System.Windows.RoutedEventArgs e)
      {
         ScriptCommandDialog dlg = new ScriptCommandDialog();
         bool editingExisting = false;
         CommandTreeViewItem item = this.GuiTree.SelectedItem as CommandTreeViewItem;
         if (item != null)
         {
            editingExisting = true;

            // parse the info and populate the dialog.
            string refName = "";
            string fileName = "";
            string phases = "";
            bool commandAvail = true;
            bool macroAvail = true;

            XmlNodeList assocDSNodes = GetAssociatedDataSourceNodes(item);
            foreach (XmlNode node in assocDSNodes)
            {
               string keyname = node.Attributes["Key"].InnerText;
               if (keyname.EndsWith("ScriptCmd"))
               {
                  fileName = node.Attributes["ScriptFile"].InnerText;
                  refName = node.Attributes["Ref"].InnerText;
               }
               else if (keyname.EndsWith("PhaseSens"))
               {
                  phases = node.Attributes["PhaseNames"].InnerText;
               }
               else if (keyname.EndsWith("CmdSens"))
               {
                  commandAvail = false;
               }
               else if (keyname.EndsWith("MacroSens"))
               {
                  macroAvail = false;
               }
            }

            dlg.RefName = refName;
            dlg.AvaialableRecordingMacro = macroAvail;
            dlg.AvailableInCommand = commandAvail;
            dlg.FileName = fileName;
            dlg.Phases = phases;
            dlg.CommandText = item.Node.Attributes["i18n_Text"].InnerText;
         }
         dlg.ShowDialog();

         //if dialog okay is pressed, add those parameters to the custom.xml document.
         if (dlg.DialogResult.HasValue && dlg.DialogResult.Value)
         {
            // The old DataSources are removed first, so a changed reference name or a dropped
            // condition leaves nothing stale behind.
            if (editingExisting)
            {
               RemoveScriptCommandData(item);
            }

            // create the script command node.
            XmlNode ScriptCmdDS = _newCustom.CreateNode(XmlNodeType.Element, "DataSource", "");
            // Custom holds the reference name on every DataSource of this command, and
            // GetAssociatedDataSourceNodes finds them again through it.
            CreateAttribute(_newCustom, "Key", dlg.RefName + "ScriptCmd", ScriptCmdDS);
            CreateAttribute(_newCustom, "Type", "Syrevex.Apps.Generic.CommonResources.ScriptCommand", ScriptCmdDS);
            CreateAttribute(_newCustom, "ScriptFile", dlg.FileName, ScriptCmdDS);
            CreateAttribute(_newCustom, "Ref", dlg.RefName, ScriptCmdDS);
            CreateAttribute(_newCustom, "Custom", dlg.RefName, ScriptCmdDS);

            XmlNode tabsNode = _newCustom.SelectSingleNode("/GAML/Tabs");
            // The command DataSource becomes the first child of /GAML/Tabs, and each condition
            // below is inserted before it.
            tabsNode.InsertBefore(ScriptCmdDS, tabsNode.FirstChild);

            // create a partial phase sensitivity list.  this gets turned into an anddatasource

            List<XmlNode> dataSources = new List<XmlNode>();
            // topLevelViz runs parallel to dataSources: entry i is the property suffix used to
            // read DataSource i. The phase checker uses .Value, and the two BoolDsItem sources use
            // .NotValue.
            List<string> topLevelViz = new List<string>();
            if (dlg.Phases.Length > 0)
            {
               dataSources.Add(_newCustom.CreateNode(XmlNodeType.Element, "DataSource", ""));
               // multiphasechecker.
               topLevelViz.Add(".Value");
               int curDS = dataSources.Count - 1;
               string keyname = dlg.RefName + "PhaseSens";
               CreateAttribute(_newCustom, "Key", keyname, dataSources[curDS]);
               CreateAttribute(_newCustom, "Type", typeof(Syrevex.Apps.Generic.ADPUtils.MultiPhaseChecker).FullName, dataSources[curDS]);
               CreateAttribute(_newCustom, "PhaseNames", dlg.Phases, dataSources[curDS]);
               CreateAttribute(_newCustom, "Custom", dlg.RefName, dataSources[curDS]);
               tabsNode.InsertBefore(dataSources[curDS], ScriptCmdDS);
            }

            if (dlg.AvailableInCommand == false)
            {
               dataSources.Add(_newCustom.CreateNode(XmlNodeType.Element, "DataSource", ""));
               // command sensitivity check
               topLevelViz.Add(".NotValue");
               int curDS = dataSources.Count - 1;
               CreateAttribute(_newCustom, "Key", dlg.RefName + "CmdSens", dataSources[curDS]);
               CreateAttribute(_newCustom, "Type", typeof(Syrevex.Apps.Generic.ADPUtils.BoolDsItem).FullName, dataSources[curDS]);
               CreateAttribute(_newCustom, "Ref", "Document/InCommand", dataSources[curDS]);
               CreateAttribute(_newCustom, "Custom", dlg.RefName, dataSources[curDS]);
               tabsNode.InsertBefore(dataSources[curDS], ScriptCmdDS);
            }
            if (dlg.AvaialableRecordingMacro == false)
            {
               // macro recording check
               dataSources.Add(_newCustom.CreateNode(XmlNodeType.Element, "DataSource", ""));
               topLevelViz.Add(".NotValue");
               int curDS = dataSources.Count - 1;
               CreateAttribute(_newCustom, "Key", dlg.RefName + "MacroSens", dataSources[curDS]);
               CreateAttribute(_newCustom, "Type", typeof(Syrevex.Apps.Generic.ADPUtils.BoolDsItem).FullName, dataSources[curDS]);
               CreateAttribute(_newCustom, "Ref", "Document/MacroRecording", dataSources[curDS]);
               CreateAttribute(_newCustom, "Custom", dlg.RefName, dataSources[curDS]);
               tabsNode.InsertBefore(dataSources[curDS], ScriptCmdDS);
            }

            // select which node the sensitivity should point at
            XmlNode topLevelNode = null;
            string topLevelSensitivity = null;
            // A single condition is used directly. InsertAfter moves that already-inserted node to
            // just after the command DataSource, and the button reads it with its own suffix.
            if (dataSources.Count == 1)
            {
               topLevelNode = dataSources[0];
               topLevelSensitivity = topLevelViz[0];
               tabsNode.InsertAfter(topLevelNode, ScriptCmdDS);
            }
            else if (dataSources.Count > 0)
            {
               topLevelNode = _newCustom.CreateNode(XmlNodeType.Element, "DataSource", "");
               CreateAttribute(_newCustom, "Key", dlg.RefName + "AndSens", topLevelNode);
               CreateAttribute(_newCustom, "Type", "Syrevex.Apps.Generic.ADPUtils.AndDataSource", topLevelNode);
               CreateAttribute(_newCustom, "Custom", dlg.RefName, topLevelNode);
               for (int i = 0; i < dataSources.Count; ++i)
               {
                  string itemName = "Item" + (i + 1).ToString();
                  string itemValue = "@" + dataSources[i].Attributes["Key"].InnerText + topLevelViz[i];
                  CreateAttribute(_newCustom, itemName, itemValue, topLevelNode);
               }
               topLevelSensitivity = ".Value";
               tabsNode.InsertAfter(topLevelNode, ScriptCmdDS);
            }

            // create the button node to call it.
            XmlNode buttonNode;
            // Editing keeps the existing node, so attributes such as Image survive while Name,
            // Clicked and i18n_Text are overwritten.
            if (editingExisting)
            {
               buttonNode = item.Node;
            }
            else
            {
               buttonNode = _newCustom.CreateElement("Button");
            }
            // Name equals RefName, matching the Custom value on the DataSources, and Clicked calls
            // Execute on the command DataSource.
            CreateAttribute(_newCustom, "Name", dlg.RefName, buttonNode);
            CreateAttribute(_newCustom, "Clicked", "@" + dlg.RefName + "ScriptCmd.Execute", buttonNode);
            CreateAttribute(_newCustom, "i18n_Text", dlg.CommandText, buttonNode);
            if (topLevelNode != null)
            {
               CreateAttribute(_newCustom, "Sensitivity", "@" + topLevelNode.Attributes["Key"].InnerText + topLevelSensitivity, buttonNode);
            }
            else
            {
               // No condition is left, so an edited button drops its old Sensitivity.
               buttonNode.Attributes.RemoveNamedItem("Sensitivity");
            }

            // A new button goes to the end of the selected group, or to the end of the selected
            // command's group. Unlike OnAdd, it is not placed right after the selected command.
            if (!editingExisting)
            {
               // attach the button node.
               System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
               if (TreeViewItemIsGroup(selectedItem))
               {
                  selectedItem.IsExpanded = true;
                  CommandTreeViewItem commandTreeViewItem = this.CreateTreeViewCommand(buttonNode);
                  selectedItem.Items.Add(commandTreeViewItem);

                  this.GuiTree.Focus();
                  commandTreeViewItem.IsSelected = true;
                  commandTreeViewItem.BringIntoView();
               }
               else if (TreeViewItemIsGroupChild(selectedItem))
               {
                  var group = this.GetTreeViewItemParent(selectedItem) as System.Windows.Controls.TreeViewItem;
                  group.IsExpanded = true;
                  CommandTreeViewItem commandTreeViewItem = this.CreateTreeViewCommand(buttonNode);
                  group.Items.Add(commandTreeViewItem);

                  this.GuiTree.Focus();
                  commandTreeViewItem.IsSelected = true;
                  commandTreeViewItem.BringIntoView();
               }

            }
            else
            {
               // The tree label shows the new Command Text too.
               ((item.Header as System.Windows.Controls.StackPanel).Children[1] as EditableTextBlock).Text = dlg.CommandText;
            }

            this.HasUnsavedChanges = true;
         }
      }


      /// <summary>
      /// Discards the current tree and reloads the standard GAML into both _custom and _newCustom.
      /// With _usingCustom false, mode filtering applies again. The result counts as unsaved until
      /// Save writes it.
      /// </summary>
      public void SetDefault()
      {
         _custom = new XmlDocument();
         _usingCustom = false;
         _custom.Load(_gamlPath);
         _newCustom = new XmlDocument();
         _newCustom.Load(_gamlPath);
         RemoveTabs();
         InitializeTreeView();
         this.HasUnsavedChanges = true;
      }

      private void OnDefault(object sender, System.Windows.RoutedEventArgs e)
      {
         SetDefault();
      }

      /// <summary>
      /// Reloads the custom file when it exists, otherwise the standard one, discarding edits made
      /// since. The tree is rebuilt and marked unsaved.
      /// </summary>
      private void OnRestore(object sender, System.Windows.RoutedEventArgs e)
      {
         string toLoad = _gamlPath;
         _usingCustom = false;
         if (File.Exists(_customGamlPath))
         {
            toLoad = _customGamlPath;
            _usingCustom = true;
         }
         _custom = new XmlDocument();
         _custom.Load(toLoad);
         _newCustom = new XmlDocument();
         _newCustom.Load(toLoad);
         RemoveTabs();
         InitializeTreeView();
         this.HasUnsavedChanges = true;
      }

      /// <summary>
      /// Starts renaming the selected tab or group. The Edit Sketch tab and its groups are
      /// excluded, which keeps the fixed text the sketch checks depend on. Command items have a
      /// StackPanel header, so they are never put into edit mode here.
      /// </summary>
      private void BeginEditSelectedItem()
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         if (TreeViewItemIsSketchTab(selectedItem) || TreeViewItemIsGroupInSketchTab(selectedItem))
         {
            return;
         }
         if (selectedItem != null)
         {
            EditableTextBlock block = (selectedItem.Header as EditableTextBlock);
            if (block != null)
            {
               block.IsInEditMode = true;
            }
         }
      }

      private void OnCommandListSelectionChanged(object sender, System.Windows.RoutedEventArgs e)
      {
         this.UpdateButtonSensitivities();
      }

      /// <summary>
      /// Enter in the command list adds the selected command, just as the Add button does.
      /// </summary>
      private void OnListKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
      {
         // Key.Enter is the same key as Key.Return.
         if (e.Key == System.Windows.Input.Key.Return)
         {
            this.OnAdd(null, null);
         }
      }

      private void OnTreeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
      {
         if (e.Key == System.Windows.Input.Key.F2)
         {
            BeginEditSelectedItem();
         }
      }

      private void OnTreePreviewMouseDoubleClick(object sender, System.Windows.Input.MouseEventArgs e)
      {
         BeginEditSelectedItem();
      }

      /// <summary>
      /// Syncs the side panel with the tree selection. For a command, the four size radios are
      /// enabled and the one matching IconSize is checked. The script-command button is enabled
      /// only when the command has associated DataSources, that is, when it is a script command
      /// that can be edited. For anything else the radios are disabled, and the script button is
      /// enabled only on a group, where a new script command can be created.
      /// </summary>
      private void OnTreeViewSelectedItemChanged(object sender, System.Windows.RoutedEventArgs e)
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         if (TreeViewItemIsGroupChild(selectedItem))
         {
            LargeRadioButton.IsEnabled = true;
            SmallRadioButton.IsEnabled = true;
            NameOnlyRadioButton.IsEnabled = true;
            ImageOnlyRadioButton.IsEnabled = true;
            LargeRadioButton.IsChecked = false;
            SmallRadioButton.IsChecked = false;
            NameOnlyRadioButton.IsChecked = false;
            ImageOnlyRadioButton.IsChecked = false;
            CommandTreeViewItem ctvi = selectedItem as CommandTreeViewItem;
            XmlNodeList dataSourceNodes = GetAssociatedDataSourceNodes(ctvi);
            if (dataSourceNodes != null && dataSourceNodes.Count > 0)
            {
               NewScriptCmdButton.IsEnabled = true;
            }
            else
            {
               NewScriptCmdButton.IsEnabled = false;
            }

            switch (ctvi.IconSize)
            {
               case CommandTreeViewItem.Size.Large: LargeRadioButton.IsChecked = true; break;
               case CommandTreeViewItem.Size.Small: SmallRadioButton.IsChecked = true; break;
               case CommandTreeViewItem.Size.NameOnly: NameOnlyRadioButton.IsChecked = true; break;
               case CommandTreeViewItem.Size.ImageOnly: ImageOnlyRadioButton.IsChecked = true; break;
            }
         }
         else
         {
            LargeRadioButton.IsEnabled = false;
            SmallRadioButton.IsEnabled = false;
            NameOnlyRadioButton.IsEnabled = false;
            ImageOnlyRadioButton.IsEnabled = false;
            NewScriptCmdButton.IsEnabled = TreeViewItemIsGroup(selectedItem);
         }

         if (selectedItem == null)
         {
            NewGroupButton.IsEnabled = false;
         }
         else
         {
            NewGroupButton.IsEnabled = true;
         }

         this.UpdateCheckBoxes();
         UpdateButtonSensitivities();
      }

      /// <summary>
      /// Updates the selected tab or group's PhaseVisibility. UpdateCheckBoxes enables the phase
      /// boxes only for a tab or group outside the sketch tab, so a header block with metadata is
      /// present. DisableTabSwitchingCheck holds no per-item state, because Save reads it.
      /// </summary>
      private void OnCheckBoxClick(object sender, System.Windows.RoutedEventArgs args)
      {
         //if the button is the context switching button then we update and get the hell out.
         if (sender == DisableTabSwitchingCheck)
         {
            this.HasUnsavedChanges = true;
            return;
         }

         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         EditableTextBlock block = selectedItem.Header as EditableTextBlock;
         PhaseVisibility visi = block.Metadata as PhaseVisibility;
         // If the "all" checkbox is checked set visibility to all
         if (sender == AllCheck)
         {
            if (AllCheck.IsChecked != null)
            {
               if (AllCheck.IsChecked.Value)
               {
                  // Checking All replaces the metadata with all phases, and unchecking replaces it
                  // with an empty list; the other boxes are then redrawn from the new value.
                  block.Metadata = new PhaseVisibility("All");
               }
               else
               {
                  block.Metadata = new PhaseVisibility(""); // it was checked, set phases to none
               }
               this.HasUnsavedChanges = true;
               UpdateCheckBoxes();
               return;
            }
         }
         else if (sender == UnorderedPointsCheck)
         {
            // Each phase box flips its bit on the metadata object in place. Only the All box is
            // synced afterwards, since the clicked box already shows its new state.
            visi.Toggle(PhaseVisibility.Phase.Point);
         }
         else if (sender == OrderedPointsCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Scan);
         }
         else if (sender == PolygonsCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Polygon);
         }
         else if (sender == WrapCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Wrap);
         }
         else if (sender == CurvesCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Curve);
         }
         else if (sender == ResultCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Result);
         }
         else if (sender == ExactSurfacesCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Shape);
         }
         else if (sender == ParametricSurfacesCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Fashion);
         }
         else if (sender == CadCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Cad);
         }
         else if (sender == BladeCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Blade);
         }
         else if (sender == PluginCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.Plugin);
         }
         else if (sender == HardProbePluginCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.HardProbePlugin);
         }
         else if (sender == EditSketchCheck)
         {
            visi.Toggle(PhaseVisibility.Phase.EditSketch);
         }
         AllCheck.IsChecked = (visi.Phases == PhaseVisibility.Phase.All);
         this.HasUnsavedChanges = true;
      }

      /// <summary>
      /// Shows the selected tab or group's phases in the checkboxes. With nothing selected, a
      /// command selected, or a group inside the sketch tab selected, every box is cleared and
      /// disabled. The sketch tab itself shows its state with the boxes disabled.
      /// </summary>
      private void UpdateCheckBoxes()
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;
         System.Windows.Controls.CheckBox[] allCheckboxes =
         {
            this.AllCheck,
            this.UnorderedPointsCheck,
            this.OrderedPointsCheck,
            this.PolygonsCheck,
            this.WrapCheck,
            this.CurvesCheck,
            this.ResultCheck,
            this.ExactSurfacesCheck,
            this.ParametricSurfacesCheck,
            this.CadCheck,
            this.BladeCheck,
            this.PluginCheck,
            this.HardProbePluginCheck,
            this.EditSketchCheck
         };
         if (selectedItem == null)
         {
            foreach (System.Windows.Controls.CheckBox checkBox in allCheckboxes)
            {
               checkBox.IsChecked = false;
               checkBox.IsEnabled = false;
            }
            return;
         }
         if (TreeViewItemIsGroupChild(selectedItem))
         {
            foreach (System.Windows.Controls.CheckBox checkBox in allCheckboxes)
            {
               checkBox.IsChecked = false;
               checkBox.IsEnabled = false;
            }
            return;
         }

         if (TreeViewItemIsGroupInSketchTab(selectedItem))
         {
            foreach (System.Windows.Controls.CheckBox checkBox in allCheckboxes)
            {
               checkBox.IsChecked = false;
               checkBox.IsEnabled = false;
            }
            return;
         }

         bool inSketchTab = TreeViewItemIsSketchTab(selectedItem);
         foreach (System.Windows.Controls.CheckBox checkBox in allCheckboxes)
         {
            checkBox.IsEnabled = !inSketchTab;
            checkBox.IsChecked = false;
         }
         EditableTextBlock block = (selectedItem.Header as EditableTextBlock);
         PhaseVisibility phases = (block.Metadata as PhaseVisibility);
         // none is true for both All and None, and all then decides whether every box, All
         // included, is checked or every box is cleared. Otherwise each set bit checks its own
         // box, and All stays clear.
         bool none = false, all = true;
         if (phases.Phases == PhaseVisibility.Phase.All || phases.Phases == PhaseVisibility.Phase.None)
         {
            none = true;
            all = (phases.Phases == PhaseVisibility.Phase.All);
         }
         if (none)
         {
            foreach (System.Windows.Controls.CheckBox checkBox in allCheckboxes)
            {
               checkBox.IsChecked = all;
            }
            return;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Point) != 0)
         {
            UnorderedPointsCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Scan) != 0)
         {
            OrderedPointsCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Polygon) != 0)
         {
            PolygonsCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Wrap) != 0)
         {
            WrapCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Curve) != 0)
         {
            CurvesCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Result) != 0)
         {
            ResultCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Shape) != 0)
         {
            ExactSurfacesCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Fashion) != 0)
         {
            ParametricSurfacesCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Cad) != 0)
         {
            CadCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Blade) != 0)
         {
            BladeCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.Plugin) != 0)
         {
            PluginCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.HardProbePlugin) != 0)
         {
            HardProbePluginCheck.IsChecked = true;
         }
         if ((phases.Phases & PhaseVisibility.Phase.EditSketch) != 0)
         {
            EditSketchCheck.IsChecked = true;
         }
      }

      /// <summary>
      /// Add needs a palette command plus a group or command selected in the tree. Up, Down and
      /// Delete need only a tree selection, and MoveSelectedItem and OnDelete handle the edge
      /// positions.
      /// </summary>
      private void UpdateButtonSensitivities()
      {
         System.Windows.Controls.TreeViewItem selectedItem = (System.Windows.Controls.TreeViewItem)this.GuiTree.SelectedItem;

         bool anything = (this.CommandList.SelectedItem != null);
         bool anythingBelow = (this.GuiTree.SelectedItem != null);
         bool anythingToAdd = (anythingBelow && anything);

         this.AddButton.IsEnabled = (anythingToAdd && !(TreeViewItemIsTab(selectedItem)));
         this.UpButton.IsEnabled = anythingBelow;
         this.DeleteButton.IsEnabled = anythingBelow;
         this.DownButton.IsEnabled = anythingBelow;
      }

      /// <summary>
      /// Sets how the selected command is shown. The radios are enabled only while a command is
      /// selected, so ctvi is present. Save uses NameOnly to decide whether a missing Image is
      /// filled with the swirl.
      /// </summary>
      private void OnRadioClick(object sender, System.Windows.RoutedEventArgs e)
      {
         var button = sender as System.Windows.Controls.RadioButton;
         CommandTreeViewItem ctvi = this.GuiTree.SelectedItem as CommandTreeViewItem;

         if (button == this.LargeRadioButton)
         {
            ctvi.IconSize = CommandTreeViewItem.Size.Large;
         }
         else if (button == this.SmallRadioButton)
         {
            ctvi.IconSize = CommandTreeViewItem.Size.Small;
         }
         else if (button == this.NameOnlyRadioButton)
         {
            ctvi.IconSize = CommandTreeViewItem.Size.NameOnly;
         }
         else if (button == this.ImageOnlyRadioButton)
         {
            ctvi.IconSize = CommandTreeViewItem.Size.ImageOnly;
         }
         this.HasUnsavedChanges = true;
      }
      #endregion
   }
}
