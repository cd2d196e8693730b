using System;
using System.Collections.Generic;

namespace BrickWizardBridge
{
    public class CombinationResults
    {
        /// <summary>
        /// Each combination's id, 1 for the cheapest, to its total cost, such as "12.34 EUR".
        /// </summary>
        public Dictionary<UInt32, String> CombinationCosts { get; } = new Dictionary<UInt32, String>();

        public List<CombinationLotDataViewModel> CombinationData { get; } = new List<CombinationLotDataViewModel>();
    }
}
