/*
 * Sends single commands to a device over TCP and reads back one framed, signed reply per command.
 * Each public method takes the semCmd semaphore, builds a Command and calls SendMessage.
 * SendMessage opens a fresh TcpClient, stamps the message ID, writes the frame from
 * Command.GetMessage, reads until the reply frame is complete, parses it into a Response and
 * closes the connection again. Command signs its header and payload with an HMAC keyed by
 * Global.Settings.TcpKey and appends a two-character hex CRC, and Response checks both on the way
 * back. A call succeeds only when the reply parses, both checks pass and the status byte is OK;
 * the level queries then decode the reply payload into ChannelData lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Timers;
using System.Threading;

namespace BralaRo.Source
{
    class SolvanoCommand
    {
        /// <summary>
        /// Binary semaphore (one slot) that serialises every public command. Client and messageID
        /// are single shared fields replaced on each connect, so two overlapping commands would
        /// overwrite each other's connection. Each public method releases it on both its success
        /// and failure paths.
        /// </summary>
        private Semaphore semCmd;
        /// <summary>
        /// Holds only the connection of the command in progress: ConnectToClient creates a new one
        /// each time, and SendMessage closes it through DisconnectToClient before returning.
        /// </summary>
        private TcpClient Client;
        private readonly IPEndPoint Endpoint;
        /// <summary>
        /// Reset to 32 by every ConnectToClient and copied into each outgoing Command by
        /// SendMessage, so it is part of what the HMAC and CRC cover.
        /// </summary>
        private byte messageID;

        /// <summary>
        /// Only stores the endpoint and creates the semaphore; no connection is opened until a
        /// command is sent.
        /// </summary>
        public SolvanoCommand(IPAddress Ip, int Port)
        {
            Endpoint = new IPEndPoint(Ip, Port);
            semCmd = new Semaphore(1, 1);
        }

        /// <summary>
        /// Runs one request/reply exchange on its own connection and returns true only if the
        /// reply's status is OK. On a failed connect, Response is left untouched, which is null for
        /// every caller here. On a non-OK reply it holds the parsed Response, so callers must test
        /// the return value before touching Response.ResponseData. Errors are logged, not thrown.
        /// </summary>
        private Boolean SendMessage(Command Cmd, ref Response Response)
        {
            if (!ConnectToClient())
            {
                return false;
            }

            // The ID must be set before GetMessage, because GetMessage computes the HMAC and CRC
            // over it.
            Cmd.MessageID = messageID;
            try
            {
                NetworkStream ns = Client.GetStream();
                // A device that stops answering fails the command after 5 s instead of holding semCmd.
                ns.ReadTimeout = 5000;

                //Transmit
                byte[] bytes = Cmd.GetMessage();
                ns.Write(bytes, 0, bytes.Length);

                //Ricezione
                byte[] rxData = new byte[4096];
                // 4096 bytes is more than any frame needs: the length byte is at most 255, so a
                // reply is at most 246 bytes, and the loop asks for nothing more once that many
                // are in.
                int rxLength = 0, read;
                // The reply may come in several TCP segments: reading goes on until the frame's
                // length byte is in and the whole frame (length byte - 9 bytes) has come, or the device closes.
                while ((rxLength < 4 || rxLength < rxData[3] - 9) && (read = ns.Read(rxData, rxLength, rxData.Length - rxLength)) > 0)
                    rxLength += read;

                // Response copies only the rxLength bytes actually received. A reply cut short by
                // the device closing either has fewer than 24 bytes or runs out inside Response,
                // and both cases become GENERIC_ERROR.
                Response = new Response(rxData, rxLength);
                // Both branches close the connection, so the device is reached with a new TCP
                // connection for every command.
                if (Response.ResponseStatus == Response.Status.OK)
                {
                    DisconnectToClient();
                    return true;
                }
                else
                {
                    DisconnectToClient();
                    return false;
                }
            }
            catch (Exception e)
            {
                // Covers stream errors and the 5 s read timeout. The connection is closed so that
                // the next command opens its own.
                LogWriter.Writelog(e.Message);
                DisconnectToClient();
                return false;
            }
        }


        /// <summary>
        /// Opens a new TcpClient to the stored endpoint and resets the message ID. It returns false
        /// instead of throwing when the connect fails.
        /// </summary>
        private Boolean ConnectToClient()
        {
            try
            {
                Client = new TcpClient();
                Client.Connect(Endpoint);
                messageID = 32;
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Writelog(e.Message);
                // Closes the TcpClient created above, so a failed connect leaves no open socket
                // behind.
                DisconnectToClient();
                return false;
            }

        }

        /// <summary>
        /// Closes the current Client and reports whether that worked. A close failure is logged,
        /// and both callers ignore the return value.
        /// </summary>
        private Boolean DisconnectToClient()
        {
            try
            {
                Client.Close();
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Writelog(e.Message);
                return false;
            }
        }


        /// <summary>
        /// Command codes written into the frame's command byte; each public method below sends one
        /// of them.
        /// </summary>
        private const byte CMD_SYNC = 0x21;
        private const byte CMD_START_TRANSACTION = 0x22;
        private const byte CMD_CANCEL_TRANSACTION = 0x23;
        private const byte CMD_START_REFIL = 0x24;
        private const byte CMD_STOP_REFIL = 0x25;
        private const byte CMD_START_WITHDRAWAL = 0x26;
        private const byte CMD_COIN_PARTIAL_WITHDRAWAL = 0x27;
        private const byte CMD_COIN_TOTAL_WITHDRAWAL = 0x28;
        private const byte CMD_NOTE_PARTIAL_TRANSFER = 0x29;
        private const byte CMD_NOTE_TOTAL_TRANSFER = 0x2A;
        private const byte CMD_NOTE_TOTAL_WITHDRAWAL = 0x2B;
        private const byte CMD_TRANSACTION_STATUS = 0x2C;
        private const byte TCP_CMD_GET_COINS_LEVEL = 0x2D;
        private const byte TCP_CMD_GET_NOTES_LEVEL = 0x2E;
        private const byte TCP_CMD_GET_STAKER_LEVEL = 0x2F;
        private const byte TCP_CMD_SET_COINS_FLOAT_LEVEL = 0x30;
        private const byte TCP_CMD_GET_COINS_FLOAT_LEVEL = 0x31;
        private const byte TCP_CMD_SET_NOTES_FLOAT_LEVEL = 0x32;
        private const byte TCP_CMD_GET_NOTES_FLOAT_LEVEL = 0x33;
        private const byte TCP_CMD_SET_NOTES_MAX_LEVEL = 0x34;
        private const byte TCP_CMD_GET_NOTES_MAX_LEVEL = 0x35;
        private const byte TCP_CMD_COIN_PAY_BY_DENOMINATION = 0x36;
        private const byte TCP_CMD_NOTE_PAY_BY_DENOMINATION = 0x37;
        private const byte TCP_CMD_SET_TCP_KEY = 0x38;

       
    
        /// <summary>
        /// Queries the current transaction and fills every ref argument from the reply. On any
        /// failure, including a reply payload under 38 bytes, all of them are set to zero and false
        /// is returned.
        /// </summary>
        public Boolean GetTransactionStatus(ref int Requested, ref int Paid, ref int Dispensed, ref int NotDispensed, ref int DocNumber, ref byte Status)
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_TRANSACTION_STATUS;

            // The 38-byte minimum covers the payload layout read below: status at 0, four
            // 8-character amounts at offsets 2, 10, 18 and 26, and a 4-character document number
            // at 34 (34 + 4 = 38). The && chain stops before Response is dereferenced when
            // SendMessage fails.
            if (SendMessage(Cmd, ref Response) && Response.ResponseData != null && Response.ResponseData.Length >= 38)
            {
                Status = Response.ResponseData[0];
                Requested = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, 2, 8);
                Paid = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, 10, 8);
                Dispensed = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, 18, 8);
                NotDispensed = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, 26, 8);
                DocNumber = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, 34, 4);

                semCmd.Release();
                return true;
            }
            else
            {
                // Zeroing on failure means the caller never sees values left over from an earlier
                // call.
                Requested = 0;
                Paid = 0;
                Dispensed = 0;
                NotDispensed = 0;
                DocNumber = 0;
                Status = 0;

                semCmd.Release();
                return false;
            }
            
        }

        /// <summary>
        /// Starts a transaction for Amount in Currency under DocNumber. The payload is 13 bytes: an
        /// 8-character amount, one raw currency byte and a 4-character document number. The length
        /// byte sent is therefore 13 + 33 = 46, and the frame is 37 bytes.
        /// </summary>
        public Boolean StartTransaction(int Amount, byte Currency, int DocNumber)
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_START_TRANSACTION;
            // The helper writes at the given offset but does not move DataLength, so each field is
            // followed by an explicit advance, and the fields must be appended in this order.
            Utilities.DigitalizeAndConvertToASCII(Amount, ref Cmd.Data, Cmd.DataLength, 8);
            Cmd.DataLength += 8;
            Cmd.Data[Cmd.DataLength++] = Currency;
            Utilities.DigitalizeAndConvertToASCII(DocNumber, ref Cmd.Data, Cmd.DataLength, 4);
            Cmd.DataLength += 4;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        /// <summary>
        /// Sends the cancel code with an empty payload; the result is true only on an OK reply.
        /// </summary>
        public Boolean CancelTransaction()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_CANCEL_TRANSACTION;


            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        /// <summary>
        /// Builds the payload like StartTransaction but without the document number: 9 payload
        /// bytes, a length byte of 42 and a 33-byte frame.
        /// </summary>
        public Boolean StartWithdrawal(int Amount, byte Currency)
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_START_WITHDRAWAL;
            Utilities.DigitalizeAndConvertToASCII(Amount, ref Cmd.Data, Cmd.DataLength, 8);
            Cmd.DataLength += 8;
            Cmd.Data[Cmd.DataLength++] = Currency;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        /// <summary>
        /// Sends an empty-payload frame of 24 bytes with a length byte of 33. Nothing from the
        /// reply is used beyond its status.
        /// </summary>
        public Boolean Sync()
        {
            semCmd.WaitOne();
            
            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_SYNC;
            
            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        /// <summary>
        /// This method and the ones through NotesTotalWithdrawal follow Sync's pattern: no payload,
        /// one command code, and success only on an OK reply.
        /// </summary>
        public Boolean StartRefill()
        {
            semCmd.WaitOne();
            
            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_START_REFIL;
            
            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        public Boolean StopRefill()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_STOP_REFIL;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        public Boolean CoinPartialWithdrawal()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_COIN_PARTIAL_WITHDRAWAL;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }           
        }

        public Boolean CoinTotalWithdrawal()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_COIN_TOTAL_WITHDRAWAL;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        public Boolean NotesPartialTransfer()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_NOTE_PARTIAL_TRANSFER;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        public Boolean NotesTotalTransfer()
        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_NOTE_TOTAL_TRANSFER;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        public Boolean NotesTotalWithdrawal()

        {
            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = CMD_NOTE_TOTAL_WITHDRAWAL;
            
            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();
                return true;
            }
            else
            {
                semCmd.Release();
                return false;
            }
        }

        /// <summary>
        /// Reads the coin channels into a new list. The payload is a 2-character channel count and
        /// a 4-character multiplier, followed by 9 bytes per channel: a 4-character value, a
        /// 4-character level and one currency byte. It returns false when the command fails or the
        /// payload is malformed.
        /// </summary>
        public Boolean GetCoinList(ref List<ChannelData> CoinList, Boolean PrintLog)
        {
            // Created before waiting on the semaphore, so the caller always gets a list, and that
            // list is empty on every failure path that comes before the channel loop.
            CoinList = new List<ChannelData>();

            semCmd.WaitOne();
            
            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = TCP_CMD_GET_COINS_LEVEL;
         
            if (SendMessage(Cmd, ref Response))
            {
                // Released before parsing, since parsing only touches the local Response; the
                // early returns below therefore need no Release of their own.
                semCmd.Release();

                // Six bytes are the count and multiplier that come before the channel records.
                if (Response.ResponseData == null || Response.ResponseData.Length < 6)
                    return false;

                int pos = 0;
                int channelCount = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 2);
                pos += 2;
                int multiplier = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                pos += 4;

                // Rejects counts that would read past the payload. Each channel needs 9 bytes
                // after the 6-byte header, so a 24-byte payload allows at most (24 - 6) / 9 = 2
                // channels, and a larger count returns false with the list still empty.
                if (channelCount < 0 || channelCount > (Response.ResponseData.Length - pos) / 9)
                    return false;

                for (int i = 0; i < channelCount; ++i)
                {
                    // The channel's value field is scaled by the shared multiplier; for example, a
                    // field of 5 with a multiplier of 10 gives 50.
                    int Value = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4) * multiplier;
                    pos += 4;

                    int Level = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                    pos += 4;
                    byte Currency = Response.ResponseData[pos];
                    pos += 1;

                    string curr = "";
                    // Only currency byte 0x3A is given a name. Any other byte still adds the
                    // channel, labelled NOT_FOUND.
                    if (Currency == 0x3A)
                        curr = "EURO";
                    else
                        curr = "NOT_FOUND";

                    ChannelData x = new ChannelData(Value, Level, curr);
                    CoinList.Add(new ChannelData(x));

                    // PrintLog only controls logging; the list is filled either way.
                    if (PrintLog)
                        LogWriter.Writelog("Value: {" + x.Value + "} - Level: {" + x.Level + "} - Currency: {" + curr + "}");
                }
                return true;
            }
            else
            {
                semCmd.Release();

                return false;
            }
        }

        /// <summary>
        /// Uses the same exchange, bounds check and payload layout as GetCoinList, for the notes
        /// level command.
        /// </summary>
        public Boolean GetNoteList(ref List<ChannelData> NoteList, Boolean PrintLog)
        {
            NoteList = new List<ChannelData>();

            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = TCP_CMD_GET_NOTES_LEVEL;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();

                if (Response.ResponseData == null || Response.ResponseData.Length < 6)
                    return false;

                int pos = 0;
                int channelCount = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 2);
                pos += 2;
                int multiplier = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                pos += 4;

                if (channelCount < 0 || channelCount > (Response.ResponseData.Length - pos) / 9)
                    return false;

                for (int i = 0; i < channelCount; ++i)
                {
                    int Value = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4) * multiplier;
                    pos += 4;

                    int Level = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                    pos += 4;
                    byte Currency = Response.ResponseData[pos];
                    pos += 1;

                    String curr = "";
                    if (Currency == 0x3A)
                        curr = "EURO";
                    else
                        curr = "NOT_FOUND";
                    ChannelData x = new ChannelData(Value, Level, curr);
                    NoteList.Add(new ChannelData(x));

                    if (PrintLog)
                        LogWriter.Writelog("Value: {" + x.Value + "} - Level: {" + x.Level + "} - Currency: {" + curr + "}");
                }
                return true;
            }
            else
            {
                semCmd.Release();

                return false;
            }
        }

        /// <summary>
        /// Uses the same exchange, bounds check and payload layout as GetCoinList, for the stacker
        /// level command.
        /// </summary>
        public Boolean GetStackerList(ref List<ChannelData> StackerList, Boolean PrintLog)
        {
            StackerList = new List<ChannelData>();

            semCmd.WaitOne();

            Command Cmd = new Command();
            Response Response = null;

            Cmd.Cmd = TCP_CMD_GET_STAKER_LEVEL;

            if (SendMessage(Cmd, ref Response))
            {
                semCmd.Release();

                if (Response.ResponseData == null || Response.ResponseData.Length < 6)
                    return false;

                int pos = 0;
                int channelCount = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 2);
                pos += 2;
                int multiplier = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                pos += 4;

                if (channelCount < 0 || channelCount > (Response.ResponseData.Length - pos) / 9)
                    return false;

                for (int i = 0; i < channelCount; ++i)
                {
                    int Value = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4) * multiplier;
                    pos += 4;

                    int Level = Utilities.NumerizeAndConvertFromASCII(Response.ResponseData, pos, 4);
                    pos += 4;
                    byte Currency = Response.ResponseData[pos];
                    pos += 1;

                    String curr = "";
                    if (Currency == 0x3A)
                        curr = "EURO";
                    else
                        curr = "NOT_FOUND";
                    ChannelData x = new ChannelData(Value, Level, curr);
                    StackerList.Add(new ChannelData(x));

                    if (PrintLog)
                        LogWriter.Writelog("Value: {" + x.Value + "} - Level: {" + x.Level + "} - Currency: {" + curr + "}");
                }
                return true;
            }
            else
            {
                semCmd.Release();

                return false;
            }
        }

        /// <summary>
        /// Outgoing frame: Stx, Address, MessageID, length byte, Cmd, DataLength payload bytes, a
        /// 16-byte HMAC, two hex CRC characters and Etx. Callers set Cmd, append to Data and
        /// advance DataLength themselves.
        /// </summary>
        private class Command
        {
            public byte Stx;
            public byte Address;
            public byte MessageID;
            public byte DataLength;
            public byte Cmd;
            public byte[] Data;
            public byte[] HMac;

            public byte CrcH;
            public byte CrcL;
            public byte Etx;


            public Command()
            {
                Stx = 0x02;
                Address = 0x32;
                MessageID = 0x00;
                DataLength = 0;
                // Payload capacity is 200 bytes. At that size the length byte, DataLength + 33, is
                // 233 and still fits in a byte.
                Data = new byte[200];
                HMac = new byte[16];
                Etx = 0x03;
            }

            /// <summary>
            /// The HMAC has to be computed before the CRC, because the CRC input includes the HMAC
            /// bytes.
            /// </summary>
            public byte[] GetMessage()
            {
                CalculateHMac();
                CalculateCrc();

                int i = 0;
                // The frame is 5 header bytes + DataLength + 16 HMAC bytes + 3 trailer bytes =
                // DataLength + 24. This size and the copy loop over HMac depend on CalculateHMac
                // returning exactly 16 bytes.
                byte[] bytes = new byte[DataLength + 24];

                bytes[i++] = Stx;
                bytes[i++] = Address;
                bytes[i++] = MessageID;
                // The length byte is DataLength + 33, and SendMessage takes a reply's frame size
                // as this byte minus 9. For an empty payload, that is 33 and 24 bytes.
                bytes[i++] = (byte)(DataLength + 1 + 32);
                bytes[i++] = Cmd;

                for (int j = 0; j < DataLength; j++)
                {
                    bytes[i++] = Data[j];
                }

                foreach (byte b in HMac)
                {
                    bytes[i++] = b;
                }
                
                bytes[i++] = CrcH;
                bytes[i++] = CrcL;
                bytes[i++] = Etx;

                return bytes;
            }

            /// <summary>
            /// Signs Address, MessageID, the length byte, Cmd and the payload (DataLength + 4
            /// bytes), leaving out Stx, the HMAC itself, the CRC and Etx. Response.IsHMacValid
            /// signs the matching span of a reply.
            /// </summary>
            private void CalculateHMac()
            {
                int i = 0;
                byte[] SignedPart = new byte[DataLength + 4];

                SignedPart[i++] = Address;
                SignedPart[i++] = MessageID;
                SignedPart[i++] = (byte)(DataLength + 1 + 32);
                SignedPart[i++] = Cmd;

                for (int j = 0; j < DataLength; j++)
                {
                    SignedPart[i++] = Data[j];
                }

                // The key is the ASCII bytes of the configured TcpKey, and IsHMacValid uses the
                // same setting to check replies.
                HMac = Utilities.CalculateHMac(Encoding.ASCII.GetBytes(Global.Settings.TcpKey), SignedPart, 0, SignedPart.Length);
            }

            /// <summary>
            /// The CRC covers Address through the HMAC: 4 header bytes, the payload and 16 HMAC
            /// bytes, i.e. 20 + DataLength bytes, which is 20 for an empty payload.
            /// </summary>
            private void CalculateCrc()
            {
                int i = 0;
                byte[] bytes = new byte[20 + DataLength];

                bytes[i++] = Address;
                bytes[i++] = MessageID;
                bytes[i++] = (byte)(DataLength + 1 + 32);
                bytes[i++] = Cmd;

                for (int j = 0; j < DataLength; j++)
                {
                    bytes[i++] = Data[j];
                }

                foreach (byte b in HMac)
                {
                    bytes[i++] = b;
                }

                byte crc = Utilities.CalcCrc((byte)bytes.Length, 0, ref bytes, 0x55);
                // The CRC byte is sent as two uppercase hex characters, high nibble first in the
                // frame: a CRC of 0x3C becomes CrcH '3' (0x33) and CrcL 'C' (0x43).
                CrcL = (byte)"0123456789ABCDEF"[(crc & 0x0F)];
                CrcH = (byte)"0123456789ABCDEF"[(crc >> 4) & 0x0F];
            }
        }

        /// <summary>
        /// Parses one received reply frame and sets ResponseStatus. A frame that cannot be parsed
        /// or fails verification gets a local error status instead of throwing.
        /// </summary>
        private class Response
        {
            /// <summary>
            /// Status byte from the reply. OK is the only value SendMessage treats as success.
            /// CRC_ERROR, HMAC_ERROR and GENERIC_ERROR are also set locally when a reply fails
            /// parsing or verification.
            /// </summary>
            public enum Status
            {
                CRC_ERROR = 0x02,
                HMAC_ERROR = 0x03,
                GENERIC_ERROR = 0x04,
                OK = 0xF0,
                UNKNOWK = 0xF2,
                NO_PARAMETERS = 0xF3,
                OUT_OF_RANGE = 0xF4,
                CANNOT_BE_PROCESSED = 0xF5,
                CHSUM_ERROR = 0xF7,

            }

            public byte Stx { get; private set; }
            public byte Address { get; private set; }
            public byte MessageID { get; private set; }
            public byte DataLength { get; private set; }
            public Status ResponseStatus { get; private set; }
            public byte[] ResponseData { get; private set; }
            public byte[] HMac { get; private set; }
            public byte CrcH { get; private set; }
            public byte CrcL { get; private set; }
            public byte Etx { get; private set; }

            private byte[] rxData;

            public Response(byte[] RxData, int RxDataLength)
            {
                rxData = new byte[RxDataLength];
                Array.Copy(RxData, rxData, RxDataLength);

                // 24 bytes is the frame size with an empty payload, so anything shorter cannot
                // hold the fixed fields.
                if (RxDataLength < 24)
                    ResponseStatus = Status.GENERIC_ERROR;
                else
                {
                    try
                    {
                        int i = 0;
                        Stx = rxData[i++];
                        Address = rxData[i++];
                        MessageID = rxData[i++];
                        DataLength = rxData[i++];
                        // The reply carries its status where a request carries its command code.
                        ResponseStatus = (Status)rxData[i++];

                        // Payload length is the length byte minus 33. A length byte under 33 gives
                        // a negative array size, and a frame shorter than it claims runs past
                        // rxData; both exceptions end in GENERIC_ERROR below.
                        ResponseData = new byte[DataLength - 1 - 32];
                        for (int j = 0; j < DataLength - 1 - 32; j++)
                        {
                            ResponseData[j] = rxData[i++];
                        }

                        HMac = new byte[16];
                        for (int j = 0; j < HMac.Length; j++)
                        {
                            HMac[j] = rxData[i++];
                        }
                        
                        CrcH = rxData[i++];
                        CrcL = rxData[i++];
                        Etx = rxData[i++];

                        // The CRC is checked after the HMAC, so a frame failing both reports
                        // CRC_ERROR. Either failed check replaces the device's status byte, so its
                        // OK is not accepted.
                        if (!IsHMacValid())
                            ResponseStatus = Status.HMAC_ERROR;
                        if (!IsCrcValid())
                            ResponseStatus = Status.CRC_ERROR;
                    }
                    catch(Exception ex)
                    {
                        ResponseStatus = Status.GENERIC_ERROR;
                        LogWriter.Writelog(ex.Message);
                    }
                }
            }

            /// <summary>
            /// Recomputes the HMAC over rxData from index 1 for Length - 20 bytes. This leaves out
            /// Stx and the last 19 bytes (16 HMAC, 2 CRC, Etx), covering Address, MessageID,
            /// length, status and payload, the same span Command signs. Any exception counts as a
            /// mismatch.
            /// </summary>
            private bool IsHMacValid()
            {
                try
                {
                    var Hash = Utilities.CalculateHMac(Encoding.ASCII.GetBytes(Global.Settings.TcpKey), rxData, 1, rxData.Length - 20);

                    for (int i = 0; i < Hash.Length; i++)
                    {
                        if (Hash[i] != HMac[i])
                            return false;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Computes the CRC over rxData from index 1 for Length - 4 bytes, i.e. Address through
            /// the HMAC, which is 20 bytes for a 24-byte reply. It then compares the same
            /// hex-character encoding that Command uses.
            /// </summary>
            private bool IsCrcValid()
            {
                byte crc = Utilities.CalcCrc((byte)(rxData.Length - 4), 1, ref rxData, 0x55);
                byte crcl = (byte)"0123456789ABCDEF"[(crc & 0x0F)];
                byte crch = (byte)"0123456789ABCDEF"[(crc >> 4) & 0x0F];

                if (CrcH != crch || CrcL != crcl)
                    return false;

                return true;
            }
        }
    }
}
