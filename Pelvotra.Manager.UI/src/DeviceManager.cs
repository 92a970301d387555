/*
 * Tracks device gateways by port name and shows them in a WPF list box bound to an observable
 * collection. AddDevice registers a gateway for a port. A later NewDeviceClientConnected host
 * message for that port records its client UID, wraps the gateway in a DeviceLifetime and, after a
 * one-second worker-thread sleep, adds it to the list on the UI thread. When the gateway reports
 * its IMEI, a response saved from an earlier connection with that IMEI is prepended and the add is
 * repeated. RemoveDevice clears the port from every map, saves the response under the IMEI and
 * disposes the gateway.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;

using Pelvotra.Auxiliary;
using System.Timers;
using Pelvotra.MessageProtocol;
using System.Windows.Controls;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// The maps key on port name, except _deviceResponses and _deviceIMEINumber, which key on IMEI.
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Filled only when NewDeviceClientConnected is handled, not by AddDevice; Contains,
        /// GetDevice, SendVersion and the log lookups read this map.
        /// </summary>
        private Dictionary<string, DeviceLifetime> _connectedDevices;
        /// <summary>
        /// Response text saved by RemoveDevice, read back by RestoreDeviceSession when the same
        /// IMEI connects again.
        /// </summary>
        private Dictionary<string, string> _deviceResponses;


        /// <summary>
        /// detected set of clients
        /// </summary>
        private ObservableCollection<ClientGateway> _detectedCollection;
        /// <summary>
        /// The manager sets this box's DataContext and SelectedItem and reads item positions from
        /// it, so those calls must run on its dispatcher thread.
        /// </summary>
        private ListBox _detectedListBox;

        /// <summary>
        /// lock for appending
        /// </summary>
        private object _detectedCollectionLock;

        /// <summary>
        /// key is port, value imei
        /// </summary>
        private Dictionary<string, string> _devicePortIMEI;

        /// <summary>
        /// key is imei, value is position in detected collection
        /// </summary>
        private Dictionary<string, int> _deviceIMEINumber;

        /// <summary>
        /// key is port name, value is clientuid
        /// </summary>
        private Dictionary<string, string> _managerClientsComportUID;

        /// <summary>
        /// key is port name, client gateway associated with port
        /// </summary>
        private Dictionary<string, ClientGateway> _managerClientComports;

        /// <summary>
        /// Action for asynchronous sleep
        /// </summary>
        private Action<int> _sleepAction;

        /// <summary>
        /// if true, keep disconnected devices in the managed collection
        /// </summary>
        private bool _showDisconnectedDevices;

        #region Event handling

        /// <summary>
        /// triggered when the devices collection changes
        /// </summary>
        public EventHandler DetectedCollectionChanged;

        #endregion Event handling

        #region Constructor

        /// <summary>
        /// Disconnected devices are taken out of the list by _detectedCollectionRemove.
        /// </summary>
        public DeviceManager(ref ListBox detectedListBox)
        {
            _detectedCollection = new ObservableCollection<ClientGateway>();
            _connectedDevices = new Dictionary<string, DeviceLifetime>();
            _deviceResponses = new Dictionary<string, string>();
            _detectedListBox = detectedListBox;
            _detectedCollectionLock = new object();
            // The list box binds to the collection through DataContext, so every change to
            // _detectedCollection shows in the UI; those changes are dispatched to the list box's
            // thread.
            detectedListBox.DataContext = _detectedCollection;

            _deviceIMEINumber = new Dictionary<string, int>();
            _devicePortIMEI = new Dictionary<string, string>();

            _managerClientsComportUID = new Dictionary<string, string>();
            _managerClientComports = new Dictionary<string, ClientGateway>();

            _showDisconnectedDevices = false;
            // The sleep is started with BeginInvoke so the delay runs off the calling thread and
            // its callback then hops to the UI dispatcher.
            _sleepAction = new Action<int>((t) => { Thread.Sleep(t); });
        }

        /// <summary>
        /// With showDisconnectedDevices true, a removed device stays listed and its position is
        /// remembered by IMEI, so a reconnect can take the same slot.
        /// </summary>
        public DeviceManager(ref ListBox detectedListBox, bool showDisconnectedDevices)
        {
            _detectedCollection = new ObservableCollection<ClientGateway>();
            _connectedDevices = new Dictionary<string, DeviceLifetime>();
            _deviceResponses = new Dictionary<string, string>();

            _managerClientsComportUID = new Dictionary<string, string>();
            _managerClientComports = new Dictionary<string, ClientGateway>();

            _detectedListBox = detectedListBox;
            _detectedCollectionLock = new object();
            detectedListBox.DataContext = _detectedCollection;

            _deviceIMEINumber = new Dictionary<string, int>();
            _devicePortIMEI = new Dictionary<string, string>();
            _showDisconnectedDevices = showDisconnectedDevices;
            _sleepAction = new Action<int>((t) => { Thread.Sleep(t); });
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// registers the client gateway of a port that is not known yet
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="device"></param>
        public void AddDevice(string portName, ref ClientGateway device)
        {
            #region [Critical]
            // A port that is already connected or already registered is ignored, so the first
            // gateway registered stays until RemoveDevice clears the port.
            if (!_connectedDevices.ContainsKey(portName) && ! _managerClientComports.ContainsKey(portName))
            {
                _managerClientComports.Add(portName, device);
            }
            #endregion
        }

        /// <summary>
        /// if the imei of the device exists in ClientGateway _deviceResponse, attach it to client just arrived
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void RestoreDeviceSession(object sender, EventArgs args)
        {
            string deviceResponse = null;
            ClientGateway client = (ClientGateway)sender;

            // Only IMEIs saved by an earlier RemoveDevice match; the saved entry stays in the map
            // after use.
            if (_deviceResponses.ContainsKey(client.IMEI) && _deviceResponses.TryGetValue(client.IMEI, out deviceResponse))
            {
                string currentResponse = client.Response;
                // Example: saved "A" and current "B" make the gateway load "AB", so the earlier
                // session's text comes first.
                deviceResponse += currentResponse;
                client.LoadResponse(deviceResponse);

                if (!string.IsNullOrEmpty(client.IMEI))
                {
                    // Only the current part is appended to the IMEI's session, not the combined
                    // text.
                    Helper.AppendDeviceSession(client.IMEI, currentResponse);
                }
            }
        }

        /// <summary>
        /// returns session log 
        /// </summary>
        /// <param name="imei"></param>
        /// <returns></returns>
        public string GetDeviceSessionLogByIMEI(string imei)
        {
            // Scans the connected devices and returns the first match. A null or empty imei never
            // matches, because gateways without an IMEI are skipped, so the result is null.
            foreach (KeyValuePair<string, DeviceLifetime> dev in _connectedDevices)
            {
                DeviceLifetime devLifetime = dev.Value;
                ClientGateway deviceClient = devLifetime.Device;

                if (!string.IsNullOrEmpty(deviceClient.IMEI) && deviceClient.IMEI == imei)
                {
                    return devLifetime.DeviceLog;
                }
            }

            return null;
        }

        public string GetDeviceSessionLogByPort(string port)
        {
            DeviceLifetime dev;
            // Null when the port has no connected device.
            if (_connectedDevices.TryGetValue(port, out dev))
            {
                return dev.DeviceLog;
            }

            return null;
        }

        /*
         * read the received text, create a TMMessage for each root and handle its action
         */
        public void TCPMessageReceived(string received)
        {
            // The received text can hold several root messages; each is handled in turn, and a
            // null result handles nothing.
            List<string> messages = TMMessage.ResolveMultipleRoot(received);

            if (messages != null)
            {
                foreach (string message in messages)
                {
                    TMMessage tm = new TMMessage(message);
                    // Header reads here are outside any try, so an exception from them ends the
                    // loop and later messages in the same text are not handled.
                    int level = Convert.ToInt32(tm.GetHeaderValue("destLevel"));
                    HostAction action = (HostAction)Convert.ToInt32(tm.GetHeaderValue("action"));
                    // The port ties the message to the gateway registered through AddDevice.
                    string port = tm.GetHeaderValue("port").ToString();

                    switch (action)
                    {
                        #region NewDeviceClientConnected
                        case HostAction.NewDeviceClientConnected:
                            {
                                // The sUID header becomes the client UID used to address the
                                // device.
                                string cUID = tm.GetHeaderValue("sUID").ToString();

                                /*
                                 * if this is a valid, standard device, send VERSION query
                                 */

                                ClientGateway device = null;
                                // Messages for ports never registered by AddDevice are ignored.
                                if (_managerClientComports.TryGetValue(port, out device))
                                {
                                    #region [Critical]
                                    // Only the first UID per port is kept until RemoveDevice
                                    // clears it.
                                    if (! _managerClientsComportUID.ContainsKey(port))
                                    {
                                        _managerClientsComportUID.Add(port, cUID);
                                    }
                                    #endregion

                                    // Simulators get no VERSION query at this point.
                                    if (device.DeviceType != Global.DeviceType.Simulator)
                                    {
                                        string command = TMMessage.CreateMessage(cUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "VERSION");
                                        device.SendMessage(command, false, false, 0);
                                    }

                                    // Returns at once; after a one-second sleep,
                                    // InvokeAddToDetectedList adds the gateway to the list on the
                                    // UI thread.
                                    _sleepAction.BeginInvoke(1000, new AsyncCallback(InvokeAddToDetectedList), device);

                                    // The new lifetime starts collecting this connection's session
                                    // log.
                                    DeviceLifetime devLifetime = new DeviceLifetime(ref device);
                                    devLifetime.Device.IMEIArrived += RestoreDeviceSession;
                                    // RestoreDeviceSession is subscribed first, so the saved
                                    // response is loaded before AddToList schedules the repeated
                                    // add.
                                    devLifetime.Device.IMEIArrived += AddToList;
                                    #region [Critical]
                                    // A repeated NewDeviceClientConnected on the same port replaces the earlier
                                    // lifetime, so the port always maps to the newest gateway. The
                                    // earlier lifetime stops listening to its gateway.
                                    if (_connectedDevices.ContainsKey(port))
                                    {
                                        _connectedDevices[port].DetachFromDevice();
                                        _connectedDevices.Remove(port);
                                    } 
                                    #endregion
                                    _connectedDevices.Add(port, devLifetime);
                                }

                            }
                            break;
                        #endregion NewDeviceClientConnected

                        case HostAction.ClientActivated:
                            {
                                try
                                {
                                    // Any exception in ClientActivated handling is swallowed, so one bad echo
                                    // does not stop the rest of the received messages from being
                                    // processed.
                                    string content = tm.GetContentValue("content");
                                    if (!string.IsNullOrEmpty(content))
                                    {
                                        DeviceLifetime device = null;
                                        // Only ports already connected are selected; others are
                                        // ignored.
                                        if (_connectedDevices.TryGetValue(port, out device))
                                        {
                                            // A ClientActivated with non-empty content selects the device's
                                            // entry in the list on the UI thread.
                                            _detectedListBox.Dispatcher.BeginInvoke(new Action<ClientGateway>(listSetSelected), device.Device);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            break;

                        default:
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// check if portName is in connected devices
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        public bool Contains(string portName)
        {
            // True only after NewDeviceClientConnected was handled for the port; AddDevice alone
            // does not make this true.
            return _connectedDevices.ContainsKey(portName);
        }

        /// <summary>
        /// retrieve ClientGateway associated with the port
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        public ClientGateway GetDevice(string portName)
        {
            DeviceLifetime device;
            // Null when the port has no connected device.
            if (_connectedDevices.TryGetValue(portName, out device))
            {
                return device.Device;
            }

            return null;
        }

        private void listSetSelected(ClientGateway device)
        {
            // Must run on the list box's thread; it is only called through its Dispatcher.
            _detectedListBox.SelectedItem = device;
        }

        private void InvokeAddToDetectedList(IAsyncResult result)
        {
            // AsyncState is the gateway passed to BeginInvoke. This runs on the worker thread when
            // the sleep ends, so the add is queued onto the UI dispatcher.
            ClientGateway device = (ClientGateway)result.AsyncState;

            //get the delegate
            _detectedListBox.Dispatcher.BeginInvoke(new Action<ClientGateway>(_detectedCollectionAdd), device);
        }

        /// <summary>
        /// Runs once per lifetime, when the IMEI arrives; it repeats the add after 500 ms so a slot
        /// kept from an earlier connection can be reclaimed.
        /// </summary>
        private void AddToList(object sender, EventArgs e)
        {
            ClientGateway client = (ClientGateway)sender;

            _sleepAction.BeginInvoke(500, new AsyncCallback(InvokeAddToDetectedList), client);
        }


        #endregion Public Methods

        #region Private Methods 

        /// <summary>
        /// Runs on the UI thread. Gateways that are no longer connected are skipped entirely.
        /// </summary>
        private void _detectedCollectionAdd(ClientGateway device)
        {
            bool isRestored = false;

            if (device.IsConnected)
            {
                /*
                 * 1. if detected device already arrived IMEI
                 * replace it in the collection 
                 */

                int deviceIMEINumber;

                if (_showDisconnectedDevices)
                {
                    // Example: the old entry sat at index 2 and the new gateway was appended.
                    // [a,b,old,c,new] becomes [a,b,old,c] after Remove(device), then [a,b,c] after
                    // RemoveAt(2), then [a,b,new,c] after Insert.
                    if (!string.IsNullOrEmpty(device.IMEI) && _deviceIMEINumber.TryGetValue(device.IMEI, out deviceIMEINumber))
                    {
                        _detectedCollection.Remove(device);
                        _detectedCollection.RemoveAt(deviceIMEINumber);
                        _detectedCollection.Insert(deviceIMEINumber, device);

                        // refresh binding
                         _detectedListBox.Items.Refresh();
                        // keep the device selected
                         _detectedListBox.SelectedItem = device;

                        //this is for clean memory 
                        _deviceIMEINumber.Remove(device.IMEI);

                        isRestored = true;
                    }
                }

                /*
                 * 2. if client is not already in the list
                 */
                if (!isRestored && !_detectedCollection.Contains(device))
                {
                    _detectedCollection.Add(device);
                    _detectedListBox.SelectedItem = device;

                    if (DetectedCollectionChanged != null)
                    {
                        DeviceManagerEventArgs args = new DeviceManagerEventArgs(device);
                        DetectedCollectionChanged(this, args);
                    }
                }

                // Every add of a gateway that has no response yet sends VERSION with both echo
                // flags set.
                if (device.IsConnected && string.IsNullOrEmpty(device.Response))
                {
                    string command = TMMessage.CreateMessage(device.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "VERSION");
                    device.SendMessage(command, true, true, 0);
                }

            }
        }

        private void _detectedCollectionRemove(ClientGateway device)
        {
            // Queued from RemoveDevice onto the UI thread; this branch drops the entry and raises
            // DetectedCollectionChanged.
            if (!_showDisconnectedDevices)
            {
                #region [CRITICAL]
                lock (_detectedCollectionLock)
                {
                    _detectedCollection.Remove(device);

                    EventHandler changed = DetectedCollectionChanged;
                    if (changed != null)
                    {
                        DeviceManagerEventArgs eArgs = new DeviceManagerEventArgs(device);

                        changed(this, eArgs);
                    }
                }
            #endregion
            }
            else
            {
                // In show-disconnected mode the entry stays listed, and only the first position
                // recorded per IMEI is kept.
                if (device.IMEI != null && !_deviceIMEINumber.ContainsKey(device.IMEI))
                {
                    _deviceIMEINumber.Add(device.IMEI, _detectedListBox.Items.IndexOf(device));
                }
            }
        }

        public void Dispose()
        {
            // Disposes only gateways of connected ports; gateways only registered through
            // AddDevice are not disposed, and the maps are not cleared.
            foreach (KeyValuePair<string, DeviceLifetime> kvp in _connectedDevices)
            {
                DeviceLifetime dev = kvp.Value;
                if (dev.Device != null)
                {
                    dev.Device.Dispose();
                }
            }
        }

        /// <summary>
        /// removes the device connected on the port and keeps its responses
        /// </summary>
        /// <param name="portName"></param>
        public void RemoveDevice(string portName)
        {
            // An unknown port does nothing.
            if (_connectedDevices.ContainsKey(portName))
            {
                DeviceLifetime dev;

                if (_connectedDevices.TryGetValue(portName, out dev))
                {
                    ClientGateway device = dev.Device;
                    if (_detectedCollection.Contains(dev.Device))
                    {
                        int i = _detectedCollection.IndexOf(dev.Device);
                        // The list removal is only queued, while the maps below are cleared at
                        // once, so the entry can stay visible briefly after this returns.
                        _detectedListBox.Dispatcher.BeginInvoke(new Action<ClientGateway>(_detectedCollectionRemove), device);
                    }

                    #region [Critical]
                    _connectedDevices.Remove(portName);

                    if (dev.Device != null)
                    {
                        // The response is saved before Dispose, so RestoreDeviceSession can
                        // prepend it when the same IMEI connects again.
                        AddToDeviceResponses(dev.Device);

                        string cUID = dev.Device.ClientUID;
                        if (_managerClientComports.ContainsKey(portName))
                        {
                            // Clearing the port lets AddDevice register a new gateway for it.
                            _managerClientComports.Remove(portName);
                        }

                        if (_managerClientsComportUID.ContainsKey(portName))
                        {
                            _managerClientsComportUID.Remove(portName);
                        }
                    }
                    #endregion

                    if (dev.Device != null)
                    {
                        dev.Device.Dispose();
                    }
                }
            }
        }

        private void AddToDeviceResponses(ClientGateway client)
        {
            // Only IMEIs that parse as a long are saved; a newer response replaces an older one.
            if (client.IMEI != null && !string.IsNullOrEmpty(client.IMEI))
            {
                if (isValidNumeric(client.IMEI))
                {
                    if (_deviceResponses.ContainsKey(client.IMEI))
                    {
                        _deviceResponses.Remove(client.IMEI);
                    }

                    _deviceResponses.Add(client.IMEI, client.Response);
                }
            }
        }

        private bool isValidNumeric(string id)
        {
            long i;

            // long.TryParse accepts surrounding whitespace and a leading sign. Values beyond
            // long's 19-digit range, or with any non-digit, give false.
            return long.TryParse(id, out i);
        }

        public void SendVersion(bool echoCommand, bool echoResponse)
        {
            foreach (KeyValuePair<string, DeviceLifetime> kvp in _connectedDevices)
            {
                ClientGateway client = kvp.Value.Device;
                // Busy gateways are skipped, so they get no query on this call.
                if (!client.IsBusy)
                {
                    string command = TMMessage.CreateMessage(client.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "VERSION");
                    client.SendMessage(command, echoCommand, echoResponse);
                }
            }
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Holds one connection of a gateway. It appends everything the gateway logs to _deviceLog and
    /// raises IMEIArrived once. It owns a 2 s VERSION query timer that callers can start through
    /// QueryVersion.
    /// </summary>
    public class DeviceLifetime
    {
        private ClientGateway _device;
        private Timer _queryVersion;

        /// <summary>
        /// keep the complete log of this device since it is connected
        /// </summary>
        private string _deviceLog;

        #region event handling

        public EventHandler DetachingDeviceFromContext;
        public EventHandler AttachDeviceToContext;
        //to restore IMEI
        public EventHandler IMEIArrived;

        #endregion event handling

        #region [h] properties

        public Timer QueryVersion
        {
            get { return _queryVersion; }
        }

        public ClientGateway Device
        {
            get { return _device; }
        }

        public string DeviceLog
        {
            get { return _deviceLog; }
        }

        #endregion

        #region [h] constructors

        public DeviceLifetime(ref ClientGateway device)
        {
            _device = device;
            // A System.Timers.Timer created with an interval starts stopped. Once started it
            // repeats every 2000 ms on a thread-pool thread until _imeiArrived stops it.
            _queryVersion = new Timer(2000);
            _queryVersion.Elapsed += new ElapsedEventHandler(sendVersionCommand);

            _deviceLog = "";

            // Undone by DetachFromDevice; while attached, this lifetime reacts to the gateway's
            // property and log events.
            _device.PropertyChanged += _imeiArrived;
            _device.AppendSessionLog += sessionLogCallback;
        }

        #endregion

        /// <summary>
        /// Stops listening to the gateway, for a lifetime that a newer one replaces.
        /// </summary>
        public void DetachFromDevice()
        {
            // After this, the log stops growing and IMEIArrived no longer fires for this lifetime.
            _device.PropertyChanged -= _imeiArrived;
            _device.AppendSessionLog -= sessionLogCallback;
        }

        private void sendVersionCommand(object source, ElapsedEventArgs args)
        {
            string command = TMMessage.CreateMessage(_device.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "VERSION");
            _device.SendMessage(command, false, false);
        }

        private void sendVersionCommand(IAsyncResult result)
        {
            string command = TMMessage.CreateMessage(_device.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "VERSION");
            _device.SendMessage(command, false, false);
        }

        private void attachToContext(IAsyncResult result)
        {
            if (AttachDeviceToContext != null)
            {
                AttachDeviceToContext(this, null);
            }
        }

        private Action<int> _attachToContext = new Action<int>(
            (time) =>
            {
                Thread.Sleep(time);
            });

        private void sessionLogCallback(object sender, string imei, string content)
        {
            // The in-memory log gets the content unchanged. The newline is added only to the copy
            // appended to the IMEI's session, so "OK" is stored on disk as "OK" plus
            // Environment.NewLine.
            _deviceLog += content;
            if (!string.IsNullOrEmpty(imei))
            {
                if (!content.EndsWith(Environment.NewLine))
                {
                    content += Environment.NewLine;
                }
                Helper.AppendDeviceSession(imei, content);
            }
        }

        #region Event handling

        private void _imeiArrived(object sender, PropertyChangedEventArgs args)
        {
            ClientGateway gateway = (ClientGateway)sender;
            // Fires on a change to the IMSI property once the gateway's IMEI is non-empty; with no
            // handlers attached nothing happens.
            if (args.PropertyName.Equals("IMSI") && !string.IsNullOrEmpty(gateway.IMEI) && IMEIArrived != null)
            {
                // The handlers take the gateway as sender.
                IMEIArrived(gateway, null);
                // Clearing the handlers makes this one-shot, so later IMSI changes do not restore
                // or re-add the device again.
                IMEIArrived = null;
                _queryVersion.Stop();
            }
        }

        #endregion Event handling
    }

    /// <summary>
    /// Carries the gateway that was added to or removed from the detected collection.
    /// </summary>
    public class DeviceManagerEventArgs : EventArgs
    {
        private ClientGateway _device;

        public ClientGateway Device
        {
            get { return _device; }
            set { _device = value; }
        }

        public DeviceManagerEventArgs(ClientGateway device)
        {
            _device = device;
        }
    }
}
