using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Threading;
using ServiceCommunicationObjects;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;



namespace HPServiceCommunicator
{
    /// <summary>
    /// A singleton object to allow for client applications to communicate with the device service.
    /// Basic flow for the Multiton <em>Should</em>, if your application code uses the developer's
    /// guide, look something like this:
    /// <ul>
    /// <li>Call ServiceCommunicator.Instance()</li>
    /// <li>Call ReturnListOfDevices to get a list of device guid's</li>
    /// <li>Use the device guid from the list to make a call to the HttpGetRequest()
    ///     to obtain the responses.
    /// </li>
    /// </ul>
    /// <br />
    /// <p/>
    /// 
    /// </summary>
    public class ServiceCommunicator : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// This is the only instance. Instance() leaves it null if the service is not running or
        /// the connection fails, and the termination callback resets it so that the next Instance()
        /// call reconnects.
        /// </summary>
        private static ServiceCommunicator _instance = null;
        private static ServiceController _SC;
        private InitializationMessage _im = null;
        private IpcChannel _ipc = null;
        private string _guid;
        private string _url;
        private ClientCallBackClass _ccbc;
        private bool _clientServiceInit;
        private Thread workerThread;
        private Hashtable _registeredEventingDevices;
        
        // how did we register our callback?
        private DeviceConnectionStateCallBack _clientCallBackForConnection = null;

        #region Eventing

       
        /// <summary>
        /// A struct to hold our Device Eventing Information
        /// </summary>
        public class DeviceEventingConfig
        {
            #region Members

            private string _deviceGuid;
            private EventingCallBack _callback;
            private EventTypes[] _eventTypes;

            #endregion

            public DeviceEventingConfig(string GUID, EventTypes[] firstTypes, EventingCallBack firstCallback)
            {
                FilterEventTypes = firstTypes;
                DeviceGuid = GUID;
                CallBack = firstCallback;
            }

            public string DeviceGuid
            {
                get
                {
                    return _deviceGuid;
                }
                private set
                {
                    _deviceGuid = value;
                }
            }

            public EventingCallBack CallBack
            {
                get
                {
                    return _callback;
                }
                private set
                {
                    _callback = value;
                }
            }

            public EventTypes[] FilterEventTypes
            {
                get
                {
                    return _eventTypes;
                }
                private set
                {
                    _eventTypes = value;
                }
            }
        }
        #endregion

        #region SID Lookup

        /// <summary>
        /// Resolves the localized account name of the well known "Everyone" SID
        /// </summary>
        public class SIDProcessor
        {
            private const int NO_ERROR = 0;
            private const int ERROR_INSUFFICIENT_BUFFER = 122;

            private enum SID_NAME_USE
            {
                SidTypeUser = 1,
                SidTypeGroup = 2,
                SidTypeDomain = 3,
                SidTypeAlias = 4,
                SidTypeWellKnownGroup = 5,
                SidTypeDeletedAccount = 6,
                SidTypeInvalid = 7,
                SidTypeUnknown = 8,
                SidTypeComputer = 9
            }

