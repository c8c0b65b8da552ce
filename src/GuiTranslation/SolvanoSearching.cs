/*
 * Supplies the captions for the IP address label and the connect, settings and start-search
 * buttons, chosen once in the constructor from Global.Settings.Language across five language
 * cases. Each property has a private setter and only the constructor assigns it, so an instance's
 * texts are fixed from creation.
 */
using BralaRo.Source;

namespace BralaRo.GuiTranslation
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal and visible only inside its
    /// assembly.
    /// </summary>
    class SolvanoSearching
    {
        /// <summary>
        /// Ottiene la traduzione di Lbl_IpAddressString
        /// </summary>
        public string Lbl_IpAddressString { get; private set; }
        /// <summary>
        /// Ottiene la traduzione di Btn_Connect
        /// </summary>
        public string Btn_Connect { get; private set; }
        /// <summary>
        /// Ottiene la traduzione di Btn_Settings
        /// </summary>
        public string Btn_Settings { get; private set; }
        /// <summary>
        /// Ottiene la traduzione di Btn_StartSearching
        /// </summary>
        public string Btn_StartSearching { get; private set; }
        /// <summary>
        /// Crea una nuova istanza di SolvanoSearching
        /// </summary>
        public SolvanoSearching()
        {
            // There is no default branch, so for a language value outside the five cases all four
            // properties stay null.
            switch (Global.Settings.Language)
            {
                // Each case must assign all four properties; a case that skipped one would leave
                // that property null for that language only.
                case SolvanoSettings.Translation.Italian:
                    Lbl_IpAddressString = "Indirizzo IP:";
                    Btn_Connect = "Connetti";
                    Btn_Settings = "Impostazioni";
                    Btn_StartSearching = "Avvia ricerca";
                    break;
                case SolvanoSettings.Translation.English:
                    Lbl_IpAddressString = "IP address:";
                    Btn_Connect = "Connect";
                    Btn_Settings = "Settings";
                    Btn_StartSearching = "Start searching";
                    break;
                case SolvanoSettings.Translation.Spanish:
                    Lbl_IpAddressString = "IP address:";
                    Btn_Connect = "Conectar";
                    Btn_Settings = "Ajustes";
                    Btn_StartSearching = "Empezar a buscar";
                    break;
                case SolvanoSettings.Translation.French:
                    Lbl_IpAddressString = "IP address:";
                    Btn_Connect = "Relier";
                    Btn_Settings = "Réglages";
                    Btn_StartSearching = "Commencer à chercher";
                    break;
                case SolvanoSettings.Translation.German:
                    Lbl_IpAddressString = "IP address:";
                    Btn_Connect = "Verbinden";
                    Btn_Settings = "Einstellung";
                    Btn_StartSearching = "Fang an zu suchen";
                    break;
            }
        }
    }
}
