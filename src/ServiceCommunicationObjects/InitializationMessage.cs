/*
 * Passes calls from remote clients to handlers that the host process attaches to its events. Each
 * public method first checks whether its event has a subscriber. If there is none, it returns
 * without effect: the ref arguments stay as the caller passed them, and the bool methods return
 * false. Otherwise it raises the event, and the handlers send results back by writing to ref
 * parameters such as the response, the device list or the success flag. The class derives from
 * MarshalByRefObject, so remote callers hold a proxy and every call runs on this one instance in
 * the host.
 */
using System;
using System.Collections;
using System.Security.Permissions;
using System.Runtime.Remoting; 
using System.Runtime.Remoting.Lifetime;


namespace ServiceCommunicationObjects
{
    public class InitializationMessage : MarshalByRefObject
    {
        /// <summary>
        /// Registration and unregistration use the same delegate signature, a client identifier
        /// plus a URL, so one handler method can serve both events.
        /// </summary>
        public event OnFirstRegisterDelegate OnFirstRegisterEvent;
        public event OnFirstRegisterDelegate OnUnregisterEvent;
        public event ReturnDeviceListDelegate ReturnDeviceListEvent;
        public event DeviceCommunicationCallback DeviceCommunicationCallbackEvent;
        public event HttpGetRequestDelegate HttpGetRequestEvent;
        public event HttpMultipleGetRequestsDelegate HttpMultipleGetRequestsEvent;
        public event HttpPostRequestDelegate HttpPostRequestEvent;
        public event HttpPutRequestDelegate HttpPutRequestEvent;
        public event HttpDeleteRequestDelegate HttpDeleteRequestEvent;
        public event ClientForcedEnumeration ClientForcedEnumerationEvent;
        public event ClientRegisterForEvents ClientRegisterForEventsEvent;
        public event ClientUpdateEventsForDevice ClientUpdateEventsForDeviceEvent;
        public event ClientUnregisterForEvents ClientUnregisterForEventsEvent;
        public event ClientRegisterForConnectionChangeEvents ClientRegisterForConnectionChangeEventsEvent;
        public event ClientUnregisterForConnectionChangeEvents ClientUnregisterForConnectionChangeEventsEvent;

        /// <summary>
        /// Handlers get no return value, so any outcome must come from the host's own state or from
        /// other calls.
        /// </summary>
        public delegate void OnFirstRegisterDelegate(string ClientGuid, string URL);
        
        /// <summary>
        /// Both parameters are ref, so a handler can fill the caller's list or replace it with a
        /// new ArrayList, and can set the flag that reports whether the lookup worked.
        /// </summary>
        public delegate void ReturnDeviceListDelegate(ref ArrayList ListOfDevices, ref bool ReturnValue);        
        
        public delegate void DeviceCommunicationCallback(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse ReturnStuff, ref bool Success);
        public delegate void HttpGetRequestDelegate(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse Response, ref bool Success);
        /// <summary>
        /// The request and response lists are untyped ArrayLists, so the handler and the caller
        /// must agree on what element types they hold.
        /// </summary>
        public delegate void HttpMultipleGetRequestsDelegate(string DeviceGuid, ArrayList Requests, ref ArrayList responses, ref bool Success);
        public delegate void HttpPostRequestDelegate(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse response, ref bool Success);
        public delegate void HttpPutRequestDelegate(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse response, ref bool Success);
        public delegate void HttpDeleteRequestDelegate(string DeviceGuid, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse response, ref bool Success);
        public delegate void ClientForcedEnumeration();

        /// <summary>
        /// The handler signals acceptance only by setting Registered, and the wrapper methods below
        /// return that flag to the client.
        /// </summary>
        public delegate void ClientRegisterForEvents(string DeviceGUID, string ClientGUID, HPServiceCommunicator.ServiceCommunicator.EventTypes[] types, ref bool Registered);
        /// <summary>
        /// The remove flag chooses whether the given event types are taken out of the client's
        /// subscription for that device or added to it.
        /// </summary>
        public delegate void ClientUpdateEventsForDevice(string DeviceGUID, string ClientGUID, HPServiceCommunicator.ServiceCommunicator.EventTypes[] types, bool remove, ref bool Registered);
        public delegate void ClientUnregisterForEvents(string DeviceGUID, string ClientGUID, ref bool Registered);
       
        public delegate void ClientRegisterForConnectionChangeEvents(string ClientGUID);
        public delegate void ClientUnregisterForConnectionChangeEvents(string ClientGUID);

        public void SendRegistrationRequest(string ClientGuid, string Url)
        {
            // With no handler, the call is silently dropped, and the client cannot tell that from
            // a registration the host accepted.
            if (OnFirstRegisterEvent == null || OnFirstRegisterEvent.GetInvocationList().Length <= 0)
                return;                   
            
            OnFirstRegisterEvent(ClientGuid, Url);
        }

        public void SendUnregisterRequest(string ClientGuid, string URL)
        {
            if (OnUnregisterEvent == null || OnUnregisterEvent.GetInvocationList().Length <= 0)
                return;

            OnUnregisterEvent(ClientGuid, URL);
        }

        public void ReturnDeviceList(ref ArrayList ListOfDevices, ref bool ReturnValue)
        {
            // If no handler is attached, ReturnValue keeps the caller's value, so callers should
            // set it to false before calling.
            if (ReturnDeviceListEvent == null || ReturnDeviceListEvent.GetInvocationList().Length <= 0)
                return;

            // When several handlers are attached, the ref arguments go through each one in turn:
            // if the first sets ReturnValue true and the second sets it false, the caller sees
            // false.
            ReturnDeviceListEvent(ref ListOfDevices, ref ReturnValue);
        }