            [DllImport("advapi32.dll", EntryPoint = "LookupAccountSid", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern bool LookupAccountSid(string lpSystemName, [MarshalAs(UnmanagedType.LPArray)] byte[] Sid, StringBuilder lpName, ref uint cchName, StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

            [DllImport("advapi32.dll", EntryPoint = "ConvertStringSidToSid", SetLastError = true)]
            private static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);

            [DllImport("advapi32.dll", EntryPoint = "GetLengthSid", CharSet = CharSet.Auto)]
            private static extern int GetLengthSid(IntPtr pSID);

            public static string NameOfWorldSid
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    // A new StringBuilder has a capacity of 16. If a name is longer, the first
                    // lookup fails with ERROR_INSUFFICIENT_BUFFER and writes the required lengths
                    // back, and the lookup is retried once with buffers of that size.
                    uint nameLength = (uint)name.Capacity;
                    StringBuilder domainName = new StringBuilder();
                    uint domainNameLength = (uint)domainName.Capacity;
                    SID_NAME_USE sidUse;
                    IntPtr sidPtr;

                    // S-1-1-0 is the well-known Everyone SID. The native SID is copied into a
                    // managed array and then freed, because the lookups below only use the managed
                    // copy.
                    ConvertStringSidToSid("S-1-1-0", out sidPtr);
                    int sidLength = GetLengthSid(sidPtr);
                    byte[] sid = new byte[sidLength];
                    Marshal.Copy(sidPtr, sid, 0, sidLength);
                    // FreeHGlobal releases memory with LocalFree, which is how this API's output
                    // buffer has to be released.
                    Marshal.FreeHGlobal(sidPtr);

                    int error = NO_ERROR;
                    if (!LookupAccountSid(null, sid, name, ref nameLength, domainName, ref domainNameLength, out sidUse))
                    {
                        error = Marshal.GetLastWin32Error();
                        if (error == ERROR_INSUFFICIENT_BUFFER)
                        {
                            name.EnsureCapacity((int)nameLength);
                            domainName.EnsureCapacity((int)domainNameLength);
                            error = NO_ERROR;
                            if (!LookupAccountSid(null, sid, name, ref nameLength, domainName, ref domainNameLength, out sidUse))
                            {
                                error = Marshal.GetLastWin32Error();
                            }
                        }
                    }

                    // Any other error, or a failed retry, gives null rather than an exception.
                    if (error == NO_ERROR)
                    {
                        return name.ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// The worker thread is created here but is only started when the service announces that it
        /// is terminating.
        /// </summary>
        private ServiceCommunicator(string Guid)
        {
            _clientServiceInit = false;
            _guid = Guid;
            _registeredEventingDevices = new Hashtable();
            workerThread = new Thread(DoWork);
        }

        /// <summary>
        /// Runs on workerThread, so SonServiceCloseEvent subscribers execute outside the service's
        /// termination callback.
        /// </summary>
        private void DoWork()
        {
            NotifyClientServiceExiting();
        }

        /// <summary>
        /// Devices are unregistered first, then the client, then the channel. Any exception is
        /// traced and swallowed, including the one raised when the termination callback has already
        /// set _im to null.
        /// </summary>
        ~ServiceCommunicator()
        {
            try
            {
                foreach (string deviceKey in _registeredEventingDevices.Keys)
                {
                    _im.UnregisterForEvents(deviceKey, _guid);
                }

                _im.SendUnregisterRequest(_guid, _url);
                ChannelServices.UnregisterChannel(_ipc);
                _ccbc = null;
                _im = null;
                _clientServiceInit = false;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// The only public and static method to access the Communicator object. Use it to create a new instance
        /// of 'this' class in its encapsulated scope. After creating the object, it will connect to the service,
        /// establish a callback channel, nail down an IPC port.
        /// </summary>
        /// <returns>A copy of 'this' object</returns>
        public static ServiceCommunicator Instance()
        {

            bool isServiceRunning = false;
            if (null == _instance)
            {

                try
                {
                    // Only a Stopped service is started here. Any other state, such as
                    // StartPending, leaves isServiceRunning false, and Instance() then returns
                    // null.
                    _SC = new ServiceController("IXVEVO LaserJet Service");

                    if (_SC.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        // Start the service if the current status is stopped.
                        _SC.Start();
                        // WaitForStatus without a timeout blocks until the service reports
                        // Running. The extra second passes before the status is checked again.
                        _SC.WaitForStatus(ServiceControllerStatus.Running);
                        Thread.Sleep(1000);
                        if (_SC.Status.Equals(ServiceControllerStatus.Running))
                        {
                            isServiceRunning = true;
                        }
                    }
                    else if (_SC.Status.Equals(ServiceControllerStatus.Running))
                    {
                        isServiceRunning = true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // In case the service is already running or starting.
                    isServiceRunning = false;
                }

                // If the service is missing or cannot be controlled, the InvalidOperationException
                // lands here with isServiceRunning false, and null is returned.
                if (isServiceRunning)
                {
                    ServiceCommunicator obj = new ServiceCommunicator(Guid.NewGuid().ToString());
                    // The instance is stored before connecting and is cleared again if the
                    // connection fails.
                    _instance = obj;

                    // Success depends on the service calling back while SendRegistrationRequest is
                    // still running. That callback sets _clientServiceInit, which ConnectToService
                    // reads straight afterwards.
                    if (obj.ConnectToService() == true)
                    {
                        Trace.WriteLine("ServiceCommunicator:Instance(): Attempt was successful, returning the created object");
                        // After a successful connection the call waits two more seconds before
                        // returning the instance.
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        Trace.WriteLine("ServiceCommunicator:Instance(): Attempt was NOT successful, returning NULL");
                        _instance = null;
                    }


                }

            }

            return _instance;

        }

        #endregion

        #region Connection Methods

        /// <summary>
        /// Pulled this method out that was duplicated in the constructor in order to vet out
        /// the calling assembly status
        /// </summary>
        /// <returns></returns>
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        private bool ConnectToService()
        {
            bool status = false;
            Trace.WriteLine("ServiceCommunicator:ConnectToService(): Starting ConnectToService Method");

            try
            {
                BinaryServerFormatterSinkProvider formatterSinkProvider = new BinaryServerFormatterSinkProvider();
                // The Full level lets incoming calls carry object references and delegates, which
                // the Low level rejects.
                formatterSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
                BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();

                Hashtable properties = new Hashtable();
                // The port name is a fresh GUID for each instance, so every client gets its own
                // pipe, and the callback URL is built from it.
                properties["portName"] = this._guid;
                properties["name"] = this._guid;
                // This is the localized name of the Everyone group, so the service's account may
                // open this client's pipe. It is null if the name lookup failed.
                properties["authorizedGroup"] = SIDProcessor.NameOfWorldSid;


                _ipc = new IpcChannel(properties, clientSinkProvider, formatterSinkProvider);
                ChannelServices.RegisterChannel(_ipc, typeof(ISecurableChannel).IsInstanceOfType(_ipc));
                // As a Singleton, one ClientCallBackClass instance serves every call to
                // ClientCallBack.URI. The proxy obtained below therefore reaches the same object
                // the service calls, and handlers hooked on it fire for service callbacks.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(ClientCallBackClass), "ClientCallBack.URI", WellKnownObjectMode.Singleton);
                string[] urls = _ipc.GetUrlsForUri("ClientCallBack.URI");

                if (urls == null)
                {
                    _url = null;
                }
                else
                {
                    _url = urls[0];
                }

                _ccbc = (ClientCallBackClass)Activator.GetObject(typeof(ClientCallBackClass), _url);
                _ccbc.OnServiceCallBackEvent += new ClientCallBackClass.OnServiceCallBackDelegate(Ccbc_OnServiceCallBackEvent);
                _ccbc.OnServiceTerminationCallBackEvent += new ClientCallBackClass.OnServiceTerminationDelegate(Ccbc_OnServiceTerminationCallBackEvent);
                _ccbc.OnServiceAddEnumerationCallBackEvent += new ClientCallBackClass.OnServiceAddEnumeration(Ccbc_OnServiceAddEnumerationCallBackEvent);
                _ccbc.OnServiceRemoveEnumerationCallBackEvent += new ClientCallBackClass.OnServiceRemoveEnumeration(Ccbc_OnServiceRemoveEnumerationCallBackEvent);
                _ccbc.OnEventKickEvent += new ClientCallBackClass.OnEventKick(Ccbc_OnEventKickEvent);
                _ccbc.OnConnectionChangeKickEvent += new ClientCallBackClass.OnConnectionChangeKick(Ccbc_OnConnectionChangeKickEvent);

                Trace.WriteLine("ServiceCommunicator:ConnectToService(): Set up clients pipe for callbacks");
                Trace.WriteLine("ServiceCommunicator:ConnectToService(): The URL for the client callback is- " + _url);
                // This only builds a proxy without contacting the service. An unreachable service
                // shows up as an exception from SendRegistrationRequest, which is caught below.
                _im = (InitializationMessage)Activator.GetObject(typeof(InitializationMessage), "ipc://hpmon/Main.URI");

                if (_im == null)
                {
                    Trace.WriteLine("ServiceCommunicator:ConnectToService(): Failed To Communicate with remote Server.");
                    return false;
                }
                else
                {
                    // Registration has to come after the callback events are wired up. Otherwise
                    // the service's confirming callback would not reach
                    // Ccbc_OnServiceCallBackEvent, and the connection would be reported as failed.
                    _im.SendRegistrationRequest(_guid, _url);
                }

                Trace.WriteLine("ServiceCommunicator:ConnectToService(): After first call to the service");


                if (_clientServiceInit == true)
                {
                    Trace.WriteLine("ServiceCommunicator:ConnectToService(): Service called us back and set the flag");
                    status = true; // we connected to the service
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ServiceCommunicator: ConnectToService exception: ({0}) - {1}", ex.GetType().ToString(), ex.Message));
            }

            Trace.WriteLine("ServiceCommunicator:ConnectToService() exception: Returning out of ConnectToService <<");
            return status;

        }
        #endregion

        #region Core Service

        /// <summary>
        /// The readonly pipe name that is used to communicate what guid is connected to the
        /// server objects.
        /// </summary>
        public string GUID
        {
            get
            {
                return _guid;
            }
        }

        /// <summary>
        /// A method to return a list of devices from the service
        /// </summary>
        /// <param name="ListOfPrinters">A hashtable of device string names</param>
        /// <returns>
        /// A bool value that represents a True if the list contains one or more device names,
        /// otherwise it will backfill a index null into the hashtable and return false
        /// </returns>
        public bool ReturnListOfDevices(ref ArrayList ListOfPrinters)
        {

            // The service is only queried when a null list is passed in. A non-null list is left
            // untouched and false is returned.
            bool retValue = false;

            if (null == ListOfPrinters)
            {
                ListOfPrinters = new System.Collections.ArrayList();

                this._im.ReturnDeviceList(ref ListOfPrinters, ref retValue);

                // Test to see if we should return an empty hash
                if (ListOfPrinters.Count == 0)
                {
                    // An empty result is returned as a null list, not as an empty one.
                    ListOfPrinters = null;
                }
            }

            return retValue;

        }

        /// <summary>
        /// Finds the first device in the service's list that has the given address
        /// </summary>
        /// <param name="addr">The port name, IP address or MAC address of the device</param>
        /// <param name="connMethod">Which of the three addresses addr is</param>
        /// <param name="deviceGuid">Set to the GUID of the device that was found</param>
        /// <returns>
        /// True if a device has the address, otherwise false with deviceGuid left as it was
        /// </returns>
        public bool GetHttpDevice(string addr, ConnectionMethod connMethod, ref string deviceGuid)
        {
            // The list comes back null when no devices exist, so the loop falls back to an empty
            // list.
            ArrayList devices = null;
            ReturnListOfDevices(ref devices);

            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in devices ?? new ArrayList())
            {
                bool found = false;
                // Port names compare case-sensitively and MAC addresses ignore case. An IP address
                // must exactly match one entry in either the IPv4 list or the IPv6 list. Any other
                // connMethod value never matches, and the first matching device wins.
                switch (connMethod)
                {
                    case ConnectionMethod.CONNECTIONMETHOD_PORTNAME:
                        found = addr == device.szPortName;
                        break;
                    case ConnectionMethod.CONNECTIONMETHOD_IPADDRESS:
                        found = Array.IndexOf(device.IPv4Addresses ?? new string[0], addr) >= 0 || Array.IndexOf(device.IPv6Addresses ?? new string[0], addr) >= 0;
                        break;
                    case ConnectionMethod.CONNECTIONMETHOD_MACADDRESS:
                        found = string.Equals(addr, device.MacAddress, StringComparison.OrdinalIgnoreCase);
                        break;
                }

                if (found)
                {
                    deviceGuid = device.GUID;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pass a request to the service to do an http get within the service scope
        /// </summary>
        /// <param name="DeviceGuid">The devices guid that you need to send a request to</param>
        /// <param name="Request">The request (DeviceRequest) that you going to send to the specified device</param>
        /// <param name="Response">A DeviceResponse object that has been marshalled across the app domain/process boundary that must be disposed of by the client!!!</param>
        /// <remarks>
        /// Basically this method acts as the intermediary for the .NET app to the C++ object underneath it which calls the RC_HTTP_Helper methods.
        /// </remarks>
        /// <returns>
        /// Returns false if it is not able to send the request and/or receive the response from the service.
        /// </returns>
        public bool HttpGetRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response)
        {
            bool status = false;

            // status stays false unless the service sets it through the ref parameter.
            this._im.HttpGetRequest(DeviceGuid, Request, ref Response, ref status);

            return status;
        }

        /// <summary>
        /// Pass a request to the service to do a bulk http get within the service scope
        /// </summary>
        /// <param name="DeviceGuid">The devices guid that you need to send a request to</param>
        /// <param name="Request">The request (DeviceRequest[]) that you going to send to the specified device</param>
        /// <param name="Response">DeviceResponse[] objects that has been marshalled across the app domain/process boundary that must be disposed of by the client!!!</param>
        /// <returns>
        /// Returns false if it is not able to send the request and/or receive the response from the service.
        /// </returns>
        public bool HttpMultipleGetRequests(string DeviceGuid, ArrayList requests, ref ArrayList Responses)
        {
            bool status = false;
            this._im.HttpMultipleGetRequest(DeviceGuid, requests, ref Responses, ref status);
            return status;
        }

        /// <summary>
        /// Pass a request to the service to do an http get within the service scope
        /// </summary>
        /// <param name="DeviceGuid">The devices guid that you need to send a request to</param>
        /// <param name="Request">The request (DeviceRequest) that you going to send to the specified device</param>
        /// <param name="Response">A DeviceResponse object that has been marshalled across the app domain/process boundary that must be disposed of by the client!!!</param>
        /// <returns>
        /// Returns false if it is not able to send the request and/or receive the response from the service.
        /// </returns>
        public bool HttpPostRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response)
        {
            bool status = false;
            this._im.HttpPostRequest(DeviceGuid, Request, ref Response, ref status);
            return status;
        }

        /// <summary>
        /// Pass a request to the service to do an http get within the service scope
        /// </summary>
        /// <param name="DeviceGuid">The devices guid that you need to send a request to</param>
        /// <param name="Request">The request (DeviceRequest) that you going to send to the specified device</param>
        /// <param name="Response">A DeviceResponse object that has been marshalled across the app domain/process boundary that must be disposed of by the client!!!</param>
        /// <returns>
        /// Returns false if it is not able to send the request and/or receive the response from the service.
        /// </returns>
        public bool HttpPutRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response)
        {
            bool status = false;
            this._im.HttpPutRequest(DeviceGuid, Request, ref Response, ref status);
            return status;
        }

        /// <summary>
        /// Pass a request to the service to do an http get within the service scope
        /// </summary>
        /// <param name="DeviceGuid">The devices guid that you need to send a request to</param>
        /// <param name="Request">The request (DeviceRequest) that you going to send to the specified device</param>
        /// <param name="Response">A DeviceResponse object that has been marshalled across the app domain/process boundary that must be disposed of by the client!!!</param>
        /// <returns>
        /// Returns false if it is not able to send the request and/or receive the response from the service.
        /// </returns>
        public bool HttpDeleteRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response)
        {
            bool status = false;
            this._im.HttpDeleteRequest(DeviceGuid, Request, ref Response, ref status);
            return status;
        }


        /// <summary>
        /// Force the service to Re-Enumerate the device
        /// </summary>
        public void ForceDeviceEnumerationInService()
        {
            this._im.ForceDeviceEnumeration();
        }

        #endregion

        #region Connection Change Methods

        /// <summary>
        /// Registers a client to receive any events of the of a device connecting or disconnecting changing its connection state
        /// </summary>
        /// <param name="callBackMethod">the method that will get hit when the service receives an event</param>
        public bool SubscribeToConnectionChangeEvents(DeviceConnectionStateCallBack callBackMethod)
        {
            bool retValue = false;

            // Only one connection callback is allowed per instance. A second subscription throws
            // instead of replacing the first.
            if (_clientCallBackForConnection == null)
            {
                this._clientCallBackForConnection = callBackMethod;
                this._im.RegisterForConnectionChangeEvents(this._guid);
                retValue = true;
            }
            else
            {
                throw new Exception("Already registered for Connection Callback");
            }

            return retValue;

        }


        #endregion

        #region Eventing Methods

        /// <summary>
        /// Registers a particular device with the service
        /// </summary>
        /// <param name="deviceGuid"></param>
        /// <param name="eventList"></param>
        /// <param name="callBackMethod"></param>
        /// <returns></returns>
        public bool SubscribeToEvents(string deviceGuid, EventTypes[] eventList, EventingCallBack callBackMethod)
        {
            bool retValue = false;

            // A device that is already registered returns false, and its callback and event list
            // are left unchanged.
            if (_registeredEventingDevices.Contains(deviceGuid) == true)
            {

            }
            else
            {
                // The local entry is added before asking the service and stays whatever
                // RegisterForEvents returns.
                DeviceEventingConfig config = new DeviceEventingConfig(deviceGuid, eventList, callBackMethod);
                _registeredEventingDevices.Add(deviceGuid, config);
                retValue = _im.RegisterForEvents(deviceGuid, this._guid, eventList);
            }
            return retValue;
        }

        /// <summary>
        /// Extends the Event Subscription by allowing the user to add or remove events for a registered device
        /// </summary>
        /// <param name="deviceGuid"> The device guid to extend or modify</param>
        /// <param name="eventList"> The list of events to add or remove for the given device</param>
        /// <param name="remove">True if the event list should be removed, false if the list should be added</param>
        /// <returns></returns>
        public bool UpdateEventSubscription(string deviceGuid, EventTypes[] eventList, bool remove)
        {
            bool retValue = false;
            // Only devices registered through SubscribeToEvents are forwarded, and the local
            // FilterEventTypes are not updated.
            if (_registeredEventingDevices.Contains(deviceGuid) == true)
            {
                retValue = _im.UpdateEventSubscription(deviceGuid, this._guid, eventList, remove);
            }
            return retValue;
        }


        public bool RemoveEventSubscription(string deviceGuid)
        {
            bool retValue = false;

            if (_registeredEventingDevices.Contains(deviceGuid) == true)
            {
                retValue = _im.UnregisterForEvents(deviceGuid, this._guid);

                // The local entry is removed only after the service confirms the unsubscription,
                // so a failed attempt can be retried.
                if (retValue == true)
                {
                    _registeredEventingDevices.Remove(deviceGuid);
                }
            }
            return retValue;

        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Every service callback is queued to the thread pool, so the remoting call returns to the
        /// service without waiting for client handlers. The order in which queued items run is not
        /// guaranteed.
        /// </summary>
        private void Ccbc_OnConnectionChangeKickEvent(string DeviceGuid, ConnectionState connectionState)
        {
            // QueueUserWorkItem passes a single object, so the GUID and the state are packed by
            // position. FireDeviceConnected unpacks them as index 0 and index 1.
            ArrayList packets = new ArrayList();
            packets.Add(DeviceGuid);
            packets.Add(connectionState);

            ThreadPool.QueueUserWorkItem(FireDeviceConnected, packets);
        }

        private void Ccbc_OnEventKickEvent(EventingPacket.SubPacket DevicePacket)
        {
            ThreadPool.QueueUserWorkItem(FireEventKick, DevicePacket);
        }

        private void Ccbc_OnServiceRemoveEnumerationCallBackEvent(string[] removed)
        {
            ThreadPool.QueueUserWorkItem(FireEnumerationRemoval, removed);
        }

        private void Ccbc_OnServiceAddEnumerationCallBackEvent()
        {
            ThreadPool.QueueUserWorkItem(FireEnumerationAddition);
        }

        /// <summary>
        /// Clears every reference to the service and drops the static instance, so a later
        /// Instance() call builds a new connection. A Thread object can be started only once, so
        /// this handler can run only once per instance.
        /// </summary>
        private void Ccbc_OnServiceTerminationCallBackEvent()
        {

            Trace.WriteLine("OK Service is letting itself go. We need to do stuff as well.");
            _ccbc = null;
            _im = null;
            _clientServiceInit = false;
            _instance = null;
            Trace.WriteLine("Firing worker thread");
            workerThread.Start();
            ChannelServices.UnregisterChannel(_ipc);
        }

        /// <summary>
        /// Sets the flag that ConnectToService checks after registering. It must run before
        /// SendRegistrationRequest returns for the connection to count as successful.
        /// </summary>
        private void Ccbc_OnServiceCallBackEvent()
        {
            // Dummy method just to make sure we can get called back by the service
            Trace.WriteLine("This client is: " + _guid);
            Trace.WriteLine("_ccbc is: " + _ccbc.GetGuid);
            Trace.WriteLine("Client: Service Called us back in Ccbc_OnServiceCallBackEvent");
            _clientServiceInit = true;
        }
        #endregion

        #region Eventing Delegates
        /// <summary>
        /// InvalidEvent is -1, and the remaining members take the implicit values 0 through 4.
        /// </summary>
        public enum EventTypes
        {
            InvalidEvent = -1,
            AlertTableChanged,
            EmailButtonEvent,
            JobEvent,
            PowerUpEvent,
            ScanButtonEvent
        };

        public delegate bool EventingCallBack(EventingPacket.SubPacket eventingInfo);
        #endregion

        #region Public Delegates and Events
        /// <summary>
        /// Public delegate fired when a service sends our the subscribers a callback event.
        /// Creates our custom hardwire method to our ServiceCommunicator subscribers method to
        /// the Service
        /// </summary>
        public delegate void EnumerationAddition();

        public event EnumerationAddition ClientEnumerationAdditionEvent;

        public delegate void EnumerationRemoval(string[] removed);

        public event EnumerationRemoval ClientEnumerationRemovalEvent;

        public delegate void ServiceCloseDelegate();

        public event ServiceCloseDelegate SonServiceCloseEvent;

        public delegate void DeviceConnectionStateCallBack(string DeviceGuid, ConnectionState Connection);

        public enum ConnectionMethod
        {
            CONNECTIONMETHOD_PORTNAME = 1,
            CONNECTIONMETHOD_IPADDRESS = 2,
            CONNECTIONMETHOD_MACADDRESS = 3
        }

        public enum ConnectionState
        {
            Unknown = 0,
            Disconnected = 1,
            Connected = 2
        }
        #endregion

        #region Threaded Callbacks
        /// <summary>
        /// This method is a worker for the threadpool to fire the callback delegate alerting the subscribers that a service
        /// has added a callback hit to the C# runtime
        /// </summary>
        /// <param name="stateInfo"></param>
        private void FireEnumerationAddition(object stateInfo)
        {
            // Raising an event that has no subscribers would throw NullReferenceException, so
            // nothing is raised in that case.
            if ((ClientEnumerationAdditionEvent != null) && (ClientEnumerationAdditionEvent.GetInvocationList().Length > 0))
            {
                ClientEnumerationAdditionEvent();
            }
        }

        /// <summary>
        /// This method is a worker for the threadpool to fire the callback delegate alerting the subscribers that a service
        /// has removed a callback hit to the C# runtime
        /// </summary>
        /// <param name="stateInfo"></param>
        private void FireEnumerationRemoval(object stateInfo)
        {
            if ((ClientEnumerationRemovalEvent != null) && (ClientEnumerationRemovalEvent.GetInvocationList().Length > 0))
            {
                string[] removed = (string[])stateInfo;
                ClientEnumerationRemovalEvent(removed);

            }
        }

        /// <summary>
        /// This method is a worker for the threadpool to fire the callback delegate alerting the subscribers that there was a device connectivity issue
        /// </summary>
        /// <param name="stateInfo"></param>
        private void FireDeviceConnected(object stateInfo)
        {
            ArrayList packets = (ArrayList)stateInfo;
            string DeviceGuid = (string)packets[0];
            ConnectionState deviceConnection = (ConnectionState)packets[1];

            if (this._clientCallBackForConnection != null)
            {
                _clientCallBackForConnection(DeviceGuid, deviceConnection);
            }

        }

        /// <summary>
        /// This method is a worker thread for the thread pool to fire the callback delegate alerting the subscribers that a service
        /// has hit a core event.
        /// </summary>
        /// <param name="stateInfo"></param>
        private void FireEventKick(object stateInfo)
        {
            EventingPacket.SubPacket packet = (EventingPacket.SubPacket)stateInfo;
            // The Hashtable indexer returns null for a missing key. A packet for a device that is
            // not subscribed, or was removed before the work item ran, is dropped.
            DeviceEventingConfig data = (DeviceEventingConfig)_registeredEventingDevices[packet.DeviceGuid];
            if (data != null)
            {
                data.CallBack(packet);
            }
        }

        private void NotifyClientServiceExiting()
        {
            if (SonServiceCloseEvent != null && SonServiceCloseEvent.GetInvocationList().Length > 0)
            {
                SonServiceCloseEvent();
            }
        }
        #endregion

        #region Overloaded Interface Members

        /// <summary>
        /// Only the shared ServiceController handle is closed here. Unregistering from the service
        /// happens in the finalizer.
        /// </summary>
        public void Dispose()
        {
            if (_SC != null)
            {
                _SC.Close();
            }
        }

        #endregion

    } // end class
}
