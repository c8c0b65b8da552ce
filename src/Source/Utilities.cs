using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

namespace BralaRo.Source
{
    /// <summary>
    /// Classe destinata all'utilizzo interno della libreria, raccoglie delle funzioni di utilità
    /// </summary>
    internal static class Utilities
    {
        #region Methods

        /// <summary>
        /// Formatta un intero in una stringa con 2 decimali
        /// </summary>
        /// <param name="Unformatted">Intero da formattare</param>
        /// <returns>Numero formattato in una stringa contenente 2 decimali</returns>
        public static string FormatToCurrency(this int Unformatted)
        {
            // Amount is in hundredths, so 1250 gives "12.50". The float multiply and ToString use
            // the current culture, so the separator may be a comma.
            return (Unformatted * 0.01f).ToString("0.00");
        }

        /// <summary>
        /// Numerizza e converte in numero una serie di byte in formato ascii
        /// </summary>
        /// <param name="p">Data da convertire e numerizzare</param>
        /// <param name="Offset">Ottiene o imposta l'offset d'inizio del pacchetto a cui assegnare l'importo</param>
        /// <param name="Leng">Ottiene o imposta la lunghezza da convertire e numerizzare</param>
        /// <returns>Numero contenuto nella serie di byte convertito in Int32</returns>
        public static int NumerizeAndConvertFromASCII(byte[] p, int Offset, int Leng)
        {
            // Any parse failure, including non-digits, an empty range or an out-of-range offset,
            // returns 0, so 0 cannot be told apart from an error.
            try
            {
                return Convert.ToInt32(Encoding.ASCII.GetString(p, Offset, Leng));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Converte l'Int32 indicato in una serie ci numeri rappresentanti lo stesso numero in formato ascii
        /// </summary>
        /// <param name="Amount">Valore numerico da convertire</param>
        /// <param name="Data">Rispota all'azzero completata dai numeri rappresentanti Amount</param>
        /// <param name="Offset">Offset iniziale di "Data"</param>
        /// <param name="Length">Lunghezza stringa che dovrà contenere Amount</param>
        public static void DigitalizeAndConvertToASCII(int Amount, ref byte[] Data, int Offset, int Length)
        {
            //Digitalizzo l'importo
            // The field is fixed width and padded on the left with '0'.
            byte[] array = new byte[Length];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = 0x30; //Punto numerico '0' in formato ascii
            }            
            // Digits are filled from the right; with Amount 1234 and Length 6 the result is
            // "001234". Higher digits that do not fit are dropped, so 1234 with Length 2 gives
            // "34".
            for (int i = array.Length - 1; i >= 0; i--)
            {
                int digit = Amount % 10;                
                // A negative Amount gives a negative remainder here, which produces bytes below
                // '0'; callers should pass values of 0 or more.
                array[i] = (byte)(array[i] + digit);
                Amount = Amount / 10;                                       
            }                        
            //Converto l'importo                    
            for (int i = 0; i < Length; i++)
            {
                // Data must have at least Offset + Length bytes or this throws.
                Data[Offset + i] = array[i];
            }                
        }

        /// <summary>
        /// Calcola il crc/xor dei byte indicati
        /// </summary>
        /// <param name="Len">Lunghezza di dati su cui calcolare il crc</param>
        /// <param name="Offset">Offset a partire dal quale calcolare il crc</param>
        /// <param name="p">Collezione di dati su cui calcolare il crc</param>
        /// <param name="Seed">Seme da cui partire a calcolare il crc</param>
        /// <returns>Risultato del crc</returns>
        public static byte CalcCrc(byte Len, byte Offset, ref byte[] p, byte Seed)
        {
            // A byte counter with do/while always reads at least one byte; Len 0 would wrap the
            // counter and read 256 bytes.
            byte i = 0;
            byte result = Seed;
            do
            {
                // XOR of each byte starting from Seed; with Seed 0 and bytes 0x01, 0x03 the result
                // is 0x02.
                result ^= p[Offset + i];
                i++;
            } while (i < Len);
            return result;
        }

        /// <summary>
        /// Calcola l'HMac della parola passata in seguito
        /// </summary>
        /// <param name="Password">parola con la quale calcolare l'HMac</param>
        /// <param name="BytesToSign">Parola su cui calcolare l'Hmac</param>
        /// <param name="Index">Indice di BytesToSign da cui iniziare a calcolare l'HMac</param>
        /// <param name="Len">Lunghezza su cui calcolare l'Hmac</param>
        /// <returns>Hash utile per l'autenticazione del pacchetto</returns>
        public static byte[] CalculateHMac(byte[] Password, byte[] BytesToSign, int Index, int Len)
        {
            HMACSHA256 hmacsha256 = new HMACSHA256(Password);
            byte[] hash = hmacsha256.ComputeHash(BytesToSign, Index, Len);
            // Only the last 8 bytes of the 32-byte SHA-256 HMAC are kept.
            byte[] lastBytes = new byte[8];
            Array.Copy(hash, hash.Length - 8, lastBytes, 0, 8);
            byte[] hexHMac = new byte[16];
            for (int i = 0; i < 8; i++)
            {
                // Each byte becomes two uppercase hex ASCII characters, high nibble first; 0xA7
                // gives 'A','7', so the result is always 16 bytes.
                hexHMac[i * 2 + 1] = (byte)"0123456789ABCDEF"[lastBytes[i] & 15];
                hexHMac[i * 2] = (byte)"0123456789ABCDEF"[lastBytes[i] >> 4 & 15];
            }
            return hexHMac;
        }

        /// <summary>
        /// Controlla se una determinata NetworInterface possiede i requisiti richiesti
        /// </summary>
        /// <param name="ni">Scheda di rete da controllare</param>
        /// <param name="minimumSpeed">Velocità minima richiesta</param>
        /// <returns>True se la scheda di rete possiede i requisiti necessari</returns>
        public static bool IsNetworkAvailable(NetworkInterface ni, long minimumSpeed)
        {
            // An adapter passes only if it is up, not loopback or tunnel, at least minimumSpeed in
            // bits per second, and not named or described as virtual.
            if (ni.OperationalStatus != OperationalStatus.Up)
                return false;//Adattatore disconnesso
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                return false;//Device di rete virtuale
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                return false;//Device di rete virtuale
            //Device non abbastanza veloce
            if (ni.Speed < minimumSpeed)
                return false;
            //Controllo se il device di rete è virtuale
            if (ni.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ni.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            //Escludo l'adattatore di loopback Microsoft
            if (ni.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Controlla se il Solvano remoto è visibile
        /// </summary>
        /// <returns>true se attualmente il Solvano remoto è visibile</returns>
        public static bool IsDeviceConnected(IPAddress Ip)
        {
            try
            {
                // Uses Ping's default timeout; any exception, such as a null address, counts as
                // not connected.
                using (Ping pingDevice = new Ping())
                    if (pingDevice.Send(Ip).Status == IPStatus.Success)
                        return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Imposta la modalità DHCP su tutti i Solvano connessi alla rete locale
        /// </summary>
        public static void SetTrustedModeDHCP()
        {           
            // Runs on a background thread so the caller does not wait, and the thread does not
            // keep the process alive at exit.
            Thread DHCPThread = new Thread(new ThreadStart(delegate
            {
                LogWriter.Writelog("Set DHCP");
                // The command text is the fixed ASCII payload the machines receive on UDP port
                // 50100.
                byte[] sendbuf = Encoding.ASCII.GetBytes("Solvano Payment Service DHCP");                
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        //Controllo il tipo di adattatore di rete
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            //Controllo che l'adattatore di rete selezionato sia pronto per trasmettere/ricevere dati
                            if (IsNetworkAvailable(ni, 10000000))
                            {
                                //Scelgo il dispositivo ip attualmente selezionato
                                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                                {
                                    // Broadcast is IPv4 only, and binding to each local address
                                    // sends one copy per adapter address.
                                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        IPEndPoint localEndPoint = new IPEndPoint(ip.Address, 0);
                                        IPEndPoint broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 50100);
                                        try
                                        {
                                            // A failure on one address is logged and the loop goes
                                            // on with the others.
                                            using (PersonalUdpClient client = new PersonalUdpClient(localEndPoint))
                                                client.Send(sendbuf, sendbuf.Length, broadcastEndPoint);
                                        }
                                        catch (Exception e1) { LogWriter.Writelog(e1.Message); }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { LogWriter.Writelog(ex.Message); }
            }));
            DHCPThread.IsBackground = true;
            DHCPThread.Start();
        }

        /// <summary>
        /// Imposta la modalità Indirizzo Fisso su tutti i Solvano connessi alla rete locale
        /// </summary>
        public static void SetTrustedModeStatic(string IpAddress, string SubnetMask, string DefaultGateway)
        {
            Thread StaticThread = new Thread(new ThreadStart(delegate
            {
                // Parameters are concatenated as given, with no format check, into both the log
                // and the command.
                LogWriter.Writelog("Set STATIC IP: "+IpAddress+" NetMask: "+SubnetMask+" Gateway: "+DefaultGateway);
                byte[] sendbuf = Encoding.ASCII.GetBytes("Solvano Payment Service IP "+IpAddress + " NETMASK "+SubnetMask + " GATEWAY "+DefaultGateway);
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        //Controllo il tipo di adattatore di rete
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            //Controllo che l'adattatore di rete selezionato sia pronto per trasmettere/ricevere dati
                            if (IsNetworkAvailable(ni, 10000000))
                            {
                                //Scelgo il dispositivo ip attualmente selezionato
                                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                                {
                                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // Binds to port 0 so the system chooses a free source port
                                        // for each send.
                                        IPEndPoint localEndPoint = new IPEndPoint(ip.Address, 0);
                                        IPEndPoint broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 50100);
                                        try
                                        {
                                            using (PersonalUdpClient client = new PersonalUdpClient(localEndPoint))
                                                client.Send(sendbuf, sendbuf.Length, broadcastEndPoint);
                                        }
                                        catch (Exception e1) { LogWriter.Writelog(e1.Message); }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { LogWriter.Writelog(ex.Message); }
            }));
            StaticThread.IsBackground = true;
            StaticThread.Start();
        }

        /// <summary>
        /// Client UDP con broadcast abilitato
        /// </summary>
        internal class PersonalUdpClient : UdpClient
        {
            public PersonalUdpClient()
                : base()
            {
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                // DontRoute keeps datagrams on directly attached networks.
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            }
            public PersonalUdpClient(IPEndPoint ipLocalEndPoint)
                : base(ipLocalEndPoint)
            {
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            }
        }
        #endregion
    }
}
