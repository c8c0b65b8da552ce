using BralaRo.Source;

namespace BralaRo
{
    /// <summary>
    /// Stato condiviso tra le finestre e il SolvanoWatcher
    /// </summary>
    static class Global
    {
        /// <summary>
        /// Ottiene o imposta le impostazioni del driver
        /// </summary>
        public static SolvanoSettings Settings { get; set; }

        /// <summary>
        /// Ottiene o imposta se nessun Solvano è connesso
        /// </summary>
        public static bool DeviceDisconnected { get; set; }

        /// <summary>
        /// Ottiene o imposta l'importo richiesto in centesimi
        /// </summary>
        public static int Requested { get; set; }

        /// <summary>
        /// Ottiene o imposta l'importo inserito in centesimi
        /// </summary>
        public static int PaidAmount { get; set; }

        /// <summary>
        /// Ottiene o imposta il resto non erogato in centesimi
        /// </summary>
        public static int NotDispensedAmount { get; set; }

        /// <summary>
        /// Ottiene o imposta lo stato della transazione; 'Q' means no transaction is open, so it
        /// starts as 'Q'.
        /// </summary>
        public static char TransactionStatus { get; set; } = 'Q';
    }
}
