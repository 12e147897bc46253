using System.Linq;
using System.Xml.Linq;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa.Tests
{
    public class RibbonTests
    {
        static readonly XNamespace UI = "http://schemas.microsoft.com/office/2006/01/customui";

        [Fact]
        public void CustomUIIsWellFormedWithEveryLabelFromTheStringTable()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                string xml = w.Ribbon.GetCustomUI("Microsoft.Word.Document");

                XElement ui = XElement.Parse(xml);
                Assert.Equal(UI + "customUI", ui.Name);
                Assert.Equal("RibbonLoaded", (string)ui.Attribute("onLoad"));
                Assert.DoesNotContain("%", xml);
                var labels = ui.Descendants(UI + "button").ToDictionary(b => (string)b.Attribute("id"), b => (string)b.Attribute("label"));
                Assert.Equal(new[] { "Open", "OpenOffline", "SaveAs", "SaveAsNewVersion", "UnCheckOut", "Route", "VersionHistory", "DocMgmtInfo" }, labels.Keys);
                Assert.Equal("Open", labels["Open"]);
                Assert.Equal("Save As New Version", labels["SaveAsNewVersion"]);
                Assert.All(labels.Values, l => Assert.NotEmpty(l));
            }
        }
    }
}
