// Stand-in for the Solvano cash machine (a device, not rebuilt here): it answers the driver's TCP
// frames on port 50100 and keeps the state of its coin and note channels and of one transaction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BralaRo.Stubs
{
    public class SolvanoDevice : IDisposable
    {
        const byte OK = 0xF0, CRC_ERROR = 0x02, HMAC_ERROR = 0x03, UNKNOWN = 0xF2, NO_PARAMETERS = 0xF3, CANNOT_BE_PROCESSED = 0xF5;
        const byte EURO = 0x3A;

        public static readonly IReadOnlyDictionary<int, int> DefaultCoins = new Dictionary<int, int> { { 10, 20 }, { 20, 20 }, { 50, 20 }, { 100, 20 }, { 200, 20 } };
        public static readonly IReadOnlyDictionary<int, int> DefaultNotes = new Dictionary<int, int> { { 500, 5 }, { 1000, 5 }, { 2000, 5 }, { 5000, 0 } };

        readonly byte[] key;
        // Channel value in hundredths -> number of pieces in it.
        readonly SortedDictionary<int, int> coins, notes;
        readonly object sync = new object();
        TcpListener listener;

        // 'Q' while no transaction is open; 'P' while one waits for money.
        char status = 'Q';
        int requested, paid, dispensed, notDispensed, docNumber;

        public SolvanoDevice(string Key, IReadOnlyDictionary<int, int> Coins, IReadOnlyDictionary<int, int> Notes)
        {
            key = Encoding.ASCII.GetBytes(Key);
            coins = new SortedDictionary<int, int>(Coins.ToDictionary(c => c.Key, c => c.Value));
            notes = new SortedDictionary<int, int>(Notes.ToDictionary(c => c.Key, c => c.Value));
        }

        public void Start(IPAddress Address)
        {
            listener = new TcpListener(Address, 50100);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                // Dispose stops the listener, which ends this loop.
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
        }

        /// <summary>
        /// The customer inserts a coin or a note of Value hundredths. Refused while no transaction
        /// is open or no channel takes it; the transaction ends, with change, once the requested
        /// amount is reached.
        /// </summary>
        public bool Insert(int Value)
        {
            lock (sync)
            {
                SortedDictionary<int, int> channels = notes.ContainsKey(Value) ? notes : coins;
                if (status == 'Q' || !channels.ContainsKey(Value))
                    return false;
                channels[Value]++;
                paid += Value;
                Console.WriteLine("Paid " + paid + " of " + requested);
                if (paid >= requested)
                    End(paid - requested);
                return true;
            }
        }

        /// <summary>
        /// Pays Amount out of the channels, highest value first, and closes the transaction.
        /// </summary>
        void End(int Amount)
        {
            int rest = Amount;
            foreach (SortedDictionary<int, int> channels in new[] { notes, coins })
            {
                foreach (int value in channels.Keys.Reverse().ToList())
                {
                    int pieces = Math.Min(channels[value], rest / value);
                    channels[value] -= pieces;
                    rest -= pieces * value;
                }
            }
            dispensed = Amount - rest;
            notDispensed = rest;
            status = 'Q';
            Console.WriteLine("End: dispensed " + dispensed + ", not dispensed " + notDispensed);
        }

        void Serve(TcpClient Client)
        {
            try
            {
                using (Client)
                using (NetworkStream stream = Client.GetStream())
                {
                    byte[] head = new byte[4];
                    stream.ReadExactly(head, 0, 4);
                    if (head[3] < 33)
                        return;
                    byte[] frame = new byte[head[3] - 33 + 24];
                    head.CopyTo(frame, 0);
                    stream.ReadExactly(frame, 4, frame.Length - 4);
                    byte[] reply = Handle(frame);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Frame: STX, address, ID, length (data + 33), command, data, 16-byte HMAC, CRC as two hex
        /// characters, ETX. The HMAC signs address to data, the CRC covers address to HMAC.
        /// </summary>
        byte[] Handle(byte[] Frame)
        {
            int length = Frame.Length - 24;
            byte[] data = Frame.Skip(5).Take(length).ToArray();
            if (!Crc(Frame, Frame.Length - 4).SequenceEqual(Frame.Skip(Frame.Length - 3).Take(2)))
                return Reply(Frame, CRC_ERROR, "");
            if (!Hmac(Frame, 4 + length).SequenceEqual(Frame.Skip(5 + length).Take(16)))
                return Reply(Frame, HMAC_ERROR, "");

            lock (sync)
            {
                switch (Frame[4])
                {
                    case 0x22: // START_TRANSACTION: amount (8), currency, document number (4)
                        if (length < 13 || data[8] != EURO)
                            return Reply(Frame, NO_PARAMETERS, "");
                        if (status != 'Q')
                            return Reply(Frame, CANNOT_BE_PROCESSED, "");
                        requested = Number(data, 0, 8);
                        docNumber = Number(data, 9, 4);
                        paid = dispensed = notDispensed = 0;
                        status = 'P';
                        Console.WriteLine("Transaction " + docNumber + ": " + requested);
                        return Reply(Frame, OK, "");
                    case 0x23: // CANCEL_TRANSACTION: what was paid goes back
                        if (status == 'Q')
                            return Reply(Frame, CANNOT_BE_PROCESSED, "");
                        Console.WriteLine("Cancel");
                        End(paid);
                        return Reply(Frame, OK, "");
                    case 0x26: // START_WITHDRAWAL: amount (8), currency
                        if (length < 9 || data[8] != EURO)
                            return Reply(Frame, NO_PARAMETERS, "");
                        if (status != 'Q')
                            return Reply(Frame, CANNOT_BE_PROCESSED, "");
                        requested = Number(data, 0, 8);
                        paid = docNumber = 0;
                        Console.WriteLine("Withdrawal: " + requested);
                        End(requested);
                        return Reply(Frame, OK, "");
                    case 0x2C: // TRANSACTION_STATUS: 38 bytes
                        return Reply(Frame, OK, status + "0" + Digits(requested, 8) + Digits(paid, 8) + Digits(dispensed, 8)
                                                + Digits(notDispensed, 8) + Digits(docNumber, 4));
                    case 0x2D: // GET_COINS_LEVEL
                        return Reply(Frame, OK, Channels(coins));
                    case 0x2E: // GET_NOTES_LEVEL
                        return Reply(Frame, OK, Channels(notes));
                    default:
                        return Reply(Frame, UNKNOWN, "");
                }
            }
        }

        /// <summary>
        /// Count (2), multiplier (4), then per channel value (4), level (4) and currency byte.
        /// </summary>
        static string Channels(SortedDictionary<int, int> Channels)
        {
            return Digits(Channels.Count, 2) + "0001" + string.Concat(Channels.Select(c => Digits(c.Key, 4) + Digits(c.Value, 4) + (char)EURO));
        }

        byte[] Reply(byte[] Request, byte Status, string Data)
        {
            List<byte> reply = new List<byte> { 0x02, Request[1], Request[2], (byte)(Data.Length + 33), Status };
            reply.AddRange(Encoding.ASCII.GetBytes(Data));
            reply.AddRange(Hmac(reply.ToArray(), reply.Count - 1));
            reply.AddRange(Crc(reply.ToArray(), reply.Count - 1));
            reply.Add(0x03);
            return reply.ToArray();
        }

        /// <summary>
        /// HMAC-SHA256 of Length bytes from index 1: its last 8 bytes as 16 uppercase hex characters.
        /// </summary>
        byte[] Hmac(byte[] Frame, int Length)
        {
            byte[] hash = new HMACSHA256(key).ComputeHash(Frame, 1, Length);
            return Encoding.ASCII.GetBytes(Convert.ToHexString(hash, hash.Length - 8, 8));
        }

        /// <summary>
        /// XOR of Length bytes from index 1, seeded with 0x55, as two uppercase hex characters.
        /// </summary>
        static byte[] Crc(byte[] Frame, int Length)
        {
            byte crc = 0x55;
            for (int i = 1; i <= Length; i++)
                crc ^= Frame[i];
            return Encoding.ASCII.GetBytes(crc.ToString("X2"));
        }

        static int Number(byte[] Data, int Offset, int Length)
        {
            return int.Parse(Encoding.ASCII.GetString(Data, Offset, Length));
        }

        static string Digits(int Value, int Length)
        {
            string digits = Value.ToString().PadLeft(Length, '0');
            return digits.Substring(digits.Length - Length);
        }
    }
}
