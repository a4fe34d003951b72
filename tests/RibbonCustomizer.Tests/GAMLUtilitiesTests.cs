/*
 * Checks the GAMLUtilities readers against small layouts parsed from strings. Each test builds its
 * own nodes with Load or Tab, so no state passes between tests. It then asserts what
 * FindAttributeValue, GetText, GetPhaseVisibility and LicenseAvailable return for present, missing
 * and odd attributes.
 */
using System.Xml;
using Syrevex.Customizer;
using Xunit;

using Phase = Syrevex.Customizer.PhaseVisibility.Phase;

namespace RibbonCustomizer.Tests
{
	public class GAMLUtilitiesTests
	{
		static XmlDocument Load(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		/// <summary>
		/// The attributes are pasted into the markup as they stand, so they must be valid XML
		/// attribute text. The Tab element also gets an owner document, which GetPhaseVisibility
		/// searches for DataSource elements.
		/// </summary>
		static XmlNode Tab(string attributes)
		{
			return Load("<GAML><Tabs><Tab " + attributes + "/></Tabs></GAML>").SelectSingleNode("//Tab");
		}

		[Fact]
		public void FindAttributeValueSetsOnlyWhatItFinds()
		{
			XmlNode tab = Tab("Ref='Scan'");
			string value = "kept";
			// A failed lookup leaves the ref argument untouched, so "kept" survives.
			Assert.False(GAMLUtilities.FindAttributeValue(tab, "Image", ref value));
			Assert.Equal("kept", value);
			Assert.True(GAMLUtilities.FindAttributeValue(tab, "Ref", ref value));
			Assert.Equal("Scan", value);
			// A comment node has null Attributes, and FindAttributeValue returns false for it
			// instead of throwing.
			XmlNode comment = Load("<Menu><!-- note --></Menu>").DocumentElement.FirstChild;
			Assert.False(GAMLUtilities.FindAttributeValue(comment, "Ref", ref value));
		}

		[Fact]
		public void GetTextPicksTheLabelByPurpose()
		{
			XmlNode tab = Tab("Text='Mine' CustomizerName='Points' i18n_Text='Point Cloud'");
			// Tree labels: the saved Text wins.
			Assert.Equal("Mine", GAMLUtilities.GetText(tab, true, true));
			// Tab combo: the CustomizerName wins.
			Assert.Equal("Points", GAMLUtilities.GetText(tab, false, false));
			// When preferText is set and there is no Text, CustomizerName is skipped as well, so
			// i18n_Text is used.
			Assert.Equal("Point Cloud", GAMLUtilities.GetText(Tab("CustomizerName='Points' i18n_Text='Point Cloud'"), true, true));
			// When preferText is false, Text is ignored, and with no CustomizerName the i18n_Text
			// wins.
			Assert.Equal("Point Cloud", GAMLUtilities.GetText(Tab("Text='Mine' i18n_Text='Point Cloud'"), false, true));
			Assert.Equal("", GAMLUtilities.GetText(Tab("Ref='x'"), true, true));
		}

		[Fact]
		public void GetPhaseVisibilityReadsWhatSaveWrites()
		{
			// PhaseNames 'Scan,CAD' gives Scan|Cad, and LicenseNames 'Blade' toggles Blade in.
			// Blade1Visibility has no PhaseNames, so it parses "" and gives None.
			XmlDocument doc = Load(
				"<GAML><Tabs>" +
				"<DataSource Key='Scans0Visibility' Type='Syrevex.Apps.Generic.ADPUtils.MultiPhaseChecker' PhaseNames='Scan,CAD' LicenseNames='Blade' Custom='True'/>" +
				"<DataSource Key='Blade1Visibility' Type='Syrevex.Apps.Generic.ADPUtils.MultiPhaseChecker' Custom='True'/>" +
				"<Tab Name='Scans' Visibility='@Scans0Visibility.Value'/>" +
				"<Tab Name='Blade' Visibility='@Blade1Visibility.Value'/>" +
				"</Tabs></GAML>");
			PhaseVisibility scans = GAMLUtilities.GetPhaseVisibility(doc.SelectSingleNode("//Tab[@Name='Scans']"));
			Assert.Equal(Phase.Scan | Phase.Cad | Phase.Blade, scans.Phases);
			// PhaseList leaves Blade out, so the saved list matches the PhaseNames read.
			Assert.Equal("Scan,CAD", scans.PhaseList);
			// No PhaseNames reads as no phase.
			Assert.Equal(Phase.None, GAMLUtilities.GetPhaseVisibility(doc.SelectSingleNode("//Tab[@Name='Blade']")).Phases);
		}

		[Fact]
		public void GetPhaseVisibilityPlainCases()
		{
			Assert.Equal(Phase.All, GAMLUtilities.GetPhaseVisibility(Tab("Name='a'")).Phases);
			Assert.Equal(Phase.None, GAMLUtilities.GetPhaseVisibility(Tab("Visibility='False'")).Phases);
			Assert.Equal(Phase.EditSketch, GAMLUtilities.GetPhaseVisibility(Tab("Visibility='@SketchProfileTabVisibility.Value'")).Phases);
			// The key is extracted, but no DataSource matches it, so the method falls through to
			// All.
			Assert.Equal(Phase.All, GAMLUtilities.GetPhaseVisibility(Tab("Visibility='@NoSuchSource.Value'")).Phases);
			// "True" does not start with "@", so it reaches the final All.
			Assert.Equal(Phase.All, GAMLUtilities.GetPhaseVisibility(Tab("Visibility='True'")).Phases);
		}

		[Fact]
		public void LicenseAvailableRefusesALicensedTab()
		{
			Assert.True(GAMLUtilities.LicenseAvailable(Tab("i18n_Text='Points'")));
			// LicenseService.IsLicensed as shown returns false for any name, so any tab with a
			// License attribute is refused.
			Assert.False(GAMLUtilities.LicenseAvailable(Tab("i18n_Text='Blade' License='Blade'")));
		}
	}
}
