/*
 * Asks for a marketplace wanted list ID. A valid number is passed, with the chosen combination and
 * store, to the owning main window, which copies that store's wanted-list XML, and the dialog then
 * closes.
 */
using System;
using System.Windows;

namespace BrickWizard
{
    public partial class WantedListXmlDialog : Window
    {
        private readonly UInt32 combinationId;
        private readonly UInt32 storeId;

        public WantedListXmlDialog(MainWindow owner, UInt32 combinationId, UInt32 storeId)
        {
            InitializeComponent();
            // CopyXml reaches the main window through Owner, so Owner must be set here.
            Owner = owner;
            this.combinationId = combinationId;
            this.storeId = storeId;
        }

        private void CopyXml(object sender, RoutedEventArgs e)
        {
            UInt32 id;
            // Rejects empty text, signs and non-digits, and values above UInt32.MaxValue.
            if (!UInt32.TryParse(wantedListId.Text, out id))
            {
                // The dialog stays open, so that the ID can be typed again.
                MessageBox.Show("The wanted list ID must be a number.");
                return;
            }

            (Owner as MainWindow).CopyXmlForWantedList(combinationId, storeId, id);
            Close();
        }
    }
}
