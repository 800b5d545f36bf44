using System;

namespace ServiceCommunicationObjects
{
	/// <summary>
	/// This is the call back class which is being dedicated in an App Domain.
	/// </summary>
	public class ClientCallBackClass : MarshalByRefObject
	{
		/// <summary>
		/// Call back Method of Services Delegate.
		/// </summary>
		public delegate void OnServiceCallBackDelegate();

		/// <summary>
		/// Event to register Service CallBack Delegate.
		/// </summary>
		public event OnServiceCallBackDelegate OnServiceCallBackEvent;

		/// <summary>
		/// Call back Method of Termination Delegate.
		/// </summary>
		public delegate void OnServiceTerminationDelegate();

		/// <summary>
		/// Event to register Termination Delegate.
		/// </summary>
		public event OnServiceTerminationDelegate OnServiceTerminationCallBackEvent;

		/// <summary>
		/// Call back Method of Add Enumeration Delegate.
		/// </summary>
		public delegate void OnServiceAddEnumeration();

		/// <summary>
		/// Event to register Enumeration Add Delegate.
		/// </summary>
		public event OnServiceAddEnumeration OnServiceAddEnumerationCallBackEvent;

		/// <summary>
		/// Call back Method of Remove Enumeration Delegate.
		/// </summary>
		public delegate void OnServiceRemoveEnumeration(string[] removed);

		/// <summary>
		/// Event to register Enumeration Remove Delegate.
		/// </summary>
		public event OnServiceRemoveEnumeration OnServiceRemoveEnumerationCallBackEvent;

		/// <summary>
		/// Call back Method of Event Kick Delegate.
		/// </summary>
		/// <param name="DevicePacket"></param>
		public delegate void OnEventKick(HPServiceCommunicator.EventingPacket.SubPacket DevicePacket);

		/// <summary>
		/// Event to register Event Kick Handler.
		/// </summary>
		public event OnEventKick OnEventKickEvent;

		/// <summary>
		/// Call back Method of Connection Change Event Kick Delegate.
		/// </summary>
		/// <param name="DeviceGuid"></param>
		/// <param name="connectionState"></param>
		public delegate void OnConnectionChangeKick(string DeviceGuid, HPServiceCommunicator.ServiceCommunicator.ConnectionState connectionState);

		/// <summary>
		/// Event to register the OnConnectionChangeKick Handler.
		/// </summary>
		public event OnConnectionChangeKick OnConnectionChangeKickEvent;

		private string _guid;

		/// <summary>
		/// Each instance gets a fresh identifier once here; GetGuid returns that same value for the
		/// instance's whole lifetime.
		/// </summary>
		public ClientCallBackClass()
		{
			_guid = Guid.NewGuid().ToString();
		}

		public void ConfirmWithClient()
		{
			// With no subscribers the call does nothing. Handlers run synchronously on the
			// caller's thread, so an exception from one propagates to the caller and skips the
			// handlers after it.
			if ((OnServiceCallBackEvent != null) && (OnServiceCallBackEvent.GetInvocationList().Length > 0))
			{
				OnServiceCallBackEvent();
			}
		}

		public void NotifyClientServiceExiting()
		{
			if ((OnServiceTerminationCallBackEvent != null) && (OnServiceTerminationCallBackEvent.GetInvocationList().Length > 0))
			{
				OnServiceTerminationCallBackEvent();
			}
		}

		public void NotifyClientEnumerationAdd()
		{
			if ((OnServiceAddEnumerationCallBackEvent != null) && (OnServiceAddEnumerationCallBackEvent.GetInvocationList().Length > 0))
			{
				OnServiceAddEnumerationCallBackEvent();
			}
		}

		/// <summary>
		/// The array is forwarded unchanged, null included.
		/// </summary>
		public void NotifyClientEnumerationRemove(string[] removed)
		{
			if ((OnServiceRemoveEnumerationCallBackEvent != null) && (OnServiceRemoveEnumerationCallBackEvent.GetInvocationList().Length > 0))
			{
				OnServiceRemoveEnumerationCallBackEvent(removed);
			}
		}

		public void ConnectionChangeEventKick(string DeviceGuid, HPServiceCommunicator.ServiceCommunicator.ConnectionState connectionState)
		{
			if ((OnConnectionChangeKickEvent != null) && (OnConnectionChangeKickEvent.GetInvocationList().Length > 0))
			{
				OnConnectionChangeKickEvent(DeviceGuid, connectionState);
			}
		}

		public void EventKick(HPServiceCommunicator.EventingPacket.SubPacket DevicePacket)
		{
			if ((OnEventKickEvent != null) && (OnEventKickEvent.GetInvocationList().Length > 0))
			{
				OnEventKickEvent(DevicePacket);
			}
		}

		public string GetGuid
		{
			get
			{
				return _guid;
			}
		}
		
		/// <summary>
		/// Returning null gives this remoted object an infinite lease, so the remoting lifetime
		/// manager never disconnects it while the hosting domain lives. Callbacks from the other
		/// side keep working however long the client sits idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
