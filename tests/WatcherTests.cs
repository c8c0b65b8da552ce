/*
 * Integration tests that run SolvanoWatcher against the SolvanoDevice stub on loopback, and
 * SolvanoCommand against hand-written TCP listeners. For each watcher test, Till makes a fresh
 * folder and points Global.Settings at it. It then starts the stub and records every watcher event
 * together with the Global values seen at that moment. Tests drive the watcher by writing
 * subtotale.txt or annulla.txt and inserting money into the stub. They then poll with WaitFor
 * until events, file removals, channel levels or log lines appear. CommandErrorTests build signed
 * reply frames with Frame to check how commands handle a wrong key, short replies, replies that
 * arrive in parts, and silence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BralaRo.Source;
using BralaRo.Stubs;
using Xunit;

namespace BralaRo.Tests
{
    /// <summary>
    /// The till's folder, the settings, the cash machine's stand-in on 127.0.0.1 and a watcher that
    /// records what it raises, each event with the Global values it found.
    /// </summary>
    class Till : IDisposable
    {
        /// <summary>
        /// Each Till gets its own folder, ending in a separator, because Write and Exists append
        /// file names straight onto it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "till-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public readonly SolvanoDevice Device;
        /// <summary>
        /// Events and Notifications are filled from the watcher's handlers while test code polls
        /// them, so each handler adds under a lock on its list.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public readonly List<string> Notifications = new List<string>();
        public SolvanoWatcher Watcher;
        public bool Locked;

        public Till(IReadOnlyDictionary<int, int> Coins = null, IReadOnlyDictionary<int, int> Notes = null, Action<SolvanoSettings> Setup = null)
        {
            System.IO.Directory.CreateDirectory(Folder);
            // Settings are replaced as a whole. A zero DelayDeletingSubtotale lets subtotale.txt
            // go right after payment; the two recycler thresholds start at zero and only tests
            // that want them raise them through Setup.
            Global.Settings = new SolvanoSettings
            {
                IpAddress = "127.0.0.1", TcpKey = "test-key", Directory = Folder, DeleteSubtotaleAtPaidAmount = true, DelayDeletingSubtotale = 0,
                DeleteAnnullaAtTransactionEnd = true, RejectNegativeAmount = false, NotificationCenter = true, AlertCoinRecycleHigh = 0, BlockCoinRecycleHigh = 0,
            };
            // A new SolvanoSettings loads the saved file, so saved alert rows are cleared; only
            // channels added by Setup remain.
            foreach (var list in new[] { Global.Settings.AlertMinCoinsChannel, Global.Settings.AlertMaxCoinsChannel, Global.Settings.AlertMinNotesChannel, Global.Settings.AlertMaxNotesChannel })
                list.Clear();
            // Setup runs before the device and watcher exist, so the watcher starts with the
            // changed settings.
            Setup?.Invoke(Global.Settings);

            Device = new SolvanoDevice("test-key", Coins ?? SolvanoDevice.DefaultCoins, Notes ?? SolvanoDevice.DefaultNotes);
            Device.Start(IPAddress.Loopback);
            Watcher = new SolvanoWatcher();
            // Each entry reads like "TRANSACTION_START 1230 0 P": action, requested, paid and
            // status, all in cents and as read at the moment of the event.
            Watcher.OnActionChanged += a => { lock (Events) Events.Add(a + " " + Global.Requested + " " + Global.PaidAmount + " " + Global.TransactionStatus); };
            Watcher.OnNotificationRecived += m => { lock (Notifications) Notifications.Add(m); };
            Watcher.OnTransactionLocked += () => Locked = true;
        }

        public void Write(string Name, string Text) => File.WriteAllText(Folder + Name, Text);

        public bool Exists(string Name) => File.Exists(Folder + Name);

        public bool Raised(string Action)
        {
            // The trailing space makes only the exact action name match, not a longer name that
            // starts with it.
            lock (Events) return Events.Any(e => e.StartsWith(Action + " "));
        }

        /// <summary>
        /// Levels of the device's channels as the driver reads them, value to level.
        /// </summary>
        public Dictionary<int, int> Levels()
        {
            List<ChannelData> coins = null, notes = null;
            // A separate command connection reads the levels. Coin and note values must all
            // differ, or ToDictionary throws on a duplicate key.
            SolvanoCommand command = new SolvanoCommand(IPAddress.Loopback, 50100);
            Assert.True(command.GetCoinList(ref coins, false) && command.GetNoteList(ref notes, false));
            return coins.Concat(notes).ToDictionary(c => c.Value, c => c.Level);
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once 10 seconds pass without the condition holding.
        /// </summary>
        public static void WaitFor(Func<bool> Condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Today's log file is named by date as yyyy-MM-dd.
        /// </summary>
        public static string LogFile() => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + Process.GetCurrentProcess().ProcessName
                                        + "\\Log" + "//" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";

        public static string Log()
        {
            try
            {
                // FileShare.ReadWrite lets the log be read while the writer has it open. A missing
                // file throws an IOException subtype, which gives an empty string.
                using (StreamReader reader = new StreamReader(new FileStream(LogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        public void Dispose()
        {
            // The watcher is disposed first so it stops talking to the device before the stub goes
            // away. The status is then reset to 'Q', the value seen after a transaction ends, so
            // no test inherits a 'P'.
            Watcher.Dispose();
            Device.Dispose();
            Global.TransactionStatus = 'Q';
            System.IO.Directory.Delete(Folder, true);
        }
    }

    [Collection("Solvano")]
    public class WatcherTests
    {
        /// <summary>
        /// All five coin channels are empty, so the device cannot pay out any change in coins.
        /// </summary>
        static readonly Dictionary<int, int> EmptyCoins = new Dictionary<int, int> { { 10, 0 }, { 20, 0 }, { 50, 0 }, { 100, 0 }, { 200, 0 } };

        [Fact]
        public void PaymentWithChange()
        {
            using Till till = new Till();
            // The comma decimal "12,30" is read as 1230 cents, as the event below shows; other
            // tests use a dot.
            till.Write("subtotale.txt", "12,30");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
            // 10.00 + 5.00 pays 1500, so the change is 1500 - 1230 = 270.
            till.Device.Insert(1000);
            till.Device.Insert(500);
            Till.WaitFor(() => till.Raised("TRANSACTION_END"));

            Assert.Equal(new[] { "TRANSACTION_START 1230 0 P", "TRANSACTION_END 1230 1500 Q" }, till.Events);
            Till.WaitFor(() => !till.Exists("subtotale.txt"));
            // 2.70 of change: one 2.00, one 0.50 and one 0.20 coin leave the recycler.
            Dictionary<int, int> levels = till.Levels();
            // Coins start at 20 and notes at 5. Paying out 270 as 200+50+20 leaves those coins at
            // 19, while the 10 stays at 20 and each inserted note rises to 6.
            Assert.Equal((19, 19, 19, 20, 6, 6), (levels[200], levels[50], levels[20], levels[10], levels[1000], levels[500]));
        }

        [Fact]
        public void CancelThroughAnnullaGivesTheMoneyBack()
        {
            using Till till = new Till();
            // The current log length marks where this test's lines begin, so later checks only
            // look at new text.
            int logged = Till.Log().Length;
            till.Write("subtotale.txt", "20.00");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
            till.Device.Insert(500);
            // The cancel is only written once the 5.00 is counted, so there is money to hand back.
            Till.WaitFor(() => Global.PaidAmount == 500);
            till.Write("annulla.txt", "");
            Till.WaitFor(() => till.Raised("TRANSACTION_END"));

            Assert.Equal(new[] { "TRANSACTION_START 2000 0 P", "TRANSACTION_END 2000 500 Q" }, till.Events);
            // The watcher removes annulla.txt, but subtotale.txt stays after a cancel. The 500
            // note level back at 5 shows the note was returned.
            Assert.False(till.Exists("annulla.txt"));
            Assert.True(till.Exists("subtotale.txt"));
            Assert.Equal(5, till.Levels()[500]);
            // The lines come in order, so once the mark is written so is every line before it.
            string mark = "Cancel test " + Guid.NewGuid();
            LogWriter.Writelog(mark);
            Till.WaitFor(() => Till.Log().Contains(mark));
            Assert.DoesNotContain("CancelTransaction failed", Till.Log().Substring(logged));
        }

        [Fact]
        public void ChangeNotPaidOut()
        {
            using Till till = new Till(Coins: EmptyCoins);
            // "3" is read as 300 cents. Paying 500 leaves 200 of change that empty coin channels
            // cannot pay.
            till.Write("subtotale.txt", "3");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
            till.Device.Insert(500);
            Till.WaitFor(() => till.Raised("TRANSACTION_END"));

            // The not-dispensed event comes second, between start and end, and
            // Global.NotDispensedAmount holds the 200 left unpaid.
            Assert.Equal("TRANSACTION_NOT_DISPENSED 300 500 Q", till.Events[1]);
            Assert.Equal(200, Global.NotDispensedAmount);
        }

        [Fact]
        public void NegativeAmountRefusedThenPaidOut()
        {
            using Till till = new Till(Setup: s => s.RejectNegativeAmount = true);
            till.Write("subtotale.txt", "-15.00");
            // The rejected amount is only logged; the device pays nothing, so the 1000 note stays
            // at 5.
            Till.WaitFor(() => Till.Log().Contains("Negative amount rejected: -1500"));
            Assert.Equal(5, till.Levels()[1000]);

            // Turning the flag off is picked up without restarting the watcher. The same -15.00 is
            // then paid out as one 10.00 and one 5.00 note, and no transaction events are raised.
            Global.Settings.RejectNegativeAmount = false;
            till.Write("subtotale.txt", "-15.00");
            Till.WaitFor(() => till.Levels()[1000] == 4);
            Assert.Equal(4, till.Levels()[500]);
            Assert.Empty(till.Events);
        }

        [Fact]
        public void LevelAlertsOnlyWithTheNotificationCentre()
        {
            using Till till = new Till(Setup: s =>
            {
                // After the sale, the 2.00 coin at 20 is below its minimum of 25 and the 5.00 note
                // at 6 is above its maximum of 5. AlertCoinRecycleHigh 100 adds the "quasi pieno:
                // 100" message.
                s.AlertMinCoinsChannel.Add(new ChannelData(200, 25, "EURO"));
                s.AlertMaxNotesChannel.Add(new ChannelData(500, 5, "EURO"));
                s.AlertCoinRecycleHigh = 100;
            });
            till.Write("subtotale.txt", "5");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
            till.Device.Insert(500);
            Till.WaitFor(() => till.Raised("TRANSACTION_END"));

            Assert.Equal(new[] { "Livello basso " + 200.FormatToCurrency() + " EURO: 20", "Livello alto " + 500.FormatToCurrency() + " EURO: 6",
                                 "Riciclatore monete quasi pieno: 100" }, till.Notifications);

            // The test waits for the old subtotale.txt to go so that the next write is seen as a
            // new request.
            Till.WaitFor(() => !till.Exists("subtotale.txt"));
            till.Notifications.Clear();
            till.Events.Clear();
            // Same sale again with the notification centre off: the transaction runs but no
            // notifications come.
            Global.Settings.NotificationCenter = false;
            till.Write("subtotale.txt", "5");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
            till.Device.Insert(500);
            Till.WaitFor(() => till.Raised("TRANSACTION_END"));
            Assert.Empty(till.Notifications);
        }

        [Fact]
        public void FullCoinRecyclerLocksThePayment()
        {
            using Till till = new Till(Setup: s => s.BlockCoinRecycleHigh = 100);
            till.Write("subtotale.txt", "4.00");
            Till.WaitFor(() => till.Locked);

            Assert.False(till.Device.Insert(200));
            Assert.Empty(till.Events);
        }

        [Fact]
        public void NewChannelsGetARowInTheSettings()
        {
            using Till till = new Till(Setup: s =>
            {
                // Only one saved row exists before the watcher starts. The test waits until a
                // reload shows four note rows, the stub's note channels.
                s.AlertMinCoinsChannel.Add(new ChannelData(200, 3, "EURO"));
                s.SaveSettings();
            });
            Till.WaitFor(() => new SolvanoSettings().AlertMaxNotesChannel.Count == 4);

            SolvanoSettings saved = new SolvanoSettings();
            // The rows follow the device's coin values; the saved 2.00 row keeps level 3 and new
            // rows get 0.
            Assert.Equal(new[] { 10, 20, 50, 100, 200 }, saved.AlertMaxCoinsChannel.Select(c => c.Value));
            Assert.Equal(new[] { 3, 0, 0, 0, 0 }, saved.AlertMinCoinsChannel.Select(c => c.Level));
        }

        [Fact]
        public void AChangedFolderRestartsTheWatcher()
        {
            using Till till = new Till(Setup: s => s.Directory = "/no/such/folder/");
            // A folder that does not exist is only logged. Initialize then has to be called to
            // watch the folder set afterwards.
            Till.WaitFor(() => Till.Log().Contains("Directory not found: /no/such/folder/"));

            Global.Settings.Directory = till.Folder;
            till.Watcher.Initialize();
            till.Write("subtotale.txt", "1.00");
            Till.WaitFor(() => till.Raised("TRANSACTION_START"));
        }

        [Fact]
        public void LogWriterWritesTheDaysFile()
        {
            string run = "log check " + Guid.NewGuid();
            // Eight threads write 500 lines each, 4000 in all.
            Thread[] threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 500; i++)
                    LogWriter.Writelog(run + " " + t + "-" + i + ".");
            })).ToArray();
            foreach (Thread thread in threads) thread.Start();
            foreach (Thread thread in threads) thread.Join();

            // Each line is cut at the run marker so any prefix is ignored. Distinct reaching 4000
            // shows no line was lost, and an equal plain count shows none was doubled.
            Func<List<string>> logged = () => Till.Log().Split('\n').Where(l => l.Contains(run)).Select(l => l.Substring(l.IndexOf(run))).ToList();
            Till.WaitFor(() => logged().Distinct().Count() == 4000);
            Assert.Equal(4000, logged().Count);

            // A reader that keeps the file open, sharing it, holds the lines back for a while only.
            using (new FileStream(Till.LogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                LogWriter.Writelog(run + " read");
                Till.WaitFor(() => Till.Log().Contains(run + " read"));
            }
        }

        [Fact]
        public void DeviceAnswersAPing()
        {
            // A null address gives false.
            Assert.True(Utilities.IsDeviceConnected(IPAddress.Loopback));
            Assert.False(Utilities.IsDeviceConnected(null));
        }
    }

    [Collection("Solvano")]
    public class CommandErrorTests
    {
        [Fact]
        public void AWrongKeyFailsTheCommand()
        {
            using Till till = new Till();
            // The stub was started with "test-key", so commands signed with the new key fail.
            // Insert fails too, since no transaction was started.
            Global.Settings.TcpKey = "wrong-key";
            Assert.False(new SolvanoCommand(IPAddress.Loopback, 50100).StartTransaction(100, 0x3A, 1));
            Assert.False(till.Device.Insert(100));

            // Every ref value starts at 1 so the assert can show that the failed call reset them
            // to 0.
            int requested = 1, paid = 1, dispensed = 1, notDispensed = 1, document = 1;
            byte status = 1;
            Assert.False(new SolvanoCommand(IPAddress.Loopback, 50100).GetTransactionStatus(ref requested, ref paid, ref dispensed, ref notDispensed, ref document, ref status));
            Assert.Equal((0, 0, (byte)0), (requested, paid, status));
        }

        [Fact]
        public void AReplyShorterThanItsCountFails()
        {
            Global.Settings = new SolvanoSettings { TcpKey = "test-key" };
            // A fake device on port 50100 reads the 24-byte command and sends back one reply.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 50100);
            listener.Start();
            Thread device = new Thread(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                client.GetStream().ReadExactly(new byte[24], 0, 24);
                // Two channels announced, one sent.
                byte[] reply = Frame(Encoding.ASCII.GetBytes("020001" + "02000010:"));
                client.GetStream().Write(reply, 0, reply.Length);
            });
            device.Start();

            List<ChannelData> coins = null;
            // The short reply fails the call but still leaves coins as an empty list, not null.
            Assert.False(new SolvanoCommand(IPAddress.Loopback, 50100).GetCoinList(ref coins, false));
            Assert.Empty(coins);
            device.Join();
            listener.Stop();
        }

        [Fact]
        public void AReplyInPartsIsReadWholeAndASilentDeviceTimesOut()
        {
            Global.Settings = new SolvanoSettings { TcpKey = "test-key" };
            using TcpListener listener = new TcpListener(IPAddress.Loopback, 50100);
            listener.Start();
            new Thread(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                client.GetStream().ReadExactly(new byte[24], 0, 24);
                byte[] reply = Frame(Encoding.ASCII.GetBytes("010001" + "00100020:"));
                // The reply comes in two writes, 200 ms apart, so the command must keep reading
                // until the whole frame has arrived.
                client.GetStream().Write(reply, 0, 10);
                Thread.Sleep(200);
                client.GetStream().Write(reply, 10, reply.Length - 10);
            }).Start();
            List<ChannelData> coins = null;
            Assert.True(new SolvanoCommand(IPAddress.Loopback, 50100).GetCoinList(ref coins, false));
            Assert.Equal(20, coins.Single().Level);

            // The device takes the command and never answers.
            bool started = true;
            // The listener accepts but never writes. started begins true, so only a false returned
            // by StartTransaction within 10 seconds passes.
            Thread start = new Thread(() => started = new SolvanoCommand(IPAddress.Loopback, 50100).StartTransaction(100, 0x3A, 1));
            start.Start();
            using TcpClient silent = listener.AcceptTcpClient();
            Assert.True(start.Join(TimeSpan.FromSeconds(10)), "timed out");
            Assert.False(started);
        }

        /// <summary>
        /// A reply with status OK, signed and checked as the device does.
        /// </summary>
        static byte[] Frame(byte[] Data)
        {
            // A 5-byte header, then the data, a 16-byte HMAC, two hex CRC characters and the
            // closing 0x03: 5 + 16 + 2 + 1 = 24 bytes beyond the data.
            byte[] frame = new byte[Data.Length + 24];
            new byte[] { 0x02, 0x32, 32, (byte)(Data.Length + 33), 0xF0 }.CopyTo(frame, 0);
            Data.CopyTo(frame, 5);
            // The HMAC covers the header bytes after 0x02 and the data, and is keyed with
            // "test-key".
            Utilities.CalculateHMac(Encoding.ASCII.GetBytes("test-key"), frame, 1, Data.Length + 4).CopyTo(frame, Data.Length + 5);
            byte crc = Utilities.CalcCrc((byte)(frame.Length - 4), 1, ref frame, 0x55);
            // The checksum goes in as two uppercase hex characters just before the closing byte.
            Encoding.ASCII.GetBytes(crc.ToString("X2")).CopyTo(frame, frame.Length - 3);
            frame[frame.Length - 1] = 0x03;
            return frame;
        }
    }
}
