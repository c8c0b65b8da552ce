/*
 * Shows the requested and paid amounts of a transaction in a bottom-right window. On load, a
 * background thread polls the Global values every 50 ms and pushes changes to the UI until
 * TransactionStatus becomes 'Q'. Closing asks for confirmation unless that status is reached or
 * loading failed. The cancel button creates a file in the settings directory.
 */
using BralaRo.Source;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace BralaRo
{
    public partial class SolvanoPaymentWindow : Window
    {
        /// <summary>
        /// Set when loading fails, so that the forced Close skips the confirmation prompt.
        /// </summary>
        private bool force_closing = false;

        public SolvanoPaymentWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GuiTranslation.SolvanoPaymentWindow guiTranslation = new GuiTranslation.SolvanoPaymentWindow();
            this.Tb_RequestedString.Text = guiTranslation.Tb_RequestedString;
            this.Tb_InsertedString.Text = guiTranslation.Tb_InsertedString;
            this.Btn_CancelTransactionContent.Text = guiTranslation.Btn_CancelTransactionContent;

            try
            {
                this.force_closing = false;

                //Posizionamento della finestra in basson a destra
                Rect rect = SystemParameters.WorkArea;
                this.Left = rect.Right - this.Width;
                this.Top = rect.Bottom - this.Height;

                // Runs as a background thread, so it does not keep the process alive once the
                // foreground threads end.
                new Thread(new ThreadStart(() =>
                {
                    int requested = Global.Requested;
                    // Starting at -1 makes the first pass update the display unless the paid
                    // amount is -1; requested is read only once, at thread start.
                    int lastPaidAmount = -1;
                    while (Global.TransactionStatus != 'Q')
                    {
                        if (Global.PaidAmount != lastPaidAmount)
                        {
                            lastPaidAmount = Global.PaidAmount;
                            //necessito di un controllo per la gui thread
                            bool wait_dispatcher = true;
                            // The lambda reads lastPaidAmount by reference. The wait below keeps
                            // the worker from changing it before the UI has shown it.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.tbSaldato.Text = lastPaidAmount.FormatToCurrency();
                                this.tbTotale.Text = requested.FormatToCurrency();
                                wait_dispatcher = false;
                            }));
                            // Polls in 50 ms steps until the UI lambda has run, so the next change
                            // is not read before this one is displayed.
                            while (wait_dispatcher)
                                Thread.Sleep(50);
                        }

                        Thread.Sleep(50);
                    }

                })) { IsBackground = true }.Start();

                this.Activate();
            }
            catch (Exception ex)
            {
                this.force_closing = true;
                MessageBox.Show(ex.Message, "Solvano");
                this.Close();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Answering No cancels the close; a Yes, a forced close or status 'Q' lets it go
            // ahead.
            if (this.force_closing == false && Global.TransactionStatus != 'Q')
            {
                GuiTranslation.SolvanoPaymentWindow guiTranslation = new GuiTranslation.SolvanoPaymentWindow();
                if (MessageBox.Show(guiTranslation.QuestionClosing, "Solvano Automatic Payment Systems",
                                                   MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
        }

        private void Btn_CancelTransaction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Directory is joined without a separator, so it must end with one: C:\Pay\ gives
                // C:\Pay\annulla.txt. The returned stream is closed at once to release the file.
                System.IO.File.Create(Global.Settings.Directory + "annulla.txt").Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Solvano");
            }
        }
    }
}