        public void HttpGetRequest(string DeviceGUID, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse ReturnStuff, ref bool Success)
        {
            // The GET, POST, PUT and DELETE methods all follow this pattern, with Success and the
            // response left untouched when nothing is subscribed.
            if (HttpGetRequestEvent == null || HttpGetRequestEvent.GetInvocationList().Length <= 0)
                return;

            HttpGetRequestEvent(DeviceGUID, Request, ref ReturnStuff, ref Success);
        }

        /// <summary>
        /// Requests is passed to the handler as is, and any result list has to come back through
        /// the ref Responses argument.
        /// </summary>
        public void HttpMultipleGetRequest(string DeviceGUID, ArrayList Requests, ref ArrayList Responses, ref bool Success)
        {
            if (HttpMultipleGetRequestsEvent == null || HttpMultipleGetRequestsEvent.GetInvocationList().Length <= 0)
                return;

            HttpMultipleGetRequestsEvent(DeviceGUID, Requests, ref Responses, ref Success);
        }

        public void HttpPostRequest(string DeviceGUID, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse ReturnStuff, ref bool Success)
        {
            if (HttpPostRequestEvent == null || HttpPostRequestEvent.GetInvocationList().Length <= 0)
                return;

            HttpPostRequestEvent(DeviceGUID, Request, ref ReturnStuff, ref Success);
        }

        public void HttpPutRequest(string DeviceGUID, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse ReturnStuff, ref bool Success)
        {
            if (HttpPutRequestEvent == null || HttpPutRequestEvent.GetInvocationList().Length <= 0)
                return;

            // The ref response variable comes from the caller, so a handler that does not assign
            // it leaves the caller's original response object in place.
            HttpPutRequestEvent(DeviceGUID, Request, ref ReturnStuff, ref Success);
                
        }

        public void HttpDeleteRequest(string DeviceGUID, HPServiceCommunicator.DeviceRequest Request, ref HPServiceCommunicator.DeviceResponse ReturnStuff, ref bool Success)
        {
            if (HttpDeleteRequestEvent == null || HttpDeleteRequestEvent.GetInvocationList().Length <= 0)
                return;

            HttpDeleteRequestEvent(DeviceGUID, Request, ref ReturnStuff, ref Success);
        }

        public void ForceDeviceEnumeration()
        {
            // A forced enumeration carries no arguments and no result, so the client learns of any
            // change only by asking for the device list again.
            if (ClientForcedEnumerationEvent == null || ClientForcedEnumerationEvent.GetInvocationList().Length <= 0)
                return;

            ClientForcedEnumerationEvent();
        }

        public bool RegisterForEvents(string DeviceGUID, string ClientGUID, HPServiceCommunicator.ServiceCommunicator.EventTypes[] types)
        {
            // Registered starts as false, so the method returns false when no handler is attached
            // or when the handlers never set the flag.
            bool Registered = false;

            if (ClientRegisterForEventsEvent == null || ClientRegisterForEventsEvent.GetInvocationList().Length <= 0)
                return Registered;

            // With several subscribers, the last handler to write Registered decides the return
            // value.
            ClientRegisterForEventsEvent(DeviceGUID, ClientGUID, types, ref Registered);

            return Registered;
        }

        public bool UpdateEventSubscription(string DeviceGUID, string ClientGUID, HPServiceCommunicator.ServiceCommunicator.EventTypes[] types, bool remove)
        {
            bool Registered = false;

            if (ClientUpdateEventsForDeviceEvent == null || ClientUpdateEventsForDeviceEvent.GetInvocationList().Length <= 0)
                return Registered;

            // The remove flag goes through to the handler unchanged; how it applies the flag is up
            // to the host.
            ClientUpdateEventsForDeviceEvent(DeviceGUID, ClientGUID, types, remove, ref Registered);

            return Registered;
        }

        public bool UnregisterForEvents(string DeviceGUID, string ClientGUID)
        {
            // As with registration, false is returned both when the host declines and when nothing
            // is listening.
            bool Registered = false;

            if (ClientUnregisterForEventsEvent == null || ClientUnregisterForEventsEvent.GetInvocationList().Length <= 0)
                return Registered;

            // The flag keeps the name Registered here too, so its meaning on success is set by the
            // host's handler, not by this method.
            ClientUnregisterForEventsEvent(DeviceGUID, ClientGUID, ref Registered);

            return Registered;
        }


        public void RegisterForConnectionChangeEvents(string ClientGUID)
        {
            // Connection-change subscriptions are keyed only by the client identifier, and the
            // client gets no sign of whether the host recorded them.
            if (ClientRegisterForConnectionChangeEventsEvent == null || ClientRegisterForConnectionChangeEventsEvent.GetInvocationList().Length <= 0)
                return;
           
            ClientRegisterForConnectionChangeEventsEvent(ClientGUID);

           
        }

        public void UnregisterForConnectionChangeEvents(string ClientGUID)
        {
            // Like registration, this call returns nothing, so the client cannot confirm that it
            // was removed.
            if (ClientUnregisterForConnectionChangeEventsEvent == null || ClientUnregisterForConnectionChangeEventsEvent.GetInvocationList().Length <= 0)
                return;

            ClientUnregisterForConnectionChangeEventsEvent(ClientGUID);


        }

        /// <summary>
        /// Without this override, the remoting lease would give the instance a limited lifetime,
        /// and it could be disconnected while clients still hold proxies to it.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            // Returns null to indicate that this instance should exist until the containing process exits.
            return null;            
        }
    }
}
