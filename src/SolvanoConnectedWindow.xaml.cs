/*
 * Shows a small status window, minimized at the bottom right of the work area, while a device is
 * connected, and turns events from a SolvanoWatcher into pop-up windows. Window_Loaded creates the
 * watcher and subscribes three handlers, and each handler queues its window work on the UI
 * dispatcher with BeginInvoke. Changing the directory in settings re-initializes the watcher.
 * Disconnect opens the search window and closes this one, and closing disposes the watcher after
 * closing any open payment and notification windows.
 */
using BralaRo.Source;
using System;
using System.Windows;
using System.Windows.Controls;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for SolvanoConnectedWindow.xaml
    /// </summary>
    public partial class SolvanoConnectedWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded rather than the constructor, so it is null until the window has
        /// loaded; it is disposed in Window_Closing.
        /// </summary>
        SolvanoWatcher watcher;
        /// <summary>
        /// Set only by Disconnect, so that its own Close call skips the confirmation prompt in
        /// Window_Closing.
        /// </summary>
        bool closeCall = false;

        /// <summary>
        /// Holds the window opened by the latest TRANSACTION_START, which TRANSACTION_END closes.
        /// </summary>
        private SolvanoPaymentWindow paymentWindow;
        /// <summary>
        /// Reused for every notification until it reports itself closed, then replaced by a new
        /// window.
        /// </summary>
        private SolvanoNotificationWindow notificationWindow;

        public SolvanoConnectedWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.closeCall = false;
            Global.DeviceDisconnected = false;

            //Posizionamento della finestra in basson a destra
            Rect rect = SystemParameters.WorkArea;
            // Anchors the window to the bottom-right corner: with a 1920x1040 work area and a
            // 300x200 window, Left is 1620 and Top is 840.
            this.Left = rect.Right - this.Width;
            this.Top = rect.Bottom - this.Height;

            //Inizializzata l'istanza del watcher, con puntatori agli eventi
            this.watcher = new SolvanoWatcher();
            this.watcher.OnActionChanged += Watcher_OnActionChanged;
            this.watcher.OnNotificationRecived += Watcher_OnNotificationRecived;
            this.watcher.OnTransactionLocked += Watcher_OnTransactionLocked;

            //Minimizza la finestra
            this.WindowState = WindowState.Minimized;

            GuiTranslation.SolvanoConnectedWindow guiTranslation = new GuiTranslation.SolvanoConnectedWindow();
            this.Lbl_Status.Content = guiTranslation.Lbl_Status;
            this.Btn_SettingsContent.Text = guiTranslation.Btn_Settings;
            this.Btn_DisconnectContent.Text = guiTranslation.Btn_Disconnect;
            this.Lbl_IpAddress.Content = Global.Settings.IpAddress;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The prompt is skipped when Disconnect started the close; answering No cancels the
            // close and returns before the watcher is disposed.
            if (Global.Settings.ConfirmBeforeClosing == true && this.closeCall == false)
            {
                GuiTranslation.SolvanoConnectedWindow guiTranslation = new GuiTranslation.SolvanoConnectedWindow();

                if (MessageBox.Show(guiTranslation.QuestionClosing, "Solvano", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Each close is wrapped on its own so that a failure does not skip the other close or
            // the watcher disposal; closing the payment window runs its Closing handler, which can
            // still ask the user to confirm.
            try
            {
                if (notificationWindow != null)
                    notificationWindow.Close();
            }
            catch { }

            try
            {
                if (paymentWindow != null)
                    paymentWindow.Close();
            }
            catch { }


            LogWriter.Writelog("Exit");
            this.watcher.Dispose();
        }

        private void Btn_Disconnect_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Writelog("Disconnect");

            // Set before Close so that Window_Closing does not ask for confirmation.
            this.closeCall = true;
            Global.DeviceDisconnected = true;
            //Show finestra ricerca
            SolvanoSearching searching = new SolvanoSearching();
            searching.Show();

            //Close finestra corrente
            this.Close();
        }

        private void Btn_Settings_Click(object sender, RoutedEventArgs e)
        {
            string previousDirectory = Global.Settings.Directory;

            SolvanoSettingWindow solvanoSetting = new SolvanoSettingWindow();
            // ShowDialog blocks until the settings window closes, so the comparison sees the
            // edited directory; the watcher is re-initialized only when the directory changed.
            solvanoSetting.ShowDialog();

            if (Global.Settings.Directory != previousDirectory)
            {
                this.watcher.Initialize();
            }
        }

        /// <summary>
        /// The catch covers only the queueing, because the lambdas run later on the UI thread,
        /// outside this try block.
        /// </summary>
        private void Watcher_OnActionChanged(SolvanoWatcher.SolvanoAction Action)
        {
            try
            {
                switch (Action)
                {
                    case SolvanoWatcher.SolvanoAction.TRANSACTION_START:
                        if (Global.Settings.PaymentWindow == false)
                            break;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.paymentWindow = new SolvanoPaymentWindow();
                            this.paymentWindow.Show();
                        }));
                        break;


                    case SolvanoWatcher.SolvanoAction.TRANSACTION_END:
                        if (Global.Settings.PaymentWindow == false)
                            break;

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Checked on the UI thread, after the start's lambda that creates the window.
                            if (this.paymentWindow != null)
                                this.paymentWindow.Close();
                        }));

                        break;

                    case SolvanoWatcher.SolvanoAction.TRANSACTION_NOT_DISPENSED:
                        if (Global.Settings.NotDispensedWindow == false)
                            break;

                        // No field keeps this window, so each not-dispensed event opens a new one
                        // and several can be open at once.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                SolvanoNotDispensedWindow window = new SolvanoNotDispensedWindow();
                                window.Show(Global.NotDispensedAmount.FormatToCurrency());
                            }
                        ));

                        break;

                }
            }
            catch (Exception ex)
            {
                LogWriter.Writelog(ex.Message);
            }
        }

        private void Watcher_OnNotificationRecived(string Message)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.notificationWindow == null || this.notificationWindow.IsWindowClosed == true)
                    {
                        this.notificationWindow = new SolvanoNotificationWindow();
                    }

                    this.notificationWindow.PrintNotification(Message);
                }
            ));
        }

        /// <summary>
        /// Each locked event opens a new notice window with a fixed message.
        /// </summary>
        private void Watcher_OnTransactionLocked()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SolvanoImportantNotify notify = new SolvanoImportantNotify();
                    notify.Show("Riciclatore monete pieno");
                }

            ));
        }
    }
}
