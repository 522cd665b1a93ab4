using System;
using System.Threading;
using xEngine.Connector.ClientSocket;
using xEngine.Framework;

//  This code was spun out to a different class because of the asynchronous nature
//  of the ClientSocket communications.
//
//  Each instance of ClientSocket requires an IClientSocketCallback class.  In this case
//  the wrapper creates the ClientSocket and passes along "this" for the IClientSocketCallback.
//
// PooledSocket is a public class, and consumers are going to want to use the IClientSocketCallback
// callbacks.  The entire purpose is to wrap them into an easy-to-use, synchronous wrapper.  But
// extraneous callbacks from IClientSocketCallback can cause the PooledSocket to stop
// working.
// 
// So this is the dumping ground that handles the ClientSocket complications and exposes them as an
// easy-to-use, synchronous wrapper for PooledSocket.

namespace MySqlClient.Details
{
	internal class SocketCallbackWrapper : IClientSocketCallback
	{
		/// <summary>
		/// Values double as indexes into m_events and as the WaitAny result, so their order must
		/// match the array built in the constructor.
		/// </summary>
		enum eEvent { Connect, DataReceived, Timeout, Error };

		// AutoResetEvent behaves exactly like a Mutex, releasing the first thread that waits after .Set() is called
		private readonly AutoResetEvent[] m_events;
		private ClientSocket m_sock;
		private xWireParseState m_ps;
		private readonly PooledSocket m_parent;

		private string m_lastError;

		public SocketCallbackWrapper(PooledSocket parent_)
		{
			m_parent = parent_;

			m_sock = new ClientSocket(this);
			m_ps = new xWireParseState();

			// One event per eEvent value, in the same order; all start unsignalled.
			m_events = new AutoResetEvent[]
			{
				new AutoResetEvent(false),
				new AutoResetEvent(false),
				new AutoResetEvent(false),
				new AutoResetEvent(false)
			};
		}

		/// <summary>
		/// Resolves the host name or connects straight away, then waits until the connection
		/// is made, fails, or all connection attempts have timed out.
		/// </summary>
		/// <param name="params_"></param>
		public void Connect(ClientSocketParams params_)
		{
			// A ConnectTryCount of zero or one still allows one attempt; the first timeout brings
			// retry to zero or below and throws.
			int retry = params_.ConnectTryCount;

			while (true)
			{
				m_sock.ResolveOrConnect(params_, false);

				// Blocks until a callback sets an event. An event that was set earlier and never
				// waited on is consumed here first.
				switch ((eEvent)WaitHandle.WaitAny(m_events))
				{
					case eEvent.Connect: m_parent.Connected = true; return;
					case eEvent.DataReceived: return;
					case eEvent.Timeout:
						m_parent.Connected = false;
						// Timeouts are retried by calling ResolveOrConnect again; any other error
						// ends the loop at once.
						if (--retry <= 0) throw new Exception("All connection attempts timed out");
						break;
					case eEvent.Error: m_parent.Connected = false; throw new Exception(m_lastError);
					default: return;
				}
			}
		}

		public void SendRequest(xwmQueryServerRequest xwm_)
		{
			m_sock.AsyncWrite(Guid.NewGuid(), xwm_.Serialize());

			// Any event other than Timeout or Error counts as success; OnDataReceived stores the
			// response before it signals.
			switch ((eEvent)WaitHandle.WaitAny(m_events))
			{
				case eEvent.Timeout:
				case eEvent.Error:
					m_parent.Connected = false;
					throw new Exception(m_lastError);
			}
		}

		#region Implementation of IClientSocketCallback
		public void OnSocketError(eTransportError error_, string message_)
		{
			m_parent.Connected = false;
			m_lastError = message_;

			// Timeouts get their own event so Connect can retry them; every other transport error
			// wakes the waiter through Error with m_lastError.
			if (error_ == eTransportError.Timeout) { m_events[(int)eEvent.Timeout].Set(); return; }

			m_events[(int)eEvent.Error].Set();
		}

		/// <summary>
		/// The connect result arrives later through OnSocketConnected or OnSocketError.
		/// </summary>
		public void OnDnsQueryComplete(ClientSocketParams socketParams)
		{
			m_sock.Connect(socketParams);
		}

		public void OnSocketConnected(ClientSocketParams socketParams)
		{
			m_lastError = "No error";
			m_parent.Connected = true;
			m_events[(int)eEvent.Connect].Set();
		}

		public void OnSocketClosed()
		{
			m_parent.Connected = false;
			m_lastError = "Socket closed by server";
			m_events[(int)eEvent.Error].Set();
		}

		public void OnDataReceived(byte[] data_, int length_)
		{
			m_ps.AppendData(data_, length_);
			// Data may arrive in pieces; bytes build up in m_ps until a header parses, and only a
			// query server response wakes the sender.
			if (!m_ps.TryParseHeader()) return;

			xwmQueryServerResponse returnMsg = xWireMessageBase.Deserialize(m_ps) as xwmQueryServerResponse;
			if (returnMsg == null) return;

			// Set before signalling so PooledSocket.SendRequest reads this response once WaitAny
			// returns.
			m_parent.m_response = returnMsg;
			m_events[(int)eEvent.DataReceived].Set();
		}

		public void OnPacketSent(Guid packetUid_){ }
		#endregion
	}
}
