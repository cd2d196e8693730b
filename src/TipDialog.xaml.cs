/*
 * A window with no logic beyond loading its XAML content.
 */
using System.Windows;

namespace BrickWizard
{
    public partial class TipDialog : Window
    {
        public TipDialog()
        {
            InitializeComponent();
        }
    }
}
