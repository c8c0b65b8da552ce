/*
 * Shows the device driver settings and lets the user edit the shared Global.Settings object. On
 * load it picks which grid to show from Global.DeviceDisconnected, sets the window's DataContext
 * to Global.Settings, fills control captions from a translation object, and builds one
 * label-plus-textbox row for each entry in four alert channel lists. Text edits in those rows are
 * written straight back into the Level of the matching list entry. Save calls SaveSettings and
 * Cancel calls LoadSettings, both then close the window, and Window_Closed calls LoadSettings once
 * more.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Policy;
using System.IO;
using Path = System.IO.Path;
using System.Windows.Media.Animation;

namespace BralaRo
{
    /// <summary>
    /// Finestra delle impostazioni del driver.
    /// </summary>
    public partial class SolvanoSettingWindow : Window
    {
        public SolvanoSettingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the window is loaded, so the named XAML elements exist. The rows built here
        /// must keep the shape the TextChanged handlers walk: an outer horizontal StackPanel
        /// holding a label StackPanel with no Tag, then a value StackPanel whose Tag is the channel
        /// Value and whose first child is the TextBox.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Exactly one of the two grids is visible. The choice is made from the flag read once
            // here, so a change to the flag while the window is open is not reflected.
            if (Global.DeviceDisconnected)
            {
                Grid_SolvanoConnected.Visibility = Visibility.Hidden;
                Grid_SolvanoDisconnected.Visibility = Visibility.Visible;
            }
            else
            {
                Grid_SolvanoConnected.Visibility = Visibility.Visible;
                Grid_SolvanoDisconnected.Visibility = Visibility.Hidden;
            }

            // Bindings in the window resolve against the same settings object that SaveSettings
            // and LoadSettings are called on.
            DataContext = Global.Settings;
            // A new translation object is created on each load and only its string properties are
            // read, to set the captions below.
            BralaRo.GuiTranslation.SolvanoSettingWindow lang = new GuiTranslation.SolvanoSettingWindow();

            Cb_PaymentEncrypted.Content = lang.Cb_StrPaymentEncrypted;
            Cb_PaymentWindow.Content = lang.Cb_StrPaymentWindow;
            Cb_RejectNegativeAmount.Content = lang.Cb_StrRejectNegativeAmount;
            Cb_ConfirmBeforeClosing.Content = lang.Cb_StrConfirmClosing;
            Cb_NotDispensedWindow.Content = lang.Cb_StrNotifyNotDispensed;
            Cb_DeleteSubtotaleAtPaidAmount.Content = lang.Cb_StrDeleteSubtotaleBeforeDispensing;
            Cb_NotificationCenter.Content = lang.Cb_StrNotifyCenter;
            Cb_DeleteAnnullaAtTransactionEnd.Content = lang.Cb_DeleteAnnullaAtTransactionEnd;
            Btn_SelectFolderContent.Text = lang.Btn_SelectFolder;
            Btn_AnnullaContent.Text = lang.Btn_Cancel;
            Btn_SalvaContent.Text = lang.Btn_Save;
            Tb_DisconnetSolvanoMessage.Text = lang.Tb_DisconnetSolvanoMessage;
            Str_DelaySubtotale.Text = lang.Str_DelayDeletingSubtotale;
            Str_AlertCoinRecycleHigh.Text = lang.Str_AlertCoinRecycleHigh;
            Str_BlockCoinRecycleHigh.Text = lang.Str_BlockCoinRecycleHigh;

            // Builds one row per minimum coin alert channel. For an entry with Value 200 and Level
            // 5, the row shows the formatted 200 plus its Currency and a box holding "5". An empty
            // list leaves the panel empty.
            for (int i = 0; i < Global.Settings.AlertMinCoinsChannel.Count; i++)
            {
                StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };

                StackPanel sp_1 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
                TextBlock tb_1 = new TextBlock() { Text = Source.Utilities.FormatToCurrency(Global.Settings.AlertMinCoinsChannel[i].Value) + " " + Global.Settings.AlertMinCoinsChannel[i].Currency };
                sp_1.Children.Add(tb_1);

                // This Tag is the key the coin minimum handler uses to find the list entry the row
                // belongs to. The label panel above has no Tag, so the handler skips it.
                StackPanel sp_2 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Tag = Global.Settings.AlertMinCoinsChannel[i].Value, MinWidth = 50 };
                // The box's own Tag also holds the Value, but the handlers read the Tag of the
                // enclosing panel, not this one.
                var tb_2 = new TextBox() { TextAlignment = TextAlignment.Center, Text = Global.Settings.AlertMinCoinsChannel[i].Level.ToString(), Tag = Global.Settings.AlertMinCoinsChannel[i].Value };
                tb_2.TextChanged += CtrlTextBox_Coins_Min_TextChanged;
                // Focusing the box clears it, so the user types a new level from scratch.
                tb_2.GotFocus += CtrlTextBox_GotFocus;
                sp_2.Children.Add(tb_2);

                sp.Children.Add(sp_1);
                sp.Children.Add(sp_2);

                Sp_CoinsChannelMin.Children.Add(sp);
            }

            // Same row layout as the coin loop, for the minimum note alert list and its own
            // handler.
            for (int i = 0; i < Global.Settings.AlertMinNotesChannel.Count; i++)
            {
                StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };

                StackPanel sp_1 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
                TextBlock tb_1 = new TextBlock() { Text = Source.Utilities.FormatToCurrency(Global.Settings.AlertMinNotesChannel[i].Value) + " " + Global.Settings.AlertMinNotesChannel[i].Currency };
                sp_1.Children.Add(tb_1);

                StackPanel sp_2 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Tag = Global.Settings.AlertMinNotesChannel[i].Value, MinWidth = 50 };
                var tb_2 = new TextBox() { TextAlignment = TextAlignment.Center, Text = Global.Settings.AlertMinNotesChannel[i].Level.ToString(), Tag = Global.Settings.AlertMinNotesChannel[i].Value };
                tb_2.TextChanged += CtrlTextBox_Notes_Min_TextChanged;
                tb_2.GotFocus += CtrlTextBox_GotFocus;
                sp_2.Children.Add(tb_2);

                sp.Children.Add(sp_1);
                sp.Children.Add(sp_2);

                Sp_NotesChannelMin.Children.Add(sp);
            }

            // Same row layout, for the maximum coin alert list.
            for (int i = 0; i < Global.Settings.AlertMaxCoinsChannel.Count; i++)
            {
                StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };

                StackPanel sp_1 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
                TextBlock tb_1 = new TextBlock() { Text = Source.Utilities.FormatToCurrency(Global.Settings.AlertMaxCoinsChannel[i].Value) + " " + Global.Settings.AlertMaxCoinsChannel[i].Currency };
                sp_1.Children.Add(tb_1);

                StackPanel sp_2 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Tag = Global.Settings.AlertMaxCoinsChannel[i].Value, MinWidth = 50 };
                var tb_2 = new TextBox() { TextAlignment = TextAlignment.Center, Text = Global.Settings.AlertMaxCoinsChannel[i].Level.ToString(), Tag = Global.Settings.AlertMaxCoinsChannel[i].Value };
                tb_2.TextChanged += CtrlTextBox_Coins_Max_TextChanged;
                tb_2.GotFocus += CtrlTextBox_GotFocus;
                sp_2.Children.Add(tb_2);

                sp.Children.Add(sp_1);
                sp.Children.Add(sp_2);

                Sp_CoinsChannelMax.Children.Add(sp);
            }

            // Same row layout, for the maximum note alert list.
            for (int i = 0; i < Global.Settings.AlertMaxNotesChannel.Count; i++)
            {
                StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };

                StackPanel sp_1 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
                TextBlock tb_1 = new TextBlock() { Text = Source.Utilities.FormatToCurrency(Global.Settings.AlertMaxNotesChannel[i].Value) + " " + Global.Settings.AlertMaxNotesChannel[i].Currency };
                sp_1.Children.Add(tb_1);

                StackPanel sp_2 = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Tag = Global.Settings.AlertMaxNotesChannel[i].Value, MinWidth = 50 };
                var tb_2 = new TextBox() { TextAlignment = TextAlignment.Center, Text = Global.Settings.AlertMaxNotesChannel[i].Level.ToString(), Tag = Global.Settings.AlertMaxNotesChannel[i].Value };
                tb_2.TextChanged += CtrlTextBox_Notes_Max_TextChanged;
                tb_2.GotFocus += CtrlTextBox_GotFocus;
                sp_2.Children.Add(tb_2);

                sp.Children.Add(sp_1);
                sp.Children.Add(sp_2);

                Sp_NotesChannelMax.Children.Add(sp);
            }
        }

        /// <summary>
        /// Fires on every close, including those started by Save and Cancel and the title bar close
        /// button. Closing without Save therefore ends with a LoadSettings call and no SaveSettings
        /// call.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Global.Settings.LoadSettings();
        }

        #region FUNZIONI CTRL
        /// <summary>
        /// Edits Global.Settings.Directory directly. Like the other edits, it is kept by
        /// SaveSettings or followed by LoadSettings.
        /// </summary>
        private void Btn_SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog openFolderDlg = new System.Windows.Forms.FolderBrowserDialog();
            if (openFolderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!string.IsNullOrWhiteSpace(openFolderDlg.SelectedPath))
                {
                    // Trims the chosen path and appends a backslash, so a selection of C:\Data
                    // becomes C:\Data\. A drive root such as C:\ ends up with two trailing
                    // separators.
                    Tb_FolderPath.Text = openFolderDlg.SelectedPath.Trim() + "\\";
                    Global.Settings.Directory = Tb_FolderPath.Text;
                }
            }
        }

        /// <summary>
        /// Takes effect at once through the utility method, independent of Save and Cancel.
        /// </summary>
        private void Btn_SetDHCP_Click(object sender, RoutedEventArgs e)
        {
            Source.Utilities.SetTrustedModeDHCP();
        }

        private void Btn_SetStatic_Click(object sender, RoutedEventArgs e)
        {
            // The three texts are only trimmed here. Any format check is left to the utility
            // method.
            Source.Utilities.SetTrustedModeStatic(Tb_IpAddress.Text.Trim(), Tb_SubnetMask.Text.Trim(), Tb_DefaultGateway.Text.Trim());
        }

        /// <summary>
        /// LoadSettings runs here and again in Window_Closed when Close fires it.
        /// </summary>
        private void Btn_Annulla_Click(object sender, RoutedEventArgs e)
        {
            Global.Settings.LoadSettings();

            this.Close();
        }

        /// <summary>
        /// SaveSettings must run before Close, because Close raises Window_Closed, which then calls
        /// LoadSettings.
        /// </summary>
        private void Btn_Salva_Click(object sender, RoutedEventArgs e)
        {
            Global.Settings.SaveSettings();

            this.Close();
        }

        /// <summary>
        /// Runs on every keystroke in any minimum note box. It rescans every row in the panel and
        /// rewrites the Level of each row, not only the row of the box that changed. Example: a row
        /// tagged 20 whose box reads "3" sets the Level of the list entry with Value 20 to 3.
        /// </summary>
        private void CtrlTextBox_Notes_Min_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The outer catch covers the foreach casts. A child that is not a StackPanel throws
            // there, and the update stops for all remaining rows.
            try
            {
                foreach (StackPanel spRow in Sp_NotesChannelMin.Children)
                {
                    foreach (StackPanel spSub in spRow.Children)
                    {
                        // Only the value panel carries a Tag, so the label panel is skipped.
                        if (spSub.Tag != null)
                        {
                            // This per-row catch means non-numeric text such as "3a" makes
                            // int.Parse throw. That row's Level is left unchanged and the
                            // remaining rows are still processed.
                            try
                            {
                                int value = int.Parse(spSub.Tag.ToString());

                                for (int i = 0; i < Global.Settings.AlertMinNotesChannel.Count; i++)
                                {
                                    if (value == Global.Settings.AlertMinNotesChannel[i].Value)
                                    {
                                        // An empty box, as left by the GotFocus clear, keeps the
                                        // previous Level instead of failing the parse.
                                        if ((spSub.Children[0] as TextBox).Text != "")
                                        {
                                            Global.Settings.AlertMinNotesChannel[i].Level = int.Parse((spSub.Children[0] as TextBox).Text);
                                        }
                                        // Stops at the first entry with a matching Value. If two
                                        // entries share a Value, both rows write into the first
                                        // entry, and the later row wins.
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same scan and write-back as the note minimum handler, over the coin minimum panel and
        /// list.
        /// </summary>
        private void CtrlTextBox_Coins_Min_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                foreach (StackPanel spRow in Sp_CoinsChannelMin.Children)
                {
                    foreach (StackPanel spSub in spRow.Children)
                    {
                        if (spSub.Tag != null)
                        {
                            try
                            {
                                int value = int.Parse(spSub.Tag.ToString());

                                for (int i = 0; i < Global.Settings.AlertMinCoinsChannel.Count; i++)
                                {
                                    if (value == Global.Settings.AlertMinCoinsChannel[i].Value)
                                    {
                                        if ((spSub.Children[0] as TextBox).Text != "")
                                        {
                                            Global.Settings.AlertMinCoinsChannel[i].Level = int.Parse((spSub.Children[0] as TextBox).Text);
                                        }
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same scan and write-back, over the note maximum panel and list.
        /// </summary>
        private void CtrlTextBox_Notes_Max_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                foreach (StackPanel spRow in Sp_NotesChannelMax.Children)
                {
                    foreach (StackPanel spSub in spRow.Children)
                    {
                        if (spSub.Tag != null)
                        {
                            try
                            {
                                int value = int.Parse(spSub.Tag.ToString());

                                for (int i = 0; i < Global.Settings.AlertMaxNotesChannel.Count; i++)
                                {
                                    if (value == Global.Settings.AlertMaxNotesChannel[i].Value)
                                    {
                                        if ((spSub.Children[0] as TextBox).Text != "")
                                        {
                                            Global.Settings.AlertMaxNotesChannel[i].Level = int.Parse((spSub.Children[0] as TextBox).Text);
                                        }
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same scan and write-back, over the coin maximum panel and list.
        /// </summary>
        private void CtrlTextBox_Coins_Max_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                foreach (StackPanel spRow in Sp_CoinsChannelMax.Children)
                {
                    foreach (StackPanel spSub in spRow.Children)
                    {
                        if (spSub.Tag != null)
                        {
                            try
                            {
                                int value = int.Parse(spSub.Tag.ToString());

                                for (int i = 0; i < Global.Settings.AlertMaxCoinsChannel.Count; i++)
                                {
                                    if (value == Global.Settings.AlertMaxCoinsChannel[i].Value)
                                    {
                                        if ((spSub.Children[0] as TextBox).Text != "")
                                        {
                                            Global.Settings.AlertMaxCoinsChannel[i].Level = int.Parse((spSub.Children[0] as TextBox).Text);
                                        }
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clearing raises TextChanged with empty text, which the handlers skip. The Level keeps
        /// its old value until digits are typed, and a box left empty shows nothing while the
        /// setting holds the earlier level.
        /// </summary>
        private void CtrlTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Clear();
        }
        #endregion
    }
}
