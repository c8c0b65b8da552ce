namespace BralaRo.Source
{
    /// <summary>
    /// Rappresenta i dati di un canale
    /// </summary>
    public class ChannelData
    {
        /// <summary>
        /// Ottiene o imposta il valore di una singola unità del canale
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Ottiene o imposta il livello del canale
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Ottiene o imposta una valuta specifica del canale
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Inizializza una nuova istanza di ChannelData
        /// </summary>
        public ChannelData()
        {
            // Defaults leave Currency as an empty string rather than null, so callers can read it
            // without a null check.
            Value = 0;
            Level = 0;
            Currency = "";
        }

        /// <summary>
        /// Inizializza una nuova istanza di ChannelData
        /// </summary>
        /// <param name="Value">Valore associato al canale</param>
        /// <param name="Level">Livello associato al canale</param>
        /// <param name="Currency">Valuta specifica del canale</param>
        public ChannelData(int Value, int Level, string Currency)
        {
            // Values are stored as given; no range check is made on Value or Level and Currency
            // may be null.
            this.Value = Value;
            this.Level = Level;
            this.Currency = Currency;
        }

        /// <summary>
        /// Inizializza una nuova istanza di ChannelData
        /// </summary>
        /// <param name="Item">Oggetto dal quale copiare i valori</param>
        public ChannelData(ChannelData Item)
        {
            // Copies field by field; Item must not be null. Currency is a string, so sharing the
            // reference is enough for an independent copy.
            Value = Item.Value;
            Level = Item.Level;
            Currency = Item.Currency;
        }
    }
}
