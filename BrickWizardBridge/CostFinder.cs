using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BrickWizardBridge
{
    /// <summary>
    /// Finds the cheapest combinations of marketplace stores that can fill a wanted list.
    /// </summary>
    public class CostFinder
    {
        private const Int32 CombinationsKept = 10;

        private readonly String wantedListFilename;
        private readonly Preferences search;

        // The search's lots, and for each lot its listings, cheapest first.
        private List<Lot> lots;
        private List<List<Listing>> listings;

        private CostFinder(String wantedListFilename, Preferences search)
        {
            this.wantedListFilename = wantedListFilename;
            this.search = search;
        }

        public static UInt32 MaximumNumberOfThreads => (UInt32)Environment.ProcessorCount;

        public static IEnumerable<String> ValidCountries { get; } = new[]
        {
            "Australia", "Austria", "Belgium", "Brazil", "Canada", "China", "Czech Republic", "Denmark",
            "Finland", "France", "Germany", "Hungary", "Ireland", "Italy", "Japan", "Mexico", "Netherlands",
            "New Zealand", "Norway", "Poland", "Portugal", "Singapore", "South Africa", "Spain", "Sweden",
            "Switzerland", "United Arab Emirates", "United Kingdom", "United States"
        };

        public static IEnumerable<String> ValidCurrencies { get; } = new[]
        {
            "AUD", "CAD", "CHF", "CZK", "DKK", "EUR", "GBP", "HUF", "JPY", "NOK", "NZD", "PLN", "SEK", "USD"
        };

        public static Preferences Preferences => Preferences.Load();

        public event StatusUpdateEventHandler OnHighLevelStatusUpdated;

        public event StatusUpdateEventHandler OnLowLevelStatusUpdated;

        public CombinationResults CombinationResults { get; private set; } = new CombinationResults();

        /// <summary>
        /// Saves the search's settings as the preferences, and returns a new finder for it, so that
        /// no handler is ever subscribed twice.
        /// </summary>
        public static CostFinder GetInstance(String wantedListFilename, UInt32 storesPerCombination,
                                             String country, String currency, List<String> regions)
        {
            var search = new Preferences
            {
                StoresPerCombination = storesPerCombination,
                Country = country,
                Currency = currency,
                Regions = regions
            };
            search.Save();

            return new CostFinder(wantedListFilename, search);
        }

        /// <summary>
        /// Runs the whole search on the calling thread. It never throws: the last high-level update
        /// says that the search completed, or why it failed.
        /// </summary>
        public void FindMinimumCostCombinations(UInt32 numberOfThreads)
        {
            var stage = "Reading the wanted list";
            try
            {
                ReportHighLevelStatus(stage, 0);
                OnLowLevelStatusUpdated?.Invoke(new StatusUpdate(Path.GetFileName(wantedListFilename), null));
                lots = WantedList.Read(wantedListFilename);

                stage = "Asking the marketplace which stores sell each lot";
                ReportHighLevelStatus(stage, 10);
                listings = new List<List<Listing>>();
                foreach (var lot in lots)
                {
                    OnLowLevelStatusUpdated?.Invoke(new StatusUpdate(
                        $"Lot {listings.Count + 1} of {lots.Count}", (UInt32)(100 * listings.Count / lots.Count)));
                    // The store breaks ties in price, so that every search fills a lot alike.
                    listings.Add(Marketplace.GetListings(lot, search)
                        .OrderBy(listing => listing.Price).ThenBy(listing => listing.StoreId).ToList());
                }

                stage = "Finding the cheapest combinations of stores";
                ReportHighLevelStatus(stage, 50);
                CombinationResults = FindCombinations(numberOfThreads);
                OnHighLevelStatusUpdated?.Invoke(new StatusUpdate("Done", 100, completed: true));
            }
            catch (Exception exception)
            {
                OnHighLevelStatusUpdated?.Invoke(new StatusUpdate(
                    stage + " failed", null, error: stage + " failed: " + exception.Message));
            }
        }

        /// <summary>
        /// The marketplace's wanted-list upload XML of the lots that the combination buys from the store.
        /// </summary>
        public String CreateWantedListXml(UInt32 combinationId, UInt32 storeId, UInt32 wantedListId)
        {
            return new XElement("INVENTORY", CombinationResults.CombinationData
                .Where(row => row.CombinationId == combinationId && row.StoreId == storeId)
                .Select(row => new XElement("ITEM",
                    new XElement("ITEMTYPE", row.ItemType),
                    new XElement("ITEMID", row.ItemId),
                    new XElement("COLOR", row.ColourId),
                    new XElement("MINQTY", row.Quantity),
                    new XElement("WANTEDLISTID", wantedListId)))).ToString();
        }

        private void ReportHighLevelStatus(String stage, UInt32 progress)
        {
            OnHighLevelStatusUpdated?.Invoke(new StatusUpdate(stage + "...", progress));
        }

        private CombinationResults FindCombinations(UInt32 numberOfThreads)
        {
            var stores = listings.SelectMany(lot => lot).Select(listing => listing.StoreId).Distinct().OrderBy(id => id).ToArray();
            var combinationsInAll = Enumerable.Range(1, (Int32)search.StoresPerCombination).Sum(size => Choose(stores.Length, size));
            Int64 combinationsTried = 0;
            var found = new List<Combination>();

            // Each thread takes all the combinations whose first store is the next one not yet taken.
            Parallel.For(0, stores.Length, new ParallelOptions { MaxDegreeOfParallelism = (Int32)numberOfThreads },
                () => new List<Combination>(),
                (first, loop, cheapest) =>
                {
                    var tried = Interlocked.Add(ref combinationsTried,
                        TryCombinations(new List<UInt32> { stores[first] }, first, stores, cheapest));
                    OnLowLevelStatusUpdated?.Invoke(new StatusUpdate(
                        $"{tried} of {combinationsInAll} combinations tried", (UInt32)(100 * tried / combinationsInAll)));
                    return cheapest;
                },
                cheapest =>
                {
                    lock (found)
                    {
                        found.AddRange(cheapest);
                    }
                });

            var results = new CombinationResults();
            foreach (var combination in KeepCheapest(found))
            {
                var id = (UInt32)results.CombinationCosts.Count + 1;
                results.CombinationCosts[id] = combination.Cost.ToString("0.00", CultureInfo.InvariantCulture) + " " + search.Currency;
                combination.Rows.ForEach(row => row.CombinationId = id);
                results.CombinationData.AddRange(combination.Rows);
            }

            return results;
        }

        /// <summary>
        /// Tries the combination and each larger one made by adding stores after its last, and
        /// returns how many it tried.
        /// </summary>
        private Int64 TryCombinations(List<UInt32> combination, Int32 last, UInt32[] stores, List<Combination> cheapest)
        {
            var filled = Fill(combination);
            if (filled != null)
            {
                cheapest.Add(filled);
                // Only the cheapest few can make the results, so the rest are dropped now and then.
                if (cheapest.Count > 10 * CombinationsKept)
                {
                    var kept = KeepCheapest(cheapest);
                    cheapest.Clear();
                    cheapest.AddRange(kept);
                }
            }

            Int64 tried = 1;
            for (var next = last + 1; combination.Count < search.StoresPerCombination && next < stores.Length; next++)
            {
                combination.Add(stores[next]);
                tried += TryCombinations(combination, next, stores, cheapest);
                combination.RemoveAt(combination.Count - 1);
            }

            return tried;
        }

        /// <summary>
        /// Fills each lot from the combination's cheapest listings first. It gives null when a lot
        /// can't be filled, or when a store supplies nothing, as a smaller combination stands for that.
        /// </summary>
        private Combination Fill(List<UInt32> combination)
        {
            var rows = new List<CombinationLotDataViewModel>();
            Decimal cost = 0;
            for (var i = 0; i < lots.Count; i++)
            {
                var needed = lots[i].Quantity;
                foreach (var listing in listings[i].Where(listing => combination.Contains(listing.StoreId)))
                {
                    if (needed == 0)
                    {
                        break;
                    }

                    var quantity = Math.Min(needed, listing.Quantity);
                    needed -= quantity;
                    cost += quantity * listing.Price;
                    rows.Add(new CombinationLotDataViewModel
                    {
                        StoreId = listing.StoreId,
                        StoreName = listing.StoreName,
                        StoreUrl = listing.StoreUrl,
                        ItemName = listing.ItemName,
                        ColourName = listing.ColourName,
                        Quantity = quantity,
                        Price = listing.Price,
                        ItemType = lots[i].ItemType,
                        ItemId = lots[i].ItemId,
                        ColourId = lots[i].ColourId
                    });
                }

                if (needed > 0)
                {
                    return null;
                }
            }

            if (rows.Select(row => row.StoreId).Distinct().Count() < combination.Count)
            {
                return null;
            }

            return new Combination
            {
                Cost = cost,
                Key = String.Join(",", combination.Select(id => id.ToString("D10"))),
                Rows = rows
            };
        }

        private static List<Combination> KeepCheapest(IEnumerable<Combination> combinations)
        {
            // Ties go to the lower store ids, so that every search, on any number of threads, gives one order.
            return combinations.OrderBy(combination => combination.Cost)
                .ThenBy(combination => combination.Key, StringComparer.Ordinal)
                .Take(CombinationsKept).ToList();
        }

        private static Int64 Choose(Int64 n, Int64 k)
        {
            Int64 result = 1;
            for (Int64 i = 1; i <= k; i++)
            {
                // Exact at each step, since the product of i consecutive numbers divides by i!.
                result = result * (n - k + i) / i;
            }

            return result;
        }

        private class Combination
        {
            public Decimal Cost { get; set; }

            // The store ids, for ordering ties.
            public String Key { get; set; }

            public List<CombinationLotDataViewModel> Rows { get; set; }
        }
    }
}
