using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BralaRo.Source
{
    /// <summary>
    /// Impostazioni del driver, salvate in un file XML nella cartella del programma accanto ai log
    /// </summary>
    public class SolvanoSettings
    {
        /// <summary>
        /// Lingue disponibili; None means that no language was chosen yet.
        /// </summary>
        public enum Translation { None, Italian, English, Spanish, French, German }

        /// <summary>
        /// Percorso del file delle impostazioni
        /// </summary>
        private static readonly string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                               Process.GetCurrentProcess().ProcessName, "Settings.xml");

        public Translation Language { get; set; }

        /// <summary>
        /// Ottiene o imposta l'indirizzo del Solvano in formato testo
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Ottiene l'indirizzo del Solvano; null when IpAddress is empty or no address.
        /// </summary>
        public IPAddress DeviceIp
        {
            get { return IPAddress.TryParse(IpAddress, out IPAddress ip) ? ip : null; }
        }

        /// <summary>
        /// Ottiene o imposta la chiave dell'HMac dei pacchetti; no window edits it, it is set in
        /// the settings file.
        /// </summary>
        public string TcpKey { get; set; }

        /// <summary>
        /// Ottiene o imposta la cartella osservata, with the trailing separator.
        /// </summary>
        public string Directory { get; set; }

        public bool PaymentWindow { get; set; }
        public bool RejectNegativeAmount { get; set; }
        public bool ConfirmBeforeClosing { get; set; }
        public bool NotDispensedWindow { get; set; }
        public bool DeleteSubtotaleAtPaidAmount { get; set; }
        public bool NotificationCenter { get; set; }
        public bool DeleteAnnullaAtTransactionEnd { get; set; }

        /// <summary>
        /// Ottiene o imposta l'attesa in ms prima di eliminare subtotale.txt
        /// </summary>
        public int DelayDeletingSubtotale { get; set; }
        public int AlertCoinRecycleHigh { get; set; }
        public int BlockCoinRecycleHigh { get; set; }

        /// <summary>
        /// Soglie per canale: Value and Currency name the channel, Level is the threshold (0: no
        /// alert).
        /// </summary>
        public List<ChannelData> AlertMinCoinsChannel { get; set; }
        public List<ChannelData> AlertMinNotesChannel { get; set; }
        public List<ChannelData> AlertMaxCoinsChannel { get; set; }
        public List<ChannelData> AlertMaxNotesChannel { get; set; }

        /// <summary>
        /// Inizializza una nuova istanza con le impostazioni salvate
        /// </summary>
        public SolvanoSettings()
        {
            LoadSettings();
        }

        /// <summary>
        /// Carica dal file la sola lingua
        /// </summary>
        public void LoadLanguage()
        {
            Load(ReadFile(), nameof(Language));
        }

        /// <summary>
        /// Salva la sola lingua, leaving every other saved setting as it was.
        /// </summary>
        public void SaveLanguage()
        {
            XElement file = ReadFile();
            Store(file, nameof(Language));
            WriteFile(file);
        }

        /// <summary>
        /// Ricarica le impostazioni salvate in questa istanza, dropping unsaved edits; a setting
        /// missing from the file gets its default.
        /// </summary>
        public void LoadSettings()
        {
            SetDefaults();
            XElement file = ReadFile();
            try
            {
                foreach (XElement element in file.Elements())
                    Load(file, element.Name.LocalName);
            }
            catch (Exception ex)
            {
                LogWriter.Writelog("Settings: " + ex.Message);
                SetDefaults();
            }
        }

        /// <summary>
        /// Salva tutte le impostazioni
        /// </summary>
        public void SaveSettings()
        {
            XElement file = new XElement("SolvanoSettings");
            foreach (PropertyInfo property in GetType().GetProperties().Where(p => p.CanWrite))
                Store(file, property.Name);
            WriteFile(file);
        }

        private void SetDefaults()
        {
            Language = Translation.None;
            IpAddress = "";
            TcpKey = "";
            Directory = "";
            PaymentWindow = true;
            NotDispensedWindow = true;
            NotificationCenter = true;
            ConfirmBeforeClosing = true;
            RejectNegativeAmount = false;
            DeleteSubtotaleAtPaidAmount = false;
            DeleteAnnullaAtTransactionEnd = false;
            DelayDeletingSubtotale = 0;
            AlertCoinRecycleHigh = 0;
            BlockCoinRecycleHigh = 0;
            AlertMinCoinsChannel = new List<ChannelData>();
            AlertMinNotesChannel = new List<ChannelData>();
            AlertMaxCoinsChannel = new List<ChannelData>();
            AlertMaxNotesChannel = new List<ChannelData>();
        }

        /// <summary>
        /// Each setting is an element named after its property, holding the value as the
        /// XmlSerializer writes it. Unknown elements are passed over.
        /// </summary>
        private void Load(XElement Xml, string Name)
        {
            PropertyInfo property = GetType().GetProperty(Name);
            XElement value = Xml.Element(Name)?.Elements().FirstOrDefault();
            if (property != null && property.CanWrite && value != null)
                property.SetValue(this, new XmlSerializer(property.PropertyType).Deserialize(value.CreateReader()));
        }

        private void Store(XElement Xml, string Name)
        {
            PropertyInfo property = GetType().GetProperty(Name);
            XDocument value = new XDocument();
            using (XmlWriter writer = value.CreateWriter())
                new XmlSerializer(property.PropertyType).Serialize(writer, property.GetValue(this));
            Xml.SetElementValue(Name, null);
            Xml.Add(new XElement(Name, value.Root));
        }

        /// <summary>
        /// A missing file gives an empty one; an unreadable one is logged and gives an empty one.
        /// </summary>
        private static XElement ReadFile()
        {
            try
            {
                if (File.Exists(FileName))
                    return XElement.Load(FileName);
            }
            catch (Exception ex)
            {
                LogWriter.Writelog("Settings: " + ex.Message);
            }
            return new XElement("SolvanoSettings");
        }

        private static void WriteFile(XElement Xml)
        {
            new FileInfo(FileName).Directory.Create();
            Xml.Save(FileName);
        }
    }
}
