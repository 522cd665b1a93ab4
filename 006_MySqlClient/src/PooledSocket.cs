using System.Runtime.Serialization.Formatters.Binary;
using xEngine.Connector.ClientSocket;
using xEngine.Framework;
using MySqlClient.Details;

namespace MySqlClient
{
	/// <summary>
	/// PooledSocket
	/// -------------
	/// Handles a single ClientSocket connection, and all the serialization code required.
	/// You should not need to use this class, but instead use QueryConnectionPool.Shared.SendRequest(...)
	/// </summary>
	public class PooledSocket
    {
        #region "Private Variables & Misc"
        private readonly SocketCallbackWrapper m_wrapper;
        /// <summary>
        /// Written by SocketCallbackWrapper from socket callbacks; the pool removes sockets whose
        /// flag is false.
        /// </summary>
        public bool Connected { get; internal set; }
        internal xwmQueryServerResponse m_response;
		#endregion

		public PooledSocket()
		{
			m_wrapper = new SocketCallbackWrapper(this);
		}

        /// <summary>
        /// Blocks until connected. Throws on a socket error or when every attempt timed out.
        /// Returns this so creating and connecting can be chained.
        /// </summary>
        public PooledSocket Connect(xParamDictionary params_)
        {
			//parses the xParamDictionary and establishes a new ClientSocketParams.
			//Throws exception if there are errors
			m_wrapper.Connect(new ClientSocketParams(params_));
			return this;
        }

		public xwmQueryServerResponse SendRequest(xwmQueryServerRequest xwm_)
        {
			m_wrapper.SendRequest(xwm_);
            // Holds the last response this socket received, set by the wrapper before its wait
            // returns.
            return this.m_response;

        }

    }
}
