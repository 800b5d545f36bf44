// Stand-in for the IXVEVO LaserJet Service, the Windows service that finds printers and sends them HTTP
// requests for ServiceCommunicator. That service commands other machines and is not rebuilt: this console
// program publishes the same InitializationMessage at ipc://hpmon/Main.URI, takes its devices from
// devices.txt in its working directory (host:port[,MAC] a line), sends their HTTP requests for real, and
// reads device events ("event <deviceGuid> <EventType> <url> <resourceType>") and "stop" from standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Text;
using HPServiceCommunicator;
using ServiceCommunicationObjects;

namespace LaserJetService
{
    /// <summary>
    /// The stand-in service: one InitializationMessage, the devices of devices.txt and the registered clients
    /// </summary>
    public class Program
    {
        private const string ServiceName = "IXVEVO LaserJet Service";
        private const string DevicesFile = "devices.txt";

        private static readonly object _lock = new object();
        private static List<PRINTER_INFORMATION_TRANSPORT_STRUCT> _devices = new List<PRINTER_INFORMATION_TRANSPORT_STRUCT>();
        // the devices.txt line of each device GUID
        private static Dictionary<string, string> _deviceLines = new Dictionary<string, string>();
        private static Dictionary<string, ClientCallBackClass> _clients = new Dictionary<string, ClientCallBackClass>();
        private static List<string> _connectionClients = new List<string>();
        // the event types of each subscription, keyed by device GUID and client GUID
        private static Dictionary<string, List<ServiceCommunicator.EventTypes>> _subscriptions = new Dictionary<string, List<ServiceCommunicator.EventTypes>>();
        // only the standard input loop raises events
        private static int _agingStamp;

        #region Start

        public static void Main(string[] args)
        {
            BinaryServerFormatterSinkProvider formatterSinkProvider = new BinaryServerFormatterSinkProvider();
            formatterSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            Hashtable properties = new Hashtable();
            properties["portName"] = "hpmon";
            IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), formatterSinkProvider);
            ChannelServices.RegisterChannel(channel, false);

            InitializationMessage im = new InitializationMessage();
            im.OnFirstRegisterEvent += Register;
            im.OnUnregisterEvent += (string clientGuid, string url) => DropClient(clientGuid);
            im.ReturnDeviceListEvent += ReturnDeviceList;
            im.HttpGetRequestEvent += (string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool success) => success = Send("GET", deviceGuid, request, ref response);
            im.HttpMultipleGetRequestsEvent += HttpMultipleGet;
            im.HttpPostRequestEvent += (string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool success) => success = Send("POST", deviceGuid, request, ref response);
            im.HttpPutRequestEvent += (string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool success) => success = Send("PUT", deviceGuid, request, ref response);
            im.HttpDeleteRequestEvent += (string deviceGuid, DeviceRequest request, ref DeviceResponse response, ref bool success) => success = Send("DELETE", deviceGuid, request, ref response);
            im.ClientForcedEnumerationEvent += Enumerate;
            im.ClientRegisterForEventsEvent += RegisterForEvents;
            im.ClientUpdateEventsForDeviceEvent += UpdateEvents;
            im.ClientUnregisterForEventsEvent += UnregisterForEvents;
            im.ClientRegisterForConnectionChangeEventsEvent += (string clientGuid) => { lock (_lock) { _connectionClients.Remove(clientGuid); _connectionClients.Add(clientGuid); } };
            im.ClientUnregisterForConnectionChangeEventsEvent += (string clientGuid) => { lock (_lock) { _connectionClients.Remove(clientGuid); } };

