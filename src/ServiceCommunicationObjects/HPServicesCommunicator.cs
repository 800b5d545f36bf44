namespace ServiceCommunicationObjects
{
	using System;
	using System.Net.Sockets;
	using System.Net.NetworkInformation;
	using System.ServiceProcess;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Ipc;

	/// <summary>
	/// Serializable means remoting copies instances by value across the boundary, unlike the
	/// MarshalByRefObject types below. With sequential layout, field order also sets the layout for
	/// interop marshalling, so reordering or inserting fields changes that layout.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public class PRINTER_INFORMATION_TRANSPORT_STRUCT
	{
		public string GUID;
		public bool LedmPrinter;
		public bool Connected;
		public bool IsNetworked;
		public string szPrinterName;
		public string szDriverName;
		public string szPortName;
		public string szHostName;
		public uint dwPortNum;
		public uint Attributes;
		public string MacAddress;
		public string[] IPv6Addresses;
		public string[] IPv4Addresses;
		public string[] AddressListFromEnumeration;
		public string ModelName;
		public string SerialNumber;
		public string Version;
		public string[] FriendlyNames;
		public string[] WSDInfo;
		public string Address;
	}
}
namespace HPServiceCommunicator
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// This class is created to receive the event from Camac device.
	/// </summary>
	public class EventingPacket : MarshalByRefObject
	{
		/// <summary>
		/// This is the sub packet class which contain the Evented data within a list, so a single printer can post multiple events at a time.
		/// </summary>
		public class SubPacket : MarshalByRefObject
		{
			/// <summary>
			/// Get the event kind
			/// </summary>
			public ServiceCommunicator.EventTypes EventType { get; private set; }

			/// <summary>
			/// Get the Aging stamp from the event GUID
			/// </summary>
			public string AgingStamp { get; private set; }

			/// <summary>
			/// Get the Evented URL
			/// </summary>
			public string URL { get; private set; }

			/// <summary>
			/// Get the evented Resource Type.
			/// </summary>
			public string ResourceType { get; private set; }

			/// <summary>
			/// Get the evented from which device
			/// </summary>
			public string DeviceGuid { get; private set; }


			/// <summary>
			/// All properties have private setters, so a sub-packet cannot change after
			/// construction.
			/// </summary>
			public SubPacket(ServiceCommunicator.EventTypes MainType, string age, string url, string resourceType, string deviceGuid)
			{
				EventType = MainType;
				AgingStamp = age;
				URL = url;
				ResourceType = resourceType;
				DeviceGuid = deviceGuid;
			}
		}
		private string _deviceGuid;
		private List<SubPacket> _myPackets;

		public EventingPacket(string guid)
		{
			_deviceGuid = guid;
			_myPackets = new List<SubPacket>();
		}

		/// <summary>
		/// Construct the single printer packet for use.
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="packetList"></param>
		public EventingPacket(string guid, List<SubPacket> packetList)
		{
			_deviceGuid = guid;
			// The caller's list is stored by reference, not copied. Later StoreEventInfo calls
			// append to that same list, and outside changes to it show up here.
			_myPackets = packetList;
		}

		/// <summary>
		/// Store the event data as a SubPacket in the list of events.
		/// </summary>
		/// <param name="eType"></param>
		/// <param name="age"></param>
		/// <param name="url"></param>
		/// <param name="type"></param>
		public void StoreEventInfo(ServiceCommunicator.EventTypes eType, string age, string url, string type)
		{
			// Each stored entry is stamped with this packet's device GUID, so all sub-packets in
			// one packet report the same device.
			SubPacket packet = new SubPacket(eType, age, url, type, _deviceGuid);
			_myPackets.Add(packet);
		}

		/// <summary>
		/// Get the GUID of the device from which camac arrived
		/// </summary>
		public string DeviceGuid
		{
			get
			{
				return _deviceGuid;
			}
		}

		/// <summary>
		/// Get the list of events in form of SubPacket.
		/// </summary>
		public List<SubPacket> ListOfEvents
		{
			get
			{
				// Returns the live list, so callers can add or remove events directly.
				return _myPackets;
			}
		}

	}

	/// <summary>
	/// Class that will move a device request from the Consumer to the Service.
	/// </summary>
	public class DeviceRequest : MarshalByRefObject
	{
		/// <summary>
		/// Get the specific URI from the client.
		/// </summary>
		public string RequestUri { get { return _requestUri; } }

		/// <summary>
		/// Get the XML set request content.
		/// </summary>
		public string Body { get { return _body; } }

		/// <summary>
		/// Get the adminPassword
		/// </summary>
		public string Password { get { return _password; } }

		/// <summary>
		/// Get the timeout value for a Get - waiting for a 200OK, can be -1.
		/// </summary>
		public int TimeOut { get { return _timeOut; } }
		private string _requestUri;
		private string _body;
		private string _password;
		private int _timeOut;
		
		#region Constructors
		// Tell the server the request URI, the body and the password.
		public DeviceRequest(string requestUri, string body, string password)
		{
			_requestUri = requestUri;
			_body = body;
			_password = password;
			// -1 is the default used when no timeout is given.
			_timeOut = -1;
		}
		public DeviceRequest(string requestUri, string body, string password, int timeOut)
		{
			_requestUri = requestUri;
			_body = body;
			_password = password;
			_timeOut = timeOut;
		}
		#endregion Constructors

		/// <summary>
		/// Keeps the default remoting lease, so unlike ClientCallBackClass a remote reference to
		/// this request can expire if it is not renewed.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return base.InitializeLifetimeService();
		}
	}
}
