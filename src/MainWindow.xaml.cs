/*
 * Drives a window that loads a wanted-list file, runs a minimum-cost search over store
 * combinations on a background task, and shows the results grouped by combination and store. Three
 * setup methods switch the controls between configuring, searching and viewing results, and resize
 * the window to fit. CreateStatusUpdateHandlers must run before FindCombinations, which subscribes
 * its handlers to the finder's status events. The high-level handler calls DisplayResults, which
 * either fills the results view or reports an error. The costFinder field is set by a search, and
 * CopyXmlForWantedList reads it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using BrickWizardBridge;
using Microsoft.Win32;
using System.Windows.Navigation;
using BrickWizard.Properties;

namespace BrickWizard
{
    /// <summary>
    /// Lets StatusUpdateHandler report errors back to the window, which passes itself as the
    /// handler.
    /// </summary>
    internal interface IErrorHandler
    {
        void HandleError(String error);
    }

    public partial class MainWindow : Window, IErrorHandler
    {
        /// <summary>
        /// The search layout caps MaxHeight at this value so the window cannot grow while results
        /// are hidden.
        /// </summary>
        private const uint FindingCombinationsWindowHeight = 314;
        private const uint ViewingResultsWindowHeight = 629;

        /// <summary>
        /// Both status handlers are null until CreateStatusUpdateHandlers runs, and
        /// FindCombinations reads them.
        /// </summary>
        private StatusUpdateHandler highLevelStatusHandler;
        private StatusUpdateHandler lowLevelStatusHandler;

        private String wantedListFilename;
        /// <summary>
        /// Set by each FindCombinations call. CopyXmlForWantedList requires a search to have run
        /// first.
        /// </summary>
        private CostFinder costFinder;
        private ListCollectionView collection;

        /// <summary>
        /// Key is UInt32 and value is String, copied from the finder's results in DisplayResults.
        /// </summary>
        public Dictionary<UInt32, String> combinationCosts { get; set; }

        public void HandleError(String error)
        {
            // Invoke runs the reset and the message box synchronously on the UI thread, so callers
            // on a background task can report errors safely.
            Dispatcher.Invoke(() =>
            {
                SetupControlsForConfiguringCombinationFinder();
                MessageBox.Show(error);
            });
        }

        public MainWindow()
        {
            InitializeComponent();
            PopulateThreadPicker();
            PopulateCountryPicker();
            PopulateCurrencyPicker();
            PopulatePreferences();
        }

        private void PopulateThreadPicker()
        {
            for (UInt32 i = 1; i <= CostFinder.MaximumNumberOfThreads; i++)
            {
                numberOfThreads.Items.Add(i);
            }

            // Selects the second-to-last entry. For example, if the maximum is 8, the items are 1
            // to 8 and index 6 selects 7. With a maximum of 1 the index becomes -1, which leaves
            // nothing selected.
            numberOfThreads.SelectedIndex = numberOfThreads.Items.Count - 2;
        }

        private void PopulateCountryPicker()
        {
            var countries = CostFinder.ValidCountries.ToList();
            countries.Sort();

            country.ItemsSource = countries;
        }

        private void PopulateCurrencyPicker()
        {
            currency.ItemsSource = CostFinder.ValidCurrencies.ToList();
        }

        private void PopulatePreferences()
        {
            var preferences = CostFinder.Preferences;

            storesPerCombination.SelectedValue = preferences.StoresPerCombination;
            country.SelectedValue = preferences.Country;
            currency.SelectedValue = preferences.Currency;

            var regionsList = regions.Items.OfType<MenuItem>().ToList();
            // Single throws unless each saved region matches exactly one menu item header.
            foreach (var region in preferences.Regions)
            {
                regionsList.Where(item => (item.Header.ToString() == region)).Single().IsChecked = true;
            }
        }

        private void SetupControlsForConfiguringCombinationFinder()
        {
            openWantedList.IsEnabled = true;
            findCombinations.IsEnabled = true;
            storesPerCombination.IsEnabled = true;
            numberOfThreads.IsEnabled = true;
            country.IsEnabled = true;
            currency.IsEnabled = true;
            regions.IsEnabled = true;
            regionsLabel.IsEnabled = true;
            cancelButton.IsEnabled = false;
            highLevelStatus.Content = String.Empty;
            highLevelProgressBar.IsIndeterminate = false;
            highLevelProgressBar.Value = 0;
            // A running animation would override the base value. Removing it with null lets the
            // Value of 0 set above show.
            highLevelProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            lowLevelStatus.Content = String.Empty;
            lowLevelProgressBar.IsIndeterminate = false;
            lowLevelProgressBar.Value = 0;
            lowLevelProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        }

        private void SetupControlsForFindingCombinations()
        {
            statusGroup.Visibility = System.Windows.Visibility.Visible;
            cancelButton.IsEnabled = true;
            resultsGroup.Visibility = System.Windows.Visibility.Collapsed;
            // Height is set after MaxHeight so the new height stays within the cap.
            MaxHeight = FindingCombinationsWindowHeight;
            Height = FindingCombinationsWindowHeight;
            openWantedList.IsEnabled = false;
            findCombinations.IsEnabled = false;
            storesPerCombination.IsEnabled = false;
            numberOfThreads.IsEnabled = false;
            country.IsEnabled = false;
            currency.IsEnabled = false;
            regions.IsEnabled = false;
            regionsLabel.IsEnabled = false;
        }

        private void SetupControlsForViewingResults()
        {
            statusGroup.Visibility = System.Windows.Visibility.Collapsed;
            resultsGroup.Visibility = System.Windows.Visibility.Visible;
            // Lifts the search-time cap so the user can resize the results window freely.
            MaxHeight = Double.PositiveInfinity;
            Height = ViewingResultsWindowHeight;
            openWantedList.IsEnabled = true;
            findCombinations.IsEnabled = true;
            storesPerCombination.IsEnabled = true;
            numberOfThreads.IsEnabled = true;
            country.IsEnabled = true;
            currency.IsEnabled = true;
            regions.IsEnabled = true;
            regionsLabel.IsEnabled = true;
        }

        private void DisplayResults()
        {
            combinationCosts = costFinder.CombinationResults.CombinationCosts;

            // An empty result goes through HandleError, which returns the controls to the
            // configuring state instead of showing the results group.
            if (combinationCosts.Count == 0)
            {
                HandleError("No combinations found :(");
                return;
            }

            SetupControlsForViewingResults();

            // Items are grouped by CombinationId and then by StoreName. The inner store groups are
            // what ShowCreateWantedListDialog receives as its button's DataContext.
            collection = new ListCollectionView(costFinder.CombinationResults.CombinationData);
            collection.GroupDescriptions.Add(new PropertyGroupDescription("CombinationId"));
            collection.GroupDescriptions.Add(new PropertyGroupDescription("StoreName"));
            collection.SortDescriptions.Add(new SortDescription("CombinationId", ListSortDirection.Ascending));

            results.ItemsSource = collection;
        }

        private void CreateStatusUpdateHandlers(object sender, EventArgs e)
        {
            // The high-level handler calls DisplayResults when it completes. The low-level handler
            // is given an empty action because only the overall status leads to showing results.
            highLevelStatusHandler = new StatusUpdateHandler(
                highLevelStatus, highLevelProgressBar, this,
                DisplayResults);

            lowLevelStatusHandler = new StatusUpdateHandler(
                lowLevelStatus, lowLevelProgressBar, this,
                () => { });
        }

        private void OpenWantedList(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Wanted Lists|*.bsx;*.xml"
            };

            var result = openFileDialog.ShowDialog();

            // ShowDialog returns a nullable bool, so null and false both mean the user cancelled.
            if (result == true)
            {
                SetupControlsForConfiguringCombinationFinder();
                wantedListFilename = openFileDialog.FileName;
                wantedListPath.Text = wantedListFilename;
            }
        }

        private void FindCombinations(object sender, RoutedEventArgs e)
        {
            SetupControlsForFindingCombinations();

            var regionsList = regions.Items.OfType<MenuItem>().ToList();
            // The query is deferred. ToList below reads the menu items while still on the UI
            // thread.
            IEnumerable<String> regionsSelected = regionsList
                .Where(item => (item.IsChecked == true))
                .Select(item => item.Header.ToString());

            // Each cast requires the selected value to be that exact type. A missing selection
            // gives null, and the UInt32 casts throw on null.
            costFinder = CostFinder.GetInstance(wantedListFilename,
                                                (UInt32)storesPerCombination.SelectedValue,
                                                (String)country.SelectedValue,
                                                (String)currency.SelectedValue,
                                                regionsSelected.ToList());

            costFinder.OnHighLevelStatusUpdated += highLevelStatusHandler.HandleStatusUpdate;
            costFinder.OnLowLevelStatusUpdated += lowLevelStatusHandler.HandleStatusUpdate;

            // Read before StartNew because WPF controls can only be accessed from the UI thread
            // that owns them.
            UInt32 threadCount = (UInt32)numberOfThreads.SelectedValue;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                costFinder.FindMinimumCostCombinations(threadCount);
            });
        }

        private void HeaderTemplateStretchHack(object sender, RoutedEventArgs e)
        {
           // Urgh, what a hack I hate WPF :(.
           //
           // For some reason this wasn't stretching properly to encompass the whole of the header's
           // size which is very ugly as the content is left aligned, so it keeps its left alignment
           // while actually resizing.
           Border border = sender as Border;
           // The sender is a Border whose TemplatedParent is the header's ContentPresenter.
           // Stretching the presenter widens the whole header.
           ContentPresenter presenter = border.TemplatedParent as ContentPresenter;
           presenter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        }

        private void ShowCreateWantedListDialog(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            CollectionViewGroup storeGroup = button.DataContext as CollectionViewGroup;
            // Every lot in a store group shares its combination and store, so the first item
            // supplies both ids.
            CombinationLotDataViewModel item = storeGroup.Items[0] as CombinationLotDataViewModel;

            var wantedListXmlDialog = new WantedListXmlDialog(this, item.CombinationId, item.StoreId);
            wantedListXmlDialog.ShowDialog();
        }

        private void ShowTipDialog(object sender, RoutedEventArgs e)
        {
            var tipDialog = new TipDialog();
            tipDialog.ShowDialog();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation as handled after the link has been opened externally.
            e.Handled = true;
        }

        public void CopyXmlForWantedList(UInt32 combinationID, UInt32 storeID, UInt32 wantedListID)
        {
            // Requires costFinder to be set, so this only works after a search. The resulting XML
            // replaces the clipboard text.
            var wantedListXml = costFinder.CreateWantedListXml(combinationID, storeID, wantedListID);
            Clipboard.SetText(wantedListXml);
        }

        private void Restart(object sender, RoutedEventArgs e)
        {
            // Launches a new copy of the application's own assembly before shutting down this one.
            Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }

        private void Help(object sender, RoutedEventArgs e)
        {
            var uri = new Uri("http://parts-helper.example/#usage");
            // Opens the usage page in the default handler, the same way hyperlinks are opened.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
        }

        private void Regions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Bah, this fires when checked items are removed from the list which renders the combo label empty.
            // https://stackoverflow.com/questions/1897857/checkable-multiselect-combobox
            // https://stackoverflow.com/questions/2703695/multi-select-in-wpf-combo-box-with-a-check-box
            // I can't be bothered to fix this properly, so on any selection just deselect to keep the visuals happy :).
            if (regions.SelectedItem != null)
            {
                // Clearing the selection raises SelectionChanged again. The null check above ends
                // that second call.
                regions.SelectedItem = null;
            }
        }

        /// <summary>
        /// Keeps at least one region checked. If the loop finds none checked, the sender is checked
        /// again.
        /// </summary>
        private void Region_Checked(object sender, RoutedEventArgs e)
        {
            var regionsList = regions.Items.OfType<MenuItem>().ToList();
            foreach (var item in regionsList)
            {
                if (item.IsChecked == true)
                {
                    return;
                }
            }

            (sender as MenuItem).IsChecked = true;
        }
    }
}
