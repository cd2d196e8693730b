using System;

namespace BrickWizardBridge
{
    /// <summary>
    /// One lot that a combination buys from one of its stores, as a row of the window's results.
    /// </summary>
    public class CombinationLotDataViewModel
    {
        public UInt32 CombinationId { get; internal set; }

        public UInt32 StoreId { get; internal set; }

        public String StoreName { get; internal set; }

        public String StoreUrl { get; internal set; }

        public String ItemName { get; internal set; }

        public String ColourName { get; internal set; }

        public UInt32 Quantity { get; internal set; }

        /// <summary>
        /// The unit price, in the currency of the search.
        /// </summary>
        public Decimal Price { get; internal set; }

        // The wanted-list XML names the lot by these marketplace codes rather than by its names.
        internal String ItemType { get; set; }

        internal String ItemId { get; set; }

        internal UInt32 ColourId { get; set; }
    }
}
