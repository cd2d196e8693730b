using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrickWizardBridge
{
    internal class Lot
    {
        internal String ItemType { get; set; }

        internal String ItemId { get; set; }

        internal UInt32 ColourId { get; set; }

        internal UInt32 Quantity { get; set; }
    }

    internal static class WantedList
    {
        /// <summary>
        /// Reads both formats that the window offers: an inventory (.bsx, Inventory/Item) and the
        /// marketplace's own wanted-list XML (.xml, INVENTORY/ITEM).
        /// </summary>
        internal static List<Lot> Read(String filename)
        {
            var document = XDocument.Load(filename);
            var lots = document.Descendants("Item").Select(item => ReadLot(item, "ItemTypeID", "ItemID", "ColorID", "Qty"))
                .Concat(document.Descendants("ITEM").Select(item => ReadLot(item, "ITEMTYPE", "ITEMID", "COLOR", "MINQTY")))
                // A part listed twice must be bought once in the sum of both quantities, or the
                // same stock would be counted for each.
                .GroupBy(lot => new { lot.ItemType, lot.ItemId, lot.ColourId })
                .Select(group => new Lot
                {
                    ItemType = group.Key.ItemType,
                    ItemId = group.Key.ItemId,
                    ColourId = group.Key.ColourId,
                    Quantity = (UInt32)group.Sum(lot => lot.Quantity)
                })
                .ToList();

            if (lots.Count == 0)
            {
                throw new InvalidDataException("The wanted list holds no items.");
            }

            return lots;
        }

        private static Lot ReadLot(XElement item, String type, String id, String colour, String quantity)
        {
            // The marketplace leaves out the colour of parts that have none, and the quantity of
            // lots where any number will do.
            return new Lot
            {
                ItemType = (String)item.Element(type),
                ItemId = (String)item.Element(id),
                ColourId = (UInt32?)item.Element(colour) ?? 0,
                Quantity = (UInt32?)item.Element(quantity) ?? 1
            };
        }
    }
}
