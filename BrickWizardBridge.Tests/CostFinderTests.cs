using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace BrickWizardBridge.Tests
{
    public class CostFinderTests
    {
        private const String BsxWantedList = "<BrickStockXML><Inventory>"
            + "<Item><ItemID>3001</ItemID><ItemTypeID>P</ItemTypeID><ColorID>5</ColorID><Qty>10</Qty></Item>"
            + "<Item><ItemID>3003</ItemID><ItemTypeID>P</ItemTypeID><ColorID>11</ColorID><Qty>4</Qty></Item>"
            + "</Inventory></BrickStockXML>";

        // The same wanted list, with its red bricks in two lots that must be bought as one.
        private const String XmlWantedList = "<INVENTORY>"
            + "<ITEM><ITEMTYPE>P</ITEMTYPE><ITEMID>3001</ITEMID><COLOR>5</COLOR><MINQTY>6</MINQTY></ITEM>"
            + "<ITEM><ITEMTYPE>P</ITEMTYPE><ITEMID>3003</ITEMID><COLOR>11</COLOR><MINQTY>4</MINQTY></ITEM>"
            + "<ITEM><ITEMTYPE>P</ITEMTYPE><ITEMID>3001</ITEMID><COLOR>5</COLOR><MINQTY>4</MINQTY></ITEM>"
            + "</INVENTORY>";

        private static readonly String marketplaceAddress = StartMarketplace();

        public CostFinderTests()
        {
            // Set again for every test because xUnit builds a new instance per test, which undoes
            // the override in AMarketplaceThatDoesNotAnswerFails.
            Environment.SetEnvironmentVariable("BRICKWIZARD_MARKETPLACE", marketplaceAddress);
            // The preferences go to a folder of the tests' own rather than the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "BrickWizardBridge.Tests"));
        }

        [Theory]
        [InlineData(BsxWantedList, ".bsx")]
        [InlineData(XmlWantedList, ".xml")]
        public void FindsTheCheapestCombinationsOfAWantedListInEachFormat(String wantedList, String extension)
        {
            // The XML list splits 3001 into lots of 6 and 4, which the reader merges into the same
            // 10 as the .bsx lot, so both formats expect identical results.
            var (finder, updates) = Search(wantedList, extension, "Europe");

            // Single throws unless exactly one update ends the search, and that one must be a
            // success.
            Assert.True(updates.Single(update => update.Completed || update.Failed).Completed);
            Assert.True(updates.Last().Completed);
            // Alpha with Zeta is left out, as Zeta supplies nothing that Alpha doesn't sell cheaper.
            Assert.Equal(new[] { "2.40 GBP", "3.00 GBP", "3.40 GBP", "4.00 GBP", "4.80 GBP" },
                         finder.CombinationResults.CombinationCosts.OrderBy(cost => cost.Key).Select(cost => cost.Value));
            // Combination 1 costs 6 × 0.10 + 4 × 0.15 + 4 × 0.30 = 2.40. The 10 red bricks come
            // from Beta's cheaper listing first, and Gamma supplies the remaining 4.
            Assert.Equal(new[] { "Beta Brick 2 x 4 6 0.10", "Gamma Brick 2 x 4 4 0.15", "Gamma Brick 2 x 2 4 0.30" },
                         finder.CombinationResults.CombinationData.Where(row => row.CombinationId == 1)
                             .Select(row => $"{row.StoreName} {row.ItemName} {row.Quantity} {row.Price}"));
        }

        [Fact]
        public void CreatesTheWantedListXmlOfWhatACombinationBuysFromAStore()
        {
            var (finder, _) = Search(BsxWantedList, ".bsx", "Europe");

            // Asks for the rows that combination 1 buys from store 3, tagged with wanted list 42.
            // Element order follows the order in which CreateWantedListXml builds them.
            var items = XElement.Parse(finder.CreateWantedListXml(1, 3, 42)).Elements("ITEM")
                .Select(item => String.Join(" ", item.Elements().Select(element => element.Name + "=" + element.Value)));
            Assert.Equal(new[]
                {
                    "ITEMTYPE=P ITEMID=3001 COLOR=5 MINQTY=4 WANTEDLISTID=42",
                    "ITEMTYPE=P ITEMID=3003 COLOR=11 MINQTY=4 WANTEDLISTID=42"
                },
                items);
        }

        [Fact]
        public void SavesTheSearchAsThePreferences()
        {
            // No search is run; GetInstance saves the preferences before it returns.
            CostFinder.GetInstance("list.bsx", 3, "Germany", "EUR", new List<String> { "Asia", "Australia & Oceania" });

            // Preferences reloads the saved file on each read, so these values come back from
            // disk.
            var preferences = CostFinder.Preferences;
            Assert.Equal(3u, preferences.StoresPerCombination);
            Assert.Equal("Germany", preferences.Country);
            Assert.Equal("EUR", preferences.Currency);
            Assert.Equal(new[] { "Asia", "Australia & Oceania" }, preferences.Regions);
        }

        [Theory]
        [InlineData("not a wanted list")]
        [InlineData("<INVENTORY/>")]
        public void AWantedListThatCannotBeReadFails(String wantedList)
        {
            // Plain text fails XML parsing, and an empty INVENTORY parses but holds no items, so
            // both fail in the first stage.
            var (finder, updates) = Search(wantedList, ".xml", "Europe");

            Assert.StartsWith("Reading the wanted list failed: ", updates.Single(update => update.Failed).Error);
            Assert.DoesNotContain(updates, update => update.Completed);
            // CombinationResults is still the empty object the finder was created with.
            Assert.Empty(finder.CombinationResults.CombinationData);
        }

        [Fact]
        public void AMarketplaceThatDoesNotAnswerFails()
        {
            // Nothing listens on a freshly freed port, so the first listings request fails in the
            // second stage.
            Environment.SetEnvironmentVariable("BRICKWIZARD_MARKETPLACE", $"http://127.0.0.1:{FreePort()}");

            var (_, updates) = Search(BsxWantedList, ".bsx", "Europe");

            Assert.StartsWith("Asking the marketplace which stores sell each lot failed: ", updates.Last().Error);
        }

        [Fact]
        public void RegionsThatNoStoreLiesInGiveEmptyResults()
        {
            // With no stores found, the store list is empty and no combination is tried, yet the
            // search still completes.
            var (finder, updates) = Search(BsxWantedList, ".bsx", "South America", "Africa");

            Assert.True(updates.Last().Completed);
            Assert.Empty(finder.CombinationResults.CombinationCosts);
        }

        private static (CostFinder, List<StatusUpdate>) Search(String wantedList, String extension, params String[] regions)
        {
            // A GUID name keeps runs apart; the extension only names the file, since the reader
            // looks for both element sets.
            var filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllText(filename, wantedList);
            var updates = new List<StatusUpdate>();

            var finder = CostFinder.GetInstance(filename, 2, "United Kingdom", "GBP", regions.ToList());
            finder.OnHighLevelStatusUpdated += updates.Add;
            // An empty handler, so the low-level updates are raised to a subscriber but ignored.
            finder.OnLowLevelStatusUpdated += status => { };
            // The search never throws and blocks until done, so the update list is complete
            // afterwards.
            finder.FindMinimumCostCombinations(2);

            File.Delete(filename);
            return (finder, updates);
        }

        private static String StartMarketplace()
        {
            var port = FreePort();
            MarketplaceStandIn.Program.Start(port, Path.Combine(AppContext.BaseDirectory, "TestMarketplace.xml"));
            return $"http://127.0.0.1:{port}";
        }

        private static UInt16 FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and then released.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = (UInt16)((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
