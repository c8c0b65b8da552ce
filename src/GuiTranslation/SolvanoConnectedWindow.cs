using BralaRo.Source;

namespace BralaRo.GuiTranslation
{
    /// <summary>
    /// Gestisce le traduzioni delle gui per SolvanoConnectedWindow
    /// </summary>
    public class SolvanoConnectedWindow
    {
        /// <summary>
        /// Ottiene la trduzione di Lbl_Status
        /// </summary>
        public string Lbl_Status { get; private set; }
        /// <summary>
        /// Ottiene la trduzione di Btn_Settings
        /// </summary>
        public string Btn_Settings { get; private set; }
        /// <summary>
        /// Ottiene la trduzione di Btn_Disconnect
        /// </summary>
        public string Btn_Disconnect { get; private set; }
        /// <summary>
        /// Ottiene la stringa di richiesta di conferma di chiusura
        /// </summary>
        public string QuestionClosing { get; private set; }
        /// <summary>
        /// Crea una nuova istanza di SolvanoConnectedWindow
        /// </summary>
        public SolvanoConnectedWindow()
        {
            // Language values outside these five cases leave every text null.
            switch(Global.Settings.Language)
            {
                case SolvanoSettings.Translation.Italian:
                    // Each case sets every property; a new text needs a line in all five cases.
                    Lbl_Status = "Connesso";
                    Btn_Settings = "Impostazioni";
                    Btn_Disconnect = "Disconnetti";
                    QuestionClosing = "Sei sicuro?";
                    break;
                case SolvanoSettings.Translation.English:
                    Lbl_Status = "Connected";
                    Btn_Settings = "Settings";
                    Btn_Disconnect = "Disconnect";
                    QuestionClosing = "Are you sure?";
                    break;
                case SolvanoSettings.Translation.Spanish:
                    Lbl_Status = "Conectado";
                    Btn_Settings = "Ajustes";
                    Btn_Disconnect = "Desconectar";
                    QuestionClosing = "Estás seguro?";
                    break;
                case SolvanoSettings.Translation.French:
                    Lbl_Status = "Connecté";
                    Btn_Settings = "Réglages";
                    Btn_Disconnect = "Déconnecter";
                    QuestionClosing = "Êtes-vous sûr?";
                    break;
                case SolvanoSettings.Translation.German:
                    Lbl_Status = "Verbunden";
                    Btn_Settings = "Einstellung";
                    Btn_Disconnect = "Trennen";
                    QuestionClosing = "Bist du sicher?";
                    break;
            }
        }
    }
}
