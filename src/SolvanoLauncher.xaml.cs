/*
 * Startup window that chooses which window to open, then closes itself. It exits at once if
 * another process with the same name is running. Otherwise it loads the settings and the language
 * into Global and marks the device as disconnected. If no language is set, it asks for one with a
 * modal picker. It then opens the connected window if the device at the saved IP answers, or the
 * searching window if not. Any exception falls back to the searching window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BralaRo.Source;
using System.Diagnostics;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for SolvanoLauncher.xaml
    /// </summary>
    public partial class SolvanoLauncher : Window
    {
        public SolvanoLauncher()
        {
            try
            {
                // The count includes this process, so more than one means another instance already
                // runs, and this one closes before touching the settings.
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    this.Close(); return;
                }

                Global.Settings = new SolvanoSettings();
                Global.Settings.LoadLanguage();
                Global.DeviceDisconnected = true;

                if (Global.Settings.Language.Equals(SolvanoSettings.Translation.None))
                {
                    SolvanoSelectLanguageWindow selectLanguage = new SolvanoSelectLanguageWindow();
                    selectLanguage.ShowDialog();

                    // Checked again once the modal picker closes; still None means no language was
                    // chosen, so startup stops without opening another window.
                    if (Global.Settings.Language.Equals(SolvanoSettings.Translation.None))
                    {
                        this.Close(); return;
                    }
                }

                if (Utilities.IsDeviceConnected(Global.Settings.DeviceIp))
                {
                    SolvanoConnectedWindow connected = new SolvanoConnectedWindow();
                    connected.Show();
                }

                else
                {
                    SolvanoSearching searching = new SolvanoSearching();
                    searching.Show();
                }
            }
            catch (Exception)
            {
                // A failure while loading the settings or checking the device lands here and opens
                // the same searching window as the not-connected path.
                SolvanoSearching searching = new SolvanoSearching();
                searching.Show();
            }
            this.Close();
        }
    }
}
