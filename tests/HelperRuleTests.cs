/*
 * Pins down the small helpers that callers use directly: the enum attribute readers, the lookups
 * and text form of XmlElement, and how HereMapUri splits a URL into a base and a relative part and
 * then appends parameters.
 */
using System.Text;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// The helpers that callers use directly.
    /// </summary>
    public class HelperRuleTests
    {
        [Fact]
        public void EnumHelper_reads_the_attributes_of_a_value()
        {
            // Each reader returns text stored on the enum value, so a bounding box comes back as
            // two lat,long corners joined by a semicolon.
            Assert.Equal("-35.124512,148.762665;-35.920761,149.399277", GeocodeRequestBase.StatesEnum.ACT.GetGeoBoundingBox());
            Assert.Equal("HOBART", GeocodeRequestBase.StatesEnum.TAS.GetCity());
            Assert.Equal("NZL", GeocodeRequestBase.StatesEnum.NZL.GetCountry());
            Assert.Equal("NEW ZEALAND", GeocodeRequestBase.CountriesEnum.NZL.GetDescription());
            Assert.Equal("sm", RouteAttributeType.Summary.GetShortName());
            // A value that lacks the attribute gives an empty string, not null, as Names and
            // TransportMode.Car show.
            Assert.Equal("", RouteAttributeType.Names.GetShortName());
            Assert.Equal("baseDuration", RouteAttributeType.BaseDuration.GetMemberValue());
            Assert.Equal("", TransportMode.Car.GetCountry());
        }

        [Fact]
        public void XmlElement_finds_attributes_and_values_and_prints_its_tree()
        {
            var root = new XmlElement {Name = "Root"};
            root.Attributes["Id"] = "7";
            var child = new XmlElement {Name = "Child"};
            child.SubElements.Add(new XmlElement {Name = "Leaf", Value = "deep"});
            root.SubElements.Add(child);
            root.SubElements.Add(new XmlElement {Name = "Other", Value = "near"});

            // Lookups ignore case, so "id" finds the Id attribute and "OTHER" finds the Other
            // element; an unknown name gives null.
            Assert.Equal("7", root.ReadAttribute("id"));
            Assert.Null(root.ReadAttribute("missing"));
            Assert.Equal("near", root.ReadValue("OTHER"));
            // ReadValue also searches below the direct children, so Leaf is found under Child.
            Assert.Equal("deep", root.ReadValue("Leaf"));
            Assert.Null(root.ReadValue("none"));
            var nl = System.Environment.NewLine;
            // A node with sub-elements prints its attributes in brackets (empty for Child) and a
            // colon, its children come two spaces deeper, a leaf prints Name:Value, and a blank
            // line follows the nested Child block.
            Assert.Equal($"Root (Id:7):{nl}  Child ():{nl}    Leaf:deep{nl}{nl}  Other:near{nl}", root.AsString());
        }

        [Fact]
        public void HereMapUri_joins_path_query_and_parameters()
        {
            var uri = new HereMapUri("https://host:8443/v1/geocode?lang=en", "key");

            // BaseUri keeps only scheme, host and port. BuildUrl returns the rest without its
            // leading slash, so a parameter text starting with & extends an existing query and one
            // starting with ? opens a missing one.
            Assert.Equal("https://host:8443/", uri.BaseUri.ToString());
            Assert.Equal("v1/geocode?lang=en", uri.BuildUrl(new StringBuilder()));
            Assert.Equal("v1/geocode?lang=en&q=x", uri.BuildUrl(new StringBuilder("&q=x")));
            Assert.Equal("v1/geocode?q=x", new HereMapUri("http://h/v1/geocode").BuildUrl(new StringBuilder("?q=x")));
        }
    }
}
