using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;

namespace BrickWizardBridge
{
    internal class Listing
    {
        internal UInt32 StoreId { get; set; }

        internal String StoreName { get; set; }

        internal String StoreUrl { get; set; }

        internal String ItemName { get; set; }

        internal String ColourName { get; set; }

        internal UInt32 Quantity { get; set; }

        internal Decimal Price { get; set; }
    }

    internal static class Marketplace
    {
        /// <summary>
        /// The environment variable that holds the marketplace's address.
        /// </summary>
        private const String AddressVariable = "BRICKWIZARD_MARKETPLACE";

        // The marketplace's stand-in listens here unless told otherwise.
        private const String DefaultAddress = "http://127.0.0.1:5080";

        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The listings of the lot's item in its colour, by stores in one of the regions that ship
        /// to the country, priced in the currency.
        /// </summary>
        internal static List<Listing> GetListings(Lot lot, Preferences search)
        {
            var address = Environment.GetEnvironmentVariable(AddressVariable) ?? DefaultAddress;
            var query = "type=" + Uri.EscapeDataString(lot.ItemType) + "&item=" + Uri.EscapeDataString(lot.ItemId)
                + "&colour=" + lot.ColourId + "&country=" + Uri.EscapeDataString(search.Country)
                + "&currency=" + Uri.EscapeDataString(search.Currency)
                + String.Concat(search.Regions.Select(region => "&region=" + Uri.EscapeDataString(region)));

            var response = client.GetStringAsync(address.TrimEnd('/') + "/listings?" + query).GetAwaiter().GetResult();
            return XDocument.Parse(response).Root.Elements("LISTING").Select(listing => new Listing
            {
                StoreId = (UInt32)listing.Attribute("STOREID"),
                StoreName = (String)listing.Attribute("STORENAME"),
                StoreUrl = (String)listing.Attribute("STOREURL"),
                ItemName = (String)listing.Attribute("ITEMNAME"),
                ColourName = (String)listing.Attribute("COLOURNAME"),
                Quantity = (UInt32)listing.Attribute("QUANTITY"),
                Price = (Decimal)listing.Attribute("PRICE")
            }).ToList();
        }
    }
}
