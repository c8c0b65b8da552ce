/*
 * Finds devices on the local network over UDP port 50100 and lets the user pick one to connect to.
 * Window_Loaded sets the shared flags and starts a short thread that launches the listener. The
 * listener adds each distinct sender of an ASCII "Hello" datagram to the list shown in LvDevice.
 * The search button runs a broadcaster for about 15 seconds, sending a search message each second
 * from the IPv4 addresses of Ethernet and Wi-Fi interfaces that pass the availability check. Both
 * loops poll keepAliveThread and suspendSearching, so the settings dialog pauses them and closing
 * the window ends them.
 */
using BralaRo.Source;
using BralaRo.GuiTranslation;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
namespace BralaRo
{ public partial class SolvanoSearching : Window
  {
    /// <summary>
    /// Created on the listener thread, so it stays null until that thread reaches its construction.
    /// </summary>
    UdpClient client = null;
    /// <summary>
    /// Written on the UI thread and polled by both loops: suspendSearching makes them idle in 250
    /// ms steps, and keepAliveThread false makes them leave.
    /// </summary>
    bool suspendSearching, keepAliveThread;
    Thread listenerServerThread = null;
    Thread broadcastServerThread = null;
    /// <summary>
    /// UDP client that may send broadcasts and has DontRoute set, so datagrams go only to directly
    /// attached hosts rather than through a gateway.
    /// </summary>
    internal class PersonalUdpClient : UdpClient
    {
      public PersonalUdpClient() : base()
      {
        Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
        Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
      }
      /// <summary>
      /// Binding to a local endpoint fixes which interface address the broadcast leaves from.
      /// </summary>
      public PersonalUdpClient(IPEndPoint ipLocalEndPoint) : base(ipLocalEndPoint)
      {
        Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
        Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
      }
    }
    /// <summary>
    /// Runs on its own background thread started by Window_Loaded; it only starts the listener and
    /// then ends.
    /// </summary>
    void InitializerThreadSource()
    {
      listenerServerThread = new Thread(ListenerServerThreadSource) { IsBackground = true };
      listenerServerThread.Start();
    }
    void ListenerServerThreadSource()
    {
      try
      {
        // The collection is bound to LvDevice, so after this point it is only changed through
        // Dispatcher.BeginInvoke on the UI thread.
        var deviceList = new ObservableCollection<IPAddress>();
        Dispatcher.BeginInvoke(new Action(() => LvDevice.ItemsSource = deviceList));
        {
          // IPAddress.Any accepts any sender; Receive overwrites this endpoint with the actual
          // sender, which gives senderAddress.
          var remoteListener = new IPEndPoint(IPAddress.Any, 50100);
          client = new UdpClient(50100);
          while (keepAliveThread)
          {
            if (suspendSearching) { Thread.Sleep(250); continue; }
            try
            {
              {
                // Window_Closing closes this client, which makes this call throw. The inner catch
                // logs the error, and the loop then ends because keepAliveThread is already false.
                byte[] receivedMessage = client.Receive(ref remoteListener);
                var senderAddress = remoteListener.Address;
                // Only an exact "Hello" payload counts as a reply, so other datagrams on this
                // port, such as the search message broadcast to the same port, are dropped.
                if (Encoding.ASCII.GetString(receivedMessage) == "Hello")
                  Dispatcher.BeginInvoke(new Action(() =>
                    {
                      // Addresses are compared as strings, so a device that answers every round is
                      // listed once; a second Hello from the same address finds a match and adds
                      // nothing.
                      bool found = false;
                      for (int i = 0; i < deviceList.Count; ++i)
                        if (deviceList[i].ToString() == senderAddress.ToString())
                        { found = true; break; }
                      if (!found) deviceList.Add(senderAddress);
                    }));
              }
            }
            catch (Exception ex) { LogWriter.Writelog(ex.Message); }
          }
        }
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
    }
    /// <summary>
    /// Sends one round of broadcasts about every second until the thread is aborted or
    /// keepAliveThread is false.
    /// </summary>
    void BroadcastServerThreadSource()
    {
      var searchMessage = Encoding.ASCII.GetBytes("Solvano Payment Service");
      while (keepAliveThread)
      {
        if (suspendSearching) { Thread.Sleep(250); continue; }
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
           || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
          {
            if (Utilities.IsNetworkAvailable(ni, 10000000L))
            {
              // An error on one interface is logged and the remaining interfaces are still tried
              // in this round.
              try
              {
                foreach (var unicastAddress in ni.GetIPProperties().UnicastAddresses)
                {
                  if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                  {
                    var localEndPoint = new IPEndPoint(unicastAddress.Address, 0);
                    var broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 50100);
                    // A new socket for each address and round, bound with port 0 so the system
                    // picks a free port, and disposed right after the send.
                    using (var client = new PersonalUdpClient(localEndPoint))
                      client.Send(searchMessage, searchMessage.Length, broadcastEndPoint);
                  }
                }
              }
              catch (Exception ex) { LogWriter.Writelog(ex.Message); }
            }
          }
        }
        Thread.Sleep(1000);
      }
    }
    public SolvanoSearching()
    {
      InitializeComponent();
    }
    /// <summary>
    /// The flags must be set before the start thread runs, because both loops exit at once while
    /// keepAliveThread is false.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      suspendSearching = false;
      keepAliveThread = true;
      if (Global.Settings.DeviceIp != null)
      {
        Tb_IpAddress.Text = Global.Settings.DeviceIp.ToString();
      }
      var guiTranslation = new GuiTranslation.SolvanoSearching();
      Lbl_IpAddressString.Content= guiTranslation.Lbl_IpAddressString;          
      Btn_ConnectContent.Text=guiTranslation.Btn_Connect;
      Btn_SettingsContent.Text=guiTranslation.Btn_Settings;
      Btn_StartSearching.Content=guiTranslation.Btn_StartSearching;
      new Thread(InitializerThreadSource) { IsBackground = true }.Start();
    }
    /// <summary>
    /// keepAliveThread is cleared first so the loops leave once the closed socket wakes Receive;
    /// threads still alive are then aborted.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      keepAliveThread = false;
      try { client.Close(); }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
      try
      {
        if (broadcastServerThread != null)
          if (broadcastServerThread.IsAlive)
            broadcastServerThread.Abort();
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
      try
      {
        if (listenerServerThread != null)
          if (listenerServerThread.IsAlive)
            listenerServerThread.Abort();
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
    }
    private void Btn_Connect_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Parse throws on malformed text and the catch logs it; if the device check fails, nothing
        // happens and the window stays open.
        var address = IPAddress.Parse(Tb_IpAddress.Text);
        if (Utilities.IsDeviceConnected(address))
        {
          Global.Settings.IpAddress = address.ToString();
          Global.Settings.SaveSettings();
          SolvanoConnectedWindow connected = new SolvanoConnectedWindow();
          connected.Show();
          Close();
        }
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
    }
    /// <summary>
    /// ShowDialog blocks until the settings window closes, and the flag is reset after the try, so
    /// searching resumes even when an exception was logged.
    /// </summary>
    private void Btn_Settings_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        suspendSearching = true;
        SolvanoSettingWindow settingsWindow = new SolvanoSettingWindow();
        settingsWindow.ShowDialog();
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
      suspendSearching = false;
    }
    private void LvDevice_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      try
      {
        // The cast expects the event to come from a ListViewItem; otherwise item is null and the
        // resulting exception is logged.
        ListViewItem item = sender as ListViewItem;
        Global.Settings.IpAddress = IPAddress.Parse(item.Content.ToString()).ToString();
        Global.Settings.SaveSettings();
        SolvanoConnectedWindow connected = new SolvanoConnectedWindow();
        connected.Show();
        Close();
      }
      catch (Exception ex) { LogWriter.Writelog(ex.Message); }
    }
    /// <summary>
    /// A background thread times the search so the UI thread is not blocked; every UI change goes
    /// through the Dispatcher.
    /// </summary>
    private void Btn_StartSearching_Click(object sender, RoutedEventArgs e)
    {
      new Thread(new ThreadStart(() =>
      {
        Dispatcher.BeginInvoke(new Action(() =>
        {
          Btn_StartSearching.IsEnabled = false;
          SearchingBar.IsIndeterminate = true;
          SearchingBar.Value = 10;
        }));
        {
          broadcastServerThread = new Thread(BroadcastServerThreadSource) { IsBackground = true };
          broadcastServerThread.Start();
          // The broadcaster runs for 15 seconds of wall-clock time, checked every 200 ms, which
          // gives about 15 rounds before it is aborted.
          DateTime dtNow = DateTime.Now;
          while ((DateTime.Now - dtNow).TotalSeconds < 15) Thread.Sleep(200);
          broadcastServerThread.Abort();
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
          Btn_StartSearching.IsEnabled = true;
          SearchingBar.IsIndeterminate = false;
          SearchingBar.Value = 100;
        }));
      })) { IsBackground = true }.Start();
    }
  }
}
