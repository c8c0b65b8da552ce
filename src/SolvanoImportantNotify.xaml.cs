/*
 * Shows a message in a window that its OK button closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for SolvanoImportantNotify.xaml
    /// </summary>
    public partial class SolvanoImportantNotify : Window
    {
        public SolvanoImportantNotify()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Fills in the text before calling the base non-modal Show, so the window appears with the
        /// message already set.
        /// </summary>
        public void Show(string message)
        {
            this.tbox_message.Text = message;
            base.Show();
        }

        private void Btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
