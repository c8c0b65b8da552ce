using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BralaRo.Source
{
    /// <summary>
    /// Classe destinata all'utilizzo interno della libreria, permette di scrivere dei logs
    /// </summary>
    internal static class LogWriter
    {
        /// <summary>
        /// Percorso di base dove trovare il log file
        /// </summary>
        private static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                                "\\" + Process.GetCurrentProcess().ProcessName + "\\Log";

        /// <summary>
        /// Lista dei messaggi da scrivere nel file di log
        /// </summary>
        private static List<string> queueList = new List<string>();

        /// <summary>
        /// Thread utilizzato per scrivere nel file i messaggi contenuti in queueList
        /// </summary>
        private static Thread writerThread;

        /// <summary>
        /// Thread sorgente buono per scrivere nel file di log
        /// </summary>
        private static void WriterThreadSource()
        {
            try
            {                
                //Creo il log file
                //Se la cartella non esiste la creo 
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }                
                // The file name is fixed once per run of the writer thread, so a run that crosses
                // midnight keeps writing to the previous day's file until the queue empties.
                string FileName = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                StreamWriter file;
                string message;
                //Fin quando ci sono dati li scrivo
                while (true)
                {
                    // The thread ends under the lock, so a message added after this check starts a new one.
                    lock (queueList)
                    {
                        if (queueList.Count == 0)
                        {
                            writerThread = null;
                            return;
                        }
                        message = queueList[0];
                    }
                    //Se il log file non esiste lo creo
                    if (!File.Exists(Folder + "//" + FileName))
                    {
                        // A new StreamWriter creates the file; the folder was created above, so
                        // this only fails on access problems, which the outer catch swallows.
                        file = new StreamWriter(Folder + "//" + FileName);
                    }
                    else
                    {   
                        //Se il log file esiste lo apro                        
                        FileInfo f = new FileInfo(Folder + "//" + FileName);
                        // Waits up to 5 s, in 100 ms steps, while another handle holds the file; then
                        // it appends all the same, and a file held exclusively throws to the outer catch.
                        int tries = 0;
                        while (IsLogFileLocked(f) && tries++ < 50)
                        {
                            Thread.Sleep(100);
                        }
                        file = File.AppendText(Folder + "//" + FileName);
                    }
                    //Scrivo il messaggio preceduto da data e ora
                    file.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.ffff") + " " + message);
                    file.Close();
                    // The message leaves the queue only after it was written; if writing throws,
                    // it stays at index 0 and the thread ends silently.
                    lock (queueList) queueList.RemoveAt(0);
                }                
            }
            catch { }
        }

        /// <summary>
        /// Controlla se il log file è già aperto in scrittura
        /// </summary>
        /// <param name="file">Indirizzo del log file da visionare</param>
        /// <returns>true se il log file risulta già aperto in scrittura</returns>
        private static bool IsLogFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                // Opening with FileShare.None succeeds only if no other handle is open; any
                // IOException is read as a lock.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {                
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;           
        }

        /// <summary>
        /// Scrive un nuovo messaggio all'interno del log
        /// </summary>
        /// <param name="Message">Messaggio da registrare all'interno del log</param>
        public static void Writelog(string Message)
        {
            lock (queueList)
            {
                queueList.Add(Message);
                if (writerThread == null)
                {
                    writerThread = new Thread(WriterThreadSource);
                    writerThread.Start();
                }
                else
                {
                    // A thread is started only when none is running; one that is still alive will pick
                    // up the new message in its loop.
                    if (!writerThread.IsAlive)
                    {
                        writerThread = new Thread(WriterThreadSource);
                        writerThread.Start();
                    }
                }
            }
        }
    }
}
