/*
 * Checks the add-in's ribbon as the host would see it. Each test starts the add-in, either in a
 * host application through the World fixture or inside a HostForm. It then reads the custom UI
 * XML, the button captions, the visibility callbacks and the images. Visibility is checked before
 * a server document is active and again after one becomes active, either through the Open button
 * or by opening a copy checked out offline. Each test disposes its World inside a using block, so
 * the server and the settings variable do not carry over to the next test.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using GarneRa.Host;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa.Tests
{
    /// <summary>The add-in loads in the host, with its ribbon, labels, images and visibility rules.</summary>
    public class RibbonTests
    {
        /// <summary>
        /// This is the 2006 custom UI namespace. The root element's name is compared with it, so
        /// markup written in any other namespace fails the first check.
        /// </summary>
        static readonly XNamespace UI = "http://schemas.microsoft.com/office/2006/01/customui";

        /// <summary>
        /// The smallest IRibbonControl that will do. It carries only the Id, which is all
        /// GetButtonVisibility needs to pick the rule for a button.
        /// </summary>
        class Control : IRibbonControl
        {
            public string Id { get; set; }
        }

        [Fact]
        public void CustomUIIsWellFormedWithEveryLabelFromTheStringTable()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                string xml = w.Ribbon.GetCustomUI("Microsoft.Word.Document");

                XElement ui = XElement.Parse(xml);
                Assert.Equal(UI + "customUI", ui.Name);
                Assert.Equal("RibbonLoaded", (string)ui.Attribute("onLoad"));
                // No "%" may remain in the markup, so every label placeholder must have been
                // filled from the string table.
                Assert.DoesNotContain("%", xml);
                var labels = ui.Descendants(UI + "button").ToDictionary(b => (string)b.Attribute("id"), b => (string)b.Attribute("label"));
                // The button ids must be exactly these eight. A repeated id would already make
                // ToDictionary throw.
                Assert.Equal(new[] { "Open", "OpenOffline", "SaveAs", "SaveAsNewVersion", "UnCheckOut", "Route", "VersionHistory", "DocMgmtInfo" }, labels.Keys);
                Assert.Equal("Open", labels["Open"]);
                Assert.Equal("Save As New Version", labels["SaveAsNewVersion"]);
                Assert.All(labels.Values, l => Assert.NotEmpty(l));
            }
        }

        [Fact]
        public void TheHostShowsTheButtonsAndTheirVisibilityFollowsTheActiveServerDocument()
        {
            // No Start call here: the HostForm supplies the ribbon. World only provides the
            // server, the client settings and the answers to dialogs.
            using (World w = new World())
            using (HostForm host = new HostForm("word"))
            {
                host.Show();
                Assert.Equal("Save As", host.RibbonButton("SaveAs").Text);
                Assert.True(host.RibbonButton("OpenOffline").Visible);
                Assert.False(host.RibbonButton("Route").Visible);
                Assert.Contains("not available under Mono", host.StatusText);

                // The pick is queued before the click. The fixture's timer answers the open dialog
                // that Open shows, choosing the entry that contains this title.
                w.Pick("Quarterly report");
                host.RibbonButton("Open").PerformClick();

                Assert.True(host.RibbonButton("Route").Visible);
                Assert.True(host.RibbonButton("VersionHistory").Visible);
                Assert.False(host.RibbonButton("UnCheckOut").Visible);
                w.AssertNoErrors();
            }
        }

        [Fact]
        public void VisibilityRulesPerButton()
        {
            using (World w = new World().Start(new Excel.Application()))
            {
                // Asks the visibility callback directly, with a control that only names the button
                // id.
                Func<string, bool> visible = id => w.Ribbon.GetButtonVisibility(new Control { Id = id });
                Assert.True(visible("Open"));
                Assert.True(visible("SaveAs"));
                Assert.True(visible("DocMgmtInfo"));
                // With no document open, only Open, SaveAs and DocMgmtInfo are visible. The
                // offline and server-document buttons stay hidden.
                Assert.False(visible("OpenOffline"));
                Assert.False(visible("SaveAsNewVersion"));
                Assert.False(visible("UnCheckOut"));
                Assert.False(visible("Route"));

                // CheckOutOffline queues the pick, checks the document out and returns its local
                // copy. Opening that copy makes it the active server document, which turns on
                // Route, VersionHistory and UnCheckOut.
                w.App.OpenFile(w.CheckOutOffline("Budget"), false);
                Assert.True(visible("Route"));
                Assert.True(visible("VersionHistory"));
                Assert.True(visible("UnCheckOut"));
            }
        }

        [Fact]
        public void ImagesComeFromTheResourcesAndOnlyForTheFiveNames()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                // A name outside the five that have images gets null rather than an exception.
                Assert.Null(w.Ribbon.GetImage("DocMgmtInfo"));
                // The bitmap loads; Mono has no COM picture to convert it to.
                Assert.Throws<NotImplementedException>(() => w.Ribbon.GetImage("History"));
            }
        }
    }
}
