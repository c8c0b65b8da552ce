using BralaRo.Source;

namespace BralaRo.GuiTranslation
{
    /// <summary>
    /// Gestisce le traduzioni delle gui per SolvanoPaymentWindow
    /// </summary>
    class SolvanoPaymentWindow
    {
        /// <summary>
        /// Ottiene la traduzione di Tb_RequestedString
        /// </summary>
        public string Tb_RequestedString { get; private set; }
        /// <summary>
        /// Ottiene la traduzione di Tb_InsertedString
        /// </summary>
        public string Tb_InsertedString { get; private set; }
        /// <summary>
        /// Ottiene la traduzione di Btn_CancelTransactionContent
        /// </summary>
        public string Btn_CancelTransactionContent { get; private set; }
        /// <summary>
        /// Ottiene la stringa di richiesta di conferma di chiusura
        /// </summary>
        public string QuestionClosing { get; private set; }
        /// <summary>
        /// Crea una nuova istanza di SolvanoPaymentWindow
        /// </summary>
        public SolvanoPaymentWindow()
        {
            // Language values outside these five leave all four texts null.
            switch (Global.Settings.Language)
            {
                case SolvanoSettings.Translation.Italian:
                    // Each case sets all four properties; a new text must be added to every
                    // branch.
                    Tb_RequestedString = "Totale:";
                    Tb_InsertedString = "Saldato:";
                    Btn_CancelTransactionContent = "Annulla";
                    QuestionClosing = "Sei sicuro?";
                    break;
                case SolvanoSettings.Translation.English:
                    Tb_RequestedString = "Total:";
                    Tb_InsertedString = "Inserted:";
                    Btn_CancelTransactionContent = "Cancel";
                    QuestionClosing = "Are you sure?";
                    break;
                case SolvanoSettings.Translation.Spanish:
                    Tb_RequestedString = "Total:";
                    Tb_InsertedString = "Insertado:";
                    Btn_CancelTransactionContent = "Cancelar";
                    QuestionClosing = "Estás seguro?";
                    break;
                case SolvanoSettings.Translation.French:
                    Tb_RequestedString = "Total:";
                    Tb_InsertedString = "Inséré:";
                    Btn_CancelTransactionContent = "Annuler";
                    QuestionClosing = "Êtes-vous sûr?";
                    break;
                case SolvanoSettings.Translation.German:
                    Tb_RequestedString = "Gesamt:";
                    Tb_InsertedString = "Eingefügt:";
                    Btn_CancelTransactionContent = "Stornieren";
                    QuestionClosing = "Bist du sicher?";
                    break;
            }
        }
    }
}
