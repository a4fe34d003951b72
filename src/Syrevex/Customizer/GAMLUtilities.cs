using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;

using System.Xml;

using Syrevex.Shared.Core.ComponentServices;
using Syrevex.Shared.Interop.Services;
using Syrevex.Shared.UI.WPF.GAMLInterfaces;

namespace Syrevex.Customizer
{
	/// <summary>
	/// Reads the host's layout (GAML) nodes for both customizers.
	/// </summary>
	public static class GAMLUtilities
	{
		/// <summary>
		/// True, with value set, when node has the attribute; otherwise false and value is left as
		/// it is. Comment and text nodes have no attributes.
		/// </summary>
		public static bool FindAttributeValue(XmlNode node, string name, ref string value)
		{
			XmlAttribute att = (node.Attributes == null) ? null : node.Attributes[name];
			if (att == null)
			{
				return false;
			}
			value = att.Value;
			return true;
		}

		/// <summary>
		/// The label of a layout node. With preferText, a Text attribute (as Save writes tab and
		/// group labels) wins and is returned untranslated; otherwise a CustomizerName wins. Else
		/// i18n_Text. That name is translated when translate is set. A node with none gives "".
		/// </summary>
		public static string GetText(XmlNode node, bool preferText, bool translate)
		{
			string text = null;
			if (preferText && FindAttributeValue(node, "Text", ref text))
			{
				return text;
			}
			bool found = (!preferText && FindAttributeValue(node, "CustomizerName", ref text)) ||
				FindAttributeValue(node, "i18n_Text", ref text);
			if (!found)
			{
				return "";
			}
			return translate ? I18n.Value(text) : text;
		}

		/// <summary>
		/// The node's Image attribute, or null.
		/// </summary>
		public static string GetImageSourceString(XmlNode node)
		{
			string image = null;
			FindAttributeValue(node, "Image", ref image);
			return image;
		}

		/// <summary>
		/// The image that reference names, or null when it does not load.
		/// </summary>
		public static ImageSource GetImageSource(string reference)
		{
			try
			{
				return Svc<IGAMLUtils>.Value.GetImage(reference, null);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The node's image, or null when it has none or it does not load.
		/// </summary>
		public static ImageSource GetImage(XmlNode node)
		{
			string reference = GetImageSourceString(node);
			return (reference == null) ? null : GetImageSource(reference);
		}

		/// <summary>
		/// True for a node with no License attribute; otherwise the licence service decides.
		/// </summary>
		public static bool LicenseAvailable(XmlNode node)
		{
			string license = null;
			if (!FindAttributeValue(node, "License", ref license))
			{
				return true;
			}
			return LicenseService.IsLicensed(license);
		}

		/// <summary>
		/// Reads back the Visibility attribute that CustomizeRibbons.AttachVisibility writes:
		/// missing is All, "False" none, the sketch tab's source Edit Sketch, and "@Key.Value" the
		/// phases of the DataSource with that Key (Blade from its LicenseNames). Anything else is
		/// All.
		/// </summary>
		public static PhaseVisibility GetPhaseVisibility(XmlNode node)
		{
			string visibility = null;
			if (!FindAttributeValue(node, "Visibility", ref visibility))
			{
				return new PhaseVisibility("All");
			}
			if (visibility == "False")
			{
				return new PhaseVisibility("");
			}
			if (visibility == "@SketchProfileTabVisibility.Value")
			{
				return new PhaseVisibility("Edit Sketch");
			}
			if (visibility.StartsWith("@") && visibility.EndsWith(".Value"))
			{
				string key = visibility.Substring(1, visibility.Length - "@.Value".Length);
				foreach (XmlNode dataSource in node.OwnerDocument.SelectNodes("//DataSource"))
				{
					string dataSourceKey = null;
					if (FindAttributeValue(dataSource, "Key", ref dataSourceKey) && dataSourceKey == key)
					{
						string phaseNames = "";
						FindAttributeValue(dataSource, "PhaseNames", ref phaseNames);
						PhaseVisibility phases = new PhaseVisibility(phaseNames);
						string licenseNames = null;
						if (FindAttributeValue(dataSource, "LicenseNames", ref licenseNames) && licenseNames == "Blade")
						{
							phases.Toggle(PhaseVisibility.Phase.Blade);
						}
						return phases;
					}
				}
			}
			return new PhaseVisibility("All");
		}

		/// <summary>
		/// The icon size from the Size attribute that CommandTreeViewItem.NodeForSave writes;
		/// Large when it is missing or unknown.
		/// </summary>
		public static CommandTreeViewItem.Size GetIconSize(XmlNode node)
		{
			string size = null;
			if (FindAttributeValue(node, "Size", ref size))
			{
				foreach (CommandTreeViewItem.Size known in Enum.GetValues(typeof(CommandTreeViewItem.Size)))
				{
					if (known.ToString() == size)
					{
						return known;
					}
				}
			}
			return CommandTreeViewItem.Size.Large;
		}

		/// <summary>
		/// Finds the host among the loaded assemblies, as CustomizeContextMenu's constructor does;
		/// the first one recognised wins. Gives its name, its standard layout in the config folder,
		/// and its product icon. Wrap falls back to "Wrap OEM" when Wrap.gaml does not load.
		/// </summary>
		public static void GetApplicationSpecifics(ref string applicationName, ref string gamlPath, ref ImageSource swirl)
		{
			DirectoryInfo configDir = DirectoryFinder.findDir("config");
			foreach (Assembly asm in ComponentManagerAccess.ComponentManager.LoadedAssemblies)
			{
				string assemblyName = asm.GetName().Name;
				string name = null;
				string gamlName = null;
				string swirlName = "localresource:Images/swirl.png";
				if (assemblyName == "Studio")
				{
					name = "Studio";
					gamlName = "Studio.gaml";
				}
				else if (assemblyName == "Qualify")
				{
					name = "Qualify";
					gamlName = "Qualify.gaml";
					swirlName = "localresource:Images/qualify_swirl.png";
				}
				else if (assemblyName == "QualifyProbe")
				{
					name = "Qualify Probe";
					gamlName = "QualifyProbe.gaml";
					swirlName = "localresource:Images/qualify_swirl.png";
				}
				else if (assemblyName == "Wrap")
				{
					name = "Wrap";
					gamlName = "Wrap.gaml";
					try
					{
						new XmlDocument().Load(Path.Combine(configDir.FullName, gamlName));
					}
					catch
					{
						name = "Wrap OEM";
						gamlName = "WrapOEM.gaml";
					}
				}
				if (name != null)
				{
					applicationName = name;
					gamlPath = Path.Combine(configDir.FullName, gamlName);
					swirl = Svc<IGAMLUtils>.Value.GetImage(swirlName, asm);
					return;
				}
			}
		}
	}
}
