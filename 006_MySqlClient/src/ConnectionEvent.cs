/*
 * Defines the connection states and event data that the pool reports through one static event;
 * OnConnection copies the handler to a local before the null check and invokes subscribers on the
 * calling thread.
 */
using MySqlClient;
using System;

namespace MySqlClient
{
    public enum eConnectionEvent { None = 0, Connected = 1, Reconnecting = 2, ConnectionFailed = 3 }

    public class ConnectionEventArgs : EventArgs
    {
        public eConnectionEvent ConnectionStatus { get; set; }
        public string ConnectionInfo { get; set; }

        public ConnectionEventArgs() { }
    }

    public class ConnectionEvent
    {
        public static event EventHandler<ConnectionEventArgs> ConnectionStatus;

        public void OnConnection(ConnectionEventArgs e)
        {
            EventHandler<ConnectionEventArgs> handler = ConnectionStatus;

            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
