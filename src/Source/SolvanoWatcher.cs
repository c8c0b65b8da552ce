using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BralaRo.Source
{
    /// <summary>
    /// Osserva la cartella del gestionale e gestisce le transazioni sul Solvano: subtotale.txt
    /// starts one, annulla.txt cancels it. Events are raised on the watcher's threads.
    /// </summary>
    class SolvanoWatcher
    {
        public enum SolvanoAction { TRANSACTION_START, TRANSACTION_END, TRANSACTION_NOT_DISPENSED }

        public event Action<SolvanoAction> OnActionChanged;
        public event Action<string> OnNotificationRecived;
        public event Action OnTransactionLocked;

        /// <summary>
        /// Byte della valuta euro, as GetCoinList reads it
        /// </summary>
        private const byte CURRENCY_EURO = 0x3A;

        private FileSystemWatcher fileWatcher;
        private SolvanoCommand command;
        private readonly object sync = new object();
        private bool transactionOpen, cancelled, disposed;
        private int docNumber;
        /// <summary>
        /// Last write time of the last subtotale.txt read, so that the several events of one
        /// write are dealt with once.
        /// </summary>
        private DateTime lastSubtotale;

        public SolvanoWatcher()
        {
            Initialize();
        }

        /// <summary>
        /// (Ri)avvia l'osservazione di Global.Settings.Directory e legge i canali del Solvano
        /// </summary>
        public void Initialize()
        {
            if (fileWatcher != null)
                fileWatcher.Dispose();
            fileWatcher = null;
            command = new SolvanoCommand(Global.Settings.DeviceIp, 50100);

            if (!Directory.Exists(Global.Settings.Directory))
                LogWriter.Writelog("Directory not found: " + Global.Settings.Directory);
            else
            {
                // Both files match *.txt; the handler tells them apart by name.
                fileWatcher = new FileSystemWatcher(Global.Settings.Directory, "*.txt");
                fileWatcher.Created += FileWatcher_Changed;
                fileWatcher.Changed += FileWatcher_Changed;
                fileWatcher.EnableRaisingEvents = true;
            }

            new Thread(AddNewChannels) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Ferma l'osservazione della cartella e il polling della transazione
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            if (fileWatcher != null)
                fileWatcher.Dispose();
        }

        /// <summary>
        /// Adds each channel of the device that the alert lists lack, with level 0 (no alert), so
        /// that the settings window shows a row for it.
        /// </summary>
        private void AddNewChannels()
        {
            List<ChannelData> coins = null, notes = null;
            command.GetCoinList(ref coins, false);
            command.GetNoteList(ref notes, false);

            bool added = AddChannels(coins, Global.Settings.AlertMinCoinsChannel) | AddChannels(coins, Global.Settings.AlertMaxCoinsChannel)
                       | AddChannels(notes, Global.Settings.AlertMinNotesChannel) | AddChannels(notes, Global.Settings.AlertMaxNotesChannel);
            if (added)
                Global.Settings.SaveSettings();
        }

        private static bool AddChannels(List<ChannelData> Channels, List<ChannelData> AlertList)
        {
            bool added = false;
            foreach (ChannelData channel in Channels)
            {
                if (FindChannel(AlertList, channel) == null)
                {
                    AlertList.Add(new ChannelData(channel.Value, 0, channel.Currency));
                    added = true;
                }
            }
            return added;
        }

        private static ChannelData FindChannel(List<ChannelData> AlertList, ChannelData Channel)
        {
            return AlertList.FirstOrDefault(a => a.Value == Channel.Value && a.Currency == Channel.Currency);
        }

        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (string.Equals(e.Name, "subtotale.txt", StringComparison.OrdinalIgnoreCase))
                StartFromSubtotale(e.FullPath);
            else if (string.Equals(e.Name, "annulla.txt", StringComparison.OrdinalIgnoreCase))
            {
                lock (sync)
                {
                    // One write of annulla.txt raises several events: the cancel is sent until the device takes one.
                    if (transactionOpen && !cancelled && !(cancelled = command.CancelTransaction()))
                        LogWriter.Writelog("CancelTransaction failed");
                }
            }
        }

        /// <summary>
        /// The till writes the amount in euros ("12.50" or "12,50"). A file event that comes while
        /// a transaction is open is passed over.
        /// </summary>
        private void StartFromSubtotale(string FullPath)
        {
            lock (sync)
            {
                if (transactionOpen)
                    return;

                string text;
                DateTime written;
                try
                {
                    // The time is read after the text, so it is that of the text or newer.
                    text = File.ReadAllText(FullPath).Trim();
                    written = File.GetLastWriteTimeUtc(FullPath);
                }
                catch (Exception ex)
                {
                    LogWriter.Writelog(ex.Message);
                    return;
                }
                // An empty read comes before the till's text: the event that follows reads it.
                if (text.Length == 0 || written == lastSubtotale)
                    return;
                lastSubtotale = written;
                if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal euros))
                {
                    LogWriter.Writelog("Invalid amount in subtotale.txt: " + text);
                    return;
                }
                int amount = (int)Math.Round(euros * 100);

                if (Global.Settings.BlockCoinRecycleHigh > 0 && CoinRecycleLevel() >= Global.Settings.BlockCoinRecycleHigh)
                {
                    LogWriter.Writelog("Coin recycler full: transaction locked");
                    OnTransactionLocked?.Invoke();
                    return;
                }

                bool started;
                if (amount < 0)
                {
                    if (Global.Settings.RejectNegativeAmount)
                    {
                        LogWriter.Writelog("Negative amount rejected: " + amount);
                        return;
                    }
                    LogWriter.Writelog("StartWithdrawal: " + -amount);
                    started = command.StartWithdrawal(-amount, CURRENCY_EURO);
                }
                else if (amount > 0)
                {
                    LogWriter.Writelog("StartTransaction: " + amount);
                    started = command.StartTransaction(amount, CURRENCY_EURO, ++docNumber);
                }
                else
                    return;

                if (!started)
                {
                    LogWriter.Writelog("Start command failed");
                    return;
                }
                transactionOpen = true;
                new Thread(() => PollTransaction(FullPath)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Keeps Global current until the device reports 'Q'. TRANSACTION_START comes with the
        /// first status that is not 'Q', and TRANSACTION_END only after it.
        /// </summary>
        private void PollTransaction(string SubtotalePath)
        {
            bool started = false, subtotaleDeleted = false;
            while (!disposed)
            {
                int requested = 0, paid = 0, dispensed = 0, notDispensed = 0, document = 0;
                byte status = 0;
                if (command.GetTransactionStatus(ref requested, ref paid, ref dispensed, ref notDispensed, ref document, ref status))
                {
                    Global.Requested = requested;
                    Global.PaidAmount = paid;
                    Global.TransactionStatus = (char)status;

                    // The deletion tells the till that the sale is paid.
                    if (!subtotaleDeleted && requested > 0 && paid >= requested && Global.Settings.DeleteSubtotaleAtPaidAmount)
                    {
                        subtotaleDeleted = true;
                        Task.Delay(Global.Settings.DelayDeletingSubtotale).ContinueWith(t => DeleteFile(SubtotalePath));
                    }

                    if (status == 'Q')
                    {
                        EndTransaction(started, notDispensed);
                        return;
                    }
                    if (!started)
                    {
                        started = true;
                        OnActionChanged?.Invoke(SolvanoAction.TRANSACTION_START);
                    }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// TRANSACTION_END comes last, once the end has been dealt with.
        /// </summary>
        private void EndTransaction(bool Started, int NotDispensed)
        {
            lock (sync)
                transactionOpen = cancelled = false;

            if (NotDispensed > 0)
            {
                Global.NotDispensedAmount = NotDispensed;
                OnActionChanged?.Invoke(SolvanoAction.TRANSACTION_NOT_DISPENSED);
            }
            if (Global.Settings.DeleteAnnullaAtTransactionEnd)
                DeleteFile(Global.Settings.Directory + "annulla.txt");

            if (Global.Settings.NotificationCenter)
                NotifyLevels();
            if (Started)
                OnActionChanged?.Invoke(SolvanoAction.TRANSACTION_END);
        }

        /// <summary>
        /// One message for each channel out of its thresholds (above 0), and one for a coin
        /// recycler at or past its alert level (above 0).
        /// </summary>
        private void NotifyLevels()
        {
            List<ChannelData> coins = null, notes = null;
            if (!command.GetCoinList(ref coins, false) || !command.GetNoteList(ref notes, false))
                return;

            List<string> messages = new List<string>();
            CheckLevels(coins, Global.Settings.AlertMinCoinsChannel, Global.Settings.AlertMaxCoinsChannel, messages);
            CheckLevels(notes, Global.Settings.AlertMinNotesChannel, Global.Settings.AlertMaxNotesChannel, messages);
            int recycler = coins.Sum(c => c.Level);
            if (Global.Settings.AlertCoinRecycleHigh > 0 && recycler >= Global.Settings.AlertCoinRecycleHigh)
                messages.Add("Riciclatore monete quasi pieno: " + recycler);

            foreach (string message in messages)
            {
                LogWriter.Writelog(message);
                OnNotificationRecived?.Invoke(message);
            }
        }

        private static void CheckLevels(List<ChannelData> Channels, List<ChannelData> MinList, List<ChannelData> MaxList, List<string> Messages)
        {
            foreach (ChannelData channel in Channels)
            {
                string name = channel.Value.FormatToCurrency() + " " + channel.Currency;
                ChannelData min = FindChannel(MinList, channel), max = FindChannel(MaxList, channel);
                if (min != null && min.Level > 0 && channel.Level < min.Level)
                    Messages.Add("Livello basso " + name + ": " + channel.Level);
                if (max != null && max.Level > 0 && channel.Level > max.Level)
                    Messages.Add("Livello alto " + name + ": " + channel.Level);
            }
        }

        /// <summary>
        /// Somma dei livelli dei canali monete; 0 when the device does not answer.
        /// </summary>
        private int CoinRecycleLevel()
        {
            List<ChannelData> coins = null;
            command.GetCoinList(ref coins, false);
            return coins.Sum(c => c.Level);
        }

        private static void DeleteFile(string FullPath)
        {
            try
            {
                File.Delete(FullPath);
            }
            catch (Exception ex)
            {
                LogWriter.Writelog(ex.Message);
            }
        }
    }
}
