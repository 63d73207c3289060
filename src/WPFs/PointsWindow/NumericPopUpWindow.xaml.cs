/*
 * Code-behind of a WPF dialog that reads one decimal. The constructor fills the header and unit
 * labels and focuses the input box. The OK handler parses the text; when parsing fails, it shows
 * an error and leaves the dialog open.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow
{
    using System.Windows;

    /// <summary>
    /// Asks for a number; ShowDialog() is true on OK, and InputResult holds the number entered.
    /// </summary>
    public partial class NumericPopUpWindow : Window
    {
        public decimal InputResult { get; private set; }

        public NumericPopUpWindow(string headerText, string unitText)
        {
            InitializeComponent();
            header.Content = headerText;
            unit.Content = unitText;
            number.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // TryParse uses the current culture, so the decimal separator follows it: under en-US,
            // "12.5" gives 12.5 and "12,5" gives 125.
            if (!decimal.TryParse(number.Text, out var result))
            {
                error_message.Content = Properties.Resources.PluginError;
                return;
            }
            InputResult = result;
            // Setting DialogResult closes the window and makes ShowDialog return true; InputResult
            // is set first so it is ready at that point.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
