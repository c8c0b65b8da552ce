/*
 * Holds fifteen caption strings for a settings screen, filled once in the constructor by a switch
 * on Global.Settings.Language over five languages. The properties have private setters and only
 * the constructor writes them, so a language change reaches the screen only through a new
 * instance. Environment is imported for the line break inside the disconnect message.
 */
using System;
using BralaRo.Source;

namespace BralaRo.GuiTranslation
{   
    /// <summary>
    /// No access modifier is given, so the class is internal to its assembly.
    /// </summary>
    class SolvanoSettingWindow
    {
        /// <summary>
        /// This notice spans two lines, split by Environment.NewLine, which is the host platform's
        /// line ending, so the break follows the operating system rather than a fixed character.
        /// </summary>
        public string Tb_DisconnetSolvanoMessage { get; private set; }
        public string Cb_StrPaymentEncrypted { get; private set; }
        public string Cb_StrPaymentWindow { get; private set; }
        public string Cb_StrRejectNegativeAmount { get; private set; }
        /// <summary>
        /// Caption for the close-confirmation option; the question text itself lives in
        /// QuestionClosing in the payment and connected-window classes.
        /// </summary>
        public string Cb_StrConfirmClosing { get; private set; }
        public string Cb_StrNotifyNotDispensed { get; private set; }
        /// <summary>
        /// The file name subtotale.txt is written verbatim in every language case, so renaming the
        /// file means editing all five captions here and in Str_DelayDeletingSubtotale.
        /// </summary>
        public string Cb_StrDeleteSubtotaleBeforeDispensing { get; private set; }
        public string Cb_StrNotifyCenter { get; private set; }
        public string Btn_Cancel { get; private set; }
        public string Btn_Save { get; private set; }
        public string Btn_SelectFolder { get; private set; }
        /// <summary>
        /// The unit suffix (ms) exists only inside this caption text, repeated in all five cases.
        /// </summary>
        public string Str_DelayDeletingSubtotale { get; private set; }
        /// <summary>
        /// Like subtotale.txt, annulla.txt is kept untranslated inside each language's sentence.
        /// </summary>
        public string Cb_DeleteAnnullaAtTransactionEnd { get; private set; }
        /// <summary>
        /// The two coin-recycler captions are separate strings, and each of the five cases sets
        /// both.
        /// </summary>
        public string Str_AlertCoinRecycleHigh { get; private set; }
        public string Str_BlockCoinRecycleHigh { get; private set; }
        /// <summary>
        /// Reads Global.Settings.Language at construction time only, so an instance created before
        /// the language setting is loaded keeps the earlier language's captions.
        /// </summary>
        public SolvanoSettingWindow()
        {
            // Without a default branch, any language value outside the five cases leaves all
            // fifteen properties null.
            switch (Global.Settings.Language)
            {
                // Every case assigns the same fifteen properties in the same order, which makes a
                // missing assignment easy to spot when a language or a caption is added.
                case SolvanoSettings.Translation.Italian:
                    Tb_DisconnetSolvanoMessage = "Disconetti il Solvano" + Environment.NewLine + "per visualizzare questa pagina";
                    Cb_StrPaymentEncrypted = "Cripta scambio dati";
                    Cb_StrPaymentWindow = "Finestra di pagamento";
                    Cb_StrRejectNegativeAmount = "Rifuta importi negativi";
                    Cb_StrConfirmClosing = "Conferma chiusura";
                    Cb_StrNotifyNotDispensed = "Notifica non erogato";
                    Cb_StrDeleteSubtotaleBeforeDispensing = "Elimina subtotale.txt a importo saldato";
                    Cb_StrNotifyCenter = "Centro notifiche";
                    Btn_Cancel = "Annulla";
                    Btn_Save = "Salva";
                    Btn_SelectFolder = "Scegli";
                    Str_DelayDeletingSubtotale = "Attesa eliminazione subtotale.txt (ms)";
                    Cb_DeleteAnnullaAtTransactionEnd = "Elimina annulla.txt a fine transazione";
                    Str_AlertCoinRecycleHigh = "Alert riciclatore monete pieno";
                    Str_BlockCoinRecycleHigh = "Blocco riciclatore monete pieno";
                    break;
                case SolvanoSettings.Translation.English:
                    Tb_DisconnetSolvanoMessage = "Please disconnect Solvano" + Environment.NewLine + "to visualize this page";
                    Cb_StrPaymentEncrypted = "Payment encrypted";
                    Cb_StrPaymentWindow = "Payment window";
                    Cb_StrRejectNegativeAmount = "Reject negative amounts";
                    Cb_StrConfirmClosing = "Close confirm";
                    Cb_StrNotifyNotDispensed = "Notify not dispensed";
                    Cb_StrDeleteSubtotaleBeforeDispensing = "Delete subtotale.txt before dispensing";
                    Cb_StrNotifyCenter = "Notifications center";
                    Btn_Cancel = "Cancel";
                    Btn_Save = "Save";
                    Btn_SelectFolder = "Select";
                    Str_DelayDeletingSubtotale = "Expected subtotale.txt deletion (ms)";
                    Cb_DeleteAnnullaAtTransactionEnd = "Delete annulla.txt at the end of the transaction";
                    Str_AlertCoinRecycleHigh = "Alert coin recycle full";
                    Str_BlockCoinRecycleHigh = "Block coin recycle full";
                    break;
                // Spanish and the later cases follow the Italian order exactly; a new property
                // must be assigned in each of them to be non-null for that language.
                case SolvanoSettings.Translation.Spanish:
                    Tb_DisconnetSolvanoMessage = "Por favor desconecte Solvano" + Environment.NewLine + "para visualizar esta pagina";
                    Cb_StrPaymentEncrypted = "Pago encriptado";
                    Cb_StrPaymentWindow = "Ventana de pago";
                    Cb_StrRejectNegativeAmount = "Rechazar cantidades negativas";
                    Cb_StrConfirmClosing = "Cerrar confirmar";
                    Cb_StrNotifyNotDispensed = "Notificar no dispensado";
                    Cb_StrDeleteSubtotaleBeforeDispensing = "Delete subtotale.txt before dispensing";
                    Cb_StrNotifyCenter = "Centro de notificaciones";
                    Btn_Cancel = "Cancelar";
                    Btn_Save = "Salvar";
                    Btn_SelectFolder = "Seleccionar";
                    Str_DelayDeletingSubtotale = "Esperando la eliminación de subtotale.txt (ms)";
                    Cb_DeleteAnnullaAtTransactionEnd = "Elimine annulla.txt al final de la transacción";
                    Str_AlertCoinRecycleHigh = "Alerta de reciclaje de monedas lleno";
                    Str_BlockCoinRecycleHigh = "Bloque de reciclaje de monedas lleno";
                    break;
                // Accented characters such as é and è sit directly in the literals, so the source
                // file's encoding must keep them intact when saved.
                case SolvanoSettings.Translation.French:
                    Tb_DisconnetSolvanoMessage = "S'il vous plaît déconnecter Solvano" + Environment.NewLine + "pour visualiser cette page";
                    Cb_StrPaymentEncrypted = "Paiement crypté";
                    Cb_StrPaymentWindow = "Fenêtre de paiement";
                    Cb_StrRejectNegativeAmount = "Rejeter les montants négatifs";
                    Cb_StrConfirmClosing = "Fermer confirmer";
                    Cb_StrNotifyNotDispensed = "Notifier non distribué";
                    Cb_StrDeleteSubtotaleBeforeDispensing = "Delete subtotale.txt before dispensing";
                    Cb_StrNotifyCenter = "Centre de notifications";
                    Btn_Cancel = "Annuler";
                    Btn_Save = "Sauvegarder";
                    Btn_SelectFolder = "Sélectionner";
                    Str_DelayDeletingSubtotale = "En attente de suppression de subtotale.txt (ms)";
                    Cb_DeleteAnnullaAtTransactionEnd = "Supprimer annulla.txt à la fin de la transaction";
                    Str_AlertCoinRecycleHigh = "Alerte pièce recycler plein";
                    Str_BlockCoinRecycleHigh = "Bloquer le recyclage complet";
                    break;
                case SolvanoSettings.Translation.German:
                    Tb_DisconnetSolvanoMessage = "Trennen Sie bitte Solvano" + Environment.NewLine + "um diese Seite zu visualisieren";
                    Cb_StrPaymentEncrypted = "Zahlung verschlüsselt";
                    Cb_StrPaymentWindow = "Zahlungsfenster";
                    Cb_StrRejectNegativeAmount = "Negative Beträge ablehnen";
                    Cb_StrConfirmClosing = "Schließen Sie die Bestätigung";
                    Cb_StrNotifyNotDispensed = "Benachrichtigung nicht ausgegeben";
                    Cb_StrDeleteSubtotaleBeforeDispensing = "Delete subtotale.txt before dispensing";
                    Cb_StrNotifyCenter = "Benachrichtigungscenter";
                    Btn_Cancel = "Stornieren";
                    Btn_Save = "Sparen";
                    Btn_SelectFolder = "Auswählen";
                    Str_DelayDeletingSubtotale = "Warten auf das Löschen der subtotale.txt (ms)";
                    Cb_DeleteAnnullaAtTransactionEnd = "Löschen Sie die Datei annulla.txt am Ende der Transaktion";
                    Str_AlertCoinRecycleHigh = "Alarmmünze recyceln voll";
                    Str_BlockCoinRecycleHigh = "Blockieren Sie die Wiederverwertung von Münzen";
                    // After the switch the constructor returns without any check, so callers get
                    // whatever the matched case set, or nulls.
                    break;
            }
        }
    }
}