            Enumerate();
            RemotingServices.Marshal(im, "Main.URI");
            string pidFile = Path.Combine(Path.GetTempPath(), ServiceName + ".pid");
            File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in _devices)
            {
                Console.WriteLine("{0} {1}:{2} {3}", device.GUID, device.Address, device.dwPortNum, device.Connected ? "Connected" : "Disconnected");
            }

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length != 5 || words[0] != "event")
                    {
                        throw new ArgumentException("expected event <deviceGuid> <EventType> <url> <resourceType> or stop");
                    }
                    RaiseEvent(words[1], (ServiceCommunicator.EventTypes)Enum.Parse(typeof(ServiceCommunicator.EventTypes), words[2]), words[3], words[4]);
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("LaserJetService: " + line + ": " + e.Message);
                }
            }

            CallClients(ClientGuids(), client => client.NotifyClientServiceExiting());
            File.Delete(pidFile);
            ChannelServices.UnregisterChannel(channel);
        }

        #endregion

        #region Clients

        /// <summary>
        /// Keeps the client's callback object and confirms the registration to it
        /// </summary>
        private static void Register(string clientGuid, string url)
        {
            ClientCallBackClass client = (ClientCallBackClass)Activator.GetObject(typeof(ClientCallBackClass), url);
            lock (_lock)
            {
                _clients[clientGuid] = client;
            }
            CallClients(new string[] { clientGuid }, c => c.ConfirmWithClient());
        }

        private static List<string> ClientGuids()
        {
            lock (_lock)
            {
                return new List<string>(_clients.Keys);
            }
        }

        /// <summary>
        /// Drops a client with its subscriptions
        /// </summary>
        private static void DropClient(string clientGuid)
        {
            lock (_lock)
            {
                _clients.Remove(clientGuid);
                _connectionClients.Remove(clientGuid);
                foreach (string key in new List<string>(_subscriptions.Keys))
                {
                    if (key.EndsWith(" " + clientGuid))
                    {
                        _subscriptions.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the call on each client; a client whose call fails is dropped
        /// </summary>
        private static void CallClients(IEnumerable<string> clientGuids, Action<ClientCallBackClass> call)
        {
            foreach (string clientGuid in clientGuids)
            {
                ClientCallBackClass client;
                lock (_lock)
                {
                    if (!_clients.TryGetValue(clientGuid, out client))
                    {
                        continue;
                    }
                }
                try
                {
                    call(client);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("LaserJetService: dropping client " + clientGuid + ": " + e.Message);
                    DropClient(clientGuid);
                }
            }
        }

        #endregion

        #region Devices

        private static void ReturnDeviceList(ref ArrayList listOfDevices, ref bool returnValue)
        {
            lock (_lock)
            {
                listOfDevices.AddRange(_devices);
                returnValue = _devices.Count > 0;
            }
        }

        private static PRINTER_INFORMATION_TRANSPORT_STRUCT FindDevice(string deviceGuid)
        {
            lock (_lock)
            {
                return _devices.Find(device => device.GUID == deviceGuid);
            }
        }

        /// <summary>
        /// Whether a TCP connection to the device opens within a second
        /// </summary>
        private static bool Probe(PRINTER_INFORMATION_TRANSPORT_STRUCT device)
        {
            using (TcpClient tcp = new TcpClient())
            {
                try
                {
                    return tcp.ConnectAsync(device.Address, (int)device.dwPortNum).Wait(1000);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A device for a devices.txt line, host:port optionally followed by ,MAC
        /// </summary>
        private static PRINTER_INFORMATION_TRANSPORT_STRUCT NewDevice(string line)
        {
            string[] parts = line.Split(',');
            int colon = parts[0].LastIndexOf(':');
            string host = parts[0].Substring(0, colon).Trim();

            PRINTER_INFORMATION_TRANSPORT_STRUCT device = new PRINTER_INFORMATION_TRANSPORT_STRUCT();
            device.GUID = Guid.NewGuid().ToString();
            device.Address = host;
            device.szHostName = host;
            device.dwPortNum = uint.Parse(parts[0].Substring(colon + 1));
            device.IPv4Addresses = new string[] { host };
            device.IPv6Addresses = new string[0];
            device.szPortName = "IP_" + host;
            device.MacAddress = parts.Length > 1 ? parts[1].Trim() : "";
            device.LedmPrinter = true;
            device.IsNetworked = true;
            device.Connected = Probe(device);
            return device;
        }

        /// <summary>
        /// Reads devices.txt again: adds the new lines' devices, drops those whose line is gone, probes the
        /// others, and tells the clients what changed
        /// </summary>
        private static void Enumerate()
        {
            List<string> lines = new List<string>();
            foreach (string line in File.Exists(DevicesFile) ? File.ReadAllLines(DevicesFile) : new string[0])
            {
                if (line.Trim().Length > 0)
                {
                    lines.Add(line.Trim());
                }
            }

            bool added = false;
            List<string> removed = new List<string>();
            List<PRINTER_INFORMATION_TRANSPORT_STRUCT> changed = new List<PRINTER_INFORMATION_TRANSPORT_STRUCT>();
            lock (_lock)
            {
                foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in _devices.ToArray())
                {
                    if (!lines.Contains(_deviceLines[device.GUID]))
                    {
                        _devices.Remove(device);
                        _deviceLines.Remove(device.GUID);
                        removed.Add(device.GUID);
                    }
                    else if (Probe(device) != device.Connected)
                    {
                        device.Connected = !device.Connected;
                        changed.Add(device);
                    }
                }
                foreach (string line in lines)
                {
                    if (!_deviceLines.ContainsValue(line))
                    {
                        PRINTER_INFORMATION_TRANSPORT_STRUCT device = NewDevice(line);
                        _devices.Add(device);
                        _deviceLines[device.GUID] = line;
                        added = true;
                    }
                }
            }

            if (added)
            {
                CallClients(ClientGuids(), client => client.NotifyClientEnumerationAdd());
            }
            if (removed.Count > 0)
            {
                CallClients(ClientGuids(), client => client.NotifyClientEnumerationRemove(removed.ToArray()));
            }
            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in changed)
            {
                ServiceCommunicator.ConnectionState state = device.Connected ? ServiceCommunicator.ConnectionState.Connected : ServiceCommunicator.ConnectionState.Disconnected;
                List<string> clientGuids;
                lock (_lock)
                {
                    clientGuids = new List<string>(_connectionClients);
                }
                CallClients(clientGuids, client => client.ConnectionChangeEventKick(device.GUID, state));
            }
        }

        #endregion

        #region HTTP

        /// <summary>
        /// Sends the request to the device; false for an unknown device, and with code 904 for one that does
        /// not answer
        /// </summary>
        private static bool Send(string method, string deviceGuid, DeviceRequest request, ref DeviceResponse response)
        {
            PRINTER_INFORMATION_TRANSPORT_STRUCT device = FindDevice(deviceGuid);
            if (device == null)
            {
                return false;
            }

            HttpWebRequest web = (HttpWebRequest)WebRequest.Create("http://" + device.Address + ":" + device.dwPortNum + request.RequestUri);
            web.Method = method;
            web.AllowAutoRedirect = false;
            if (request.TimeOut != -1)
            {
                web.Timeout = request.TimeOut;
            }

            HttpWebResponse answer;
            try
            {
                if (method == "POST" || method == "PUT")
                {
                    byte[] body = Encoding.UTF8.GetBytes(request.Body ?? "");
                    web.ContentLength = body.Length;
                    using (Stream stream = web.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                answer = (HttpWebResponse)web.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                answer = (HttpWebResponse)e.Response;
            }
            catch (WebException e)
            {
                Trace.WriteLine("LaserJetService: " + device.Address + " does not answer: " + e.Message);
                response = new DeviceResponse(new byte[0], ((int)DeviceResponse.ResponseCodeEnum.DeviceDisconnected).ToString());
                return false;
            }

            using (answer)
            using (MemoryStream content = new MemoryStream())
            {
                answer.GetResponseStream().CopyTo(content);
                response = new DeviceResponse(content.ToArray(), ((int)answer.StatusCode).ToString(), answer.Headers["Location"]);
            }
            return true;
        }

        private static void HttpMultipleGet(string deviceGuid, ArrayList requests, ref ArrayList responses, ref bool success)
        {
            if (responses == null)
            {
                responses = new ArrayList();
            }
            success = true;
            foreach (DeviceRequest request in requests)
            {
                DeviceResponse response = null;
                success &= Send("GET", deviceGuid, request, ref response);
                responses.Add(response);
            }
        }

        #endregion

        #region Eventing

        private static void RegisterForEvents(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types, ref bool registered)
        {
            lock (_lock)
            {
                registered = FindDevice(deviceGuid) != null;
                if (registered)
                {
                    _subscriptions[deviceGuid + " " + clientGuid] = new List<ServiceCommunicator.EventTypes>(types);
                }
            }
        }

        private static void UpdateEvents(string deviceGuid, string clientGuid, ServiceCommunicator.EventTypes[] types, bool remove, ref bool registered)
        {
            lock (_lock)
            {
                List<ServiceCommunicator.EventTypes> subscribed;
                registered = _subscriptions.TryGetValue(deviceGuid + " " + clientGuid, out subscribed);
                foreach (ServiceCommunicator.EventTypes type in registered ? types : new ServiceCommunicator.EventTypes[0])
                {
                    subscribed.Remove(type);
                    if (!remove)
                    {
                        subscribed.Add(type);
                    }
                }
            }
        }

        private static void UnregisterForEvents(string deviceGuid, string clientGuid, ref bool registered)
        {
            lock (_lock)
            {
                registered = _subscriptions.Remove(deviceGuid + " " + clientGuid);
            }
        }

        /// <summary>
        /// Sends a device's event to each client subscribed to that device for its type
        /// </summary>
        private static void RaiseEvent(string deviceGuid, ServiceCommunicator.EventTypes type, string url, string resourceType)
        {
            EventingPacket packet = new EventingPacket(deviceGuid);
            packet.StoreEventInfo(type, (++_agingStamp).ToString(), url, resourceType);

            foreach (EventingPacket.SubPacket subPacket in packet.ListOfEvents)
            {
                List<string> clientGuids = new List<string>();
                lock (_lock)
                {
                    foreach (KeyValuePair<string, List<ServiceCommunicator.EventTypes>> subscription in _subscriptions)
                    {
                        if (subscription.Key.StartsWith(deviceGuid + " ") && subscription.Value.Contains(subPacket.EventType))
                        {
                            clientGuids.Add(subscription.Key.Substring(deviceGuid.Length + 1));
                        }
                    }
                }
                CallClients(clientGuids, client => client.EventKick(subPacket));
            }
        }

        #endregion
    }
}
