/*
 * Shows a translated not-dispensed label and a preformatted amount in a window that closes on a
 * mouse-up over its OK panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for SolvanoNotDispensedWindow.xaml
    /// </summary>
    public partial class SolvanoNotDispensedWindow : Window
    {
        public SolvanoNotDispensedWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The labels are filled in here rather than on load, so callers must use this overload
        /// instead of the parameterless Show to get the text.
        /// </summary>
        public void Show(string FormattedAmount)
        {
            GuiTranslation.SolvanoNotDispensedWindow guiTranslation = new GuiTranslation.SolvanoNotDispensedWindow();
            this.Tb_NotDispensedString.Text = guiTranslation.Tb_NotDispensedString;
            this.Tb_NotDispensedAmount.Text = FormattedAmount;
            base.Show();
        }

        private void Sp_ButtonOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
