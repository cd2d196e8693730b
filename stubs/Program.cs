// A stand-in for the online parts marketplace, which can't be had here: a small HTTP server on
// 127.0.0.1 that answers the bridge's listings request from its own data file, and serves a page
// for each of its stores.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MarketplaceStandIn
{
    public static class Program
    {
        private const UInt16 DefaultPort = 5080;

        /// <summary>
        /// Arguments: the port (5080 when left out), then the data file (marketplace.xml beside the program).
        /// </summary>
        public static void Main(String[] args)
        {
            var port = args.Length > 0 ? UInt16.Parse(args[0]) : DefaultPort;
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "marketplace.xml");
            Start(port, dataFile);
            Console.WriteLine($"The marketplace's stand-in is listening on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(UInt16 port, String dataFile)
        {
            var data = XDocument.Load(dataFile).Root;
            var address = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), data, address);
                }
            });
        }

        private static void Answer(HttpListenerContext context, XElement data, String address)
        {
            var path = context.Request.Url.AbsolutePath;
            var query = context.Request.QueryString;
            var status = 200;
            String body;
            try
            {
                if (path == "/listings")
                {
                    body = Listings(data, address, query["type"], query["item"], query["colour"], query["country"],
                                    query["currency"], query.GetValues("region") ?? new String[0]);
                }
                else
                {
                    var store = data.Elements("Store").Single(s => path == "/store/" + (String)s.Attribute("Id"));
                    body = $"<html><body><h1>{WebUtility.HtmlEncode((String)store.Attribute("Name"))}</h1></body></html>";
                }
            }
            catch (InvalidOperationException)
            {
                // An unknown path, store or currency.
                status = 404;
                body = "Not found";
            }

            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = path == "/listings" ? "text/xml" : "text/html";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The listings of the item in the colour by stores in one of the regions that ship to the
        /// country, with their prices turned from the base currency into the currency asked for.
        /// </summary>
        private static String Listings(XElement data, String address, String type, String item, String colour,
                                       String country, String currency, String[] regions)
        {
            var rate = (Decimal)data.Elements("Currency").Single(c => (String)c.Attribute("Code") == currency).Attribute("Rate");
            var listings = data.Elements("Store")
                .Where(store => regions.Contains((String)store.Attribute("Region"))
                                && ((String)store.Attribute("ShipsTo")).Split('|').Contains(country))
                .SelectMany(store => store.Elements("Listing")
                    .Where(listing => (String)listing.Attribute("Type") == type && (String)listing.Attribute("Item") == item
                                      && (String)listing.Attribute("Colour") == colour)
                    .Select(listing => new XElement("LISTING",
                        new XAttribute("STOREID", (String)store.Attribute("Id")),
                        new XAttribute("STORENAME", (String)store.Attribute("Name")),
                        new XAttribute("STOREURL", address + "store/" + (String)store.Attribute("Id")),
                        new XAttribute("ITEMNAME", (String)listing.Attribute("ItemName")),
                        new XAttribute("COLOURNAME", (String)listing.Attribute("ColourName")),
                        new XAttribute("QUANTITY", (String)listing.Attribute("Quantity")),
                        new XAttribute("PRICE", Math.Round((Decimal)listing.Attribute("Price") * rate, 2)))));
            return new XElement("LISTINGS", listings).ToString();
        }
    }
}
