// Stand-in for the maker's xEngine framework (xEngine.Connector.ClientSocket): a TCP client socket
// that reports through IClientSocketCallback - DNS query done, connected, data read, packet sent,
// closed by the peer, errors and timeouts (eTransportError.Timeout).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using xEngine.Framework;

namespace xEngine.Connector.ClientSocket
{
    public enum eTransportError { None = 0, Timeout, Dns, Connect, Read, Write }

    public interface IClientSocketCallback
    {
        void OnSocketError(eTransportError error_, string message_);
        void OnDnsQueryComplete(ClientSocketParams socketParams);
        void OnSocketConnected(ClientSocketParams socketParams);
        void OnSocketClosed();
        void OnDataReceived(byte[] data_, int length_);
        void OnPacketSent(Guid packetUid_);
    }

    /// <summary>Connection settings read from host_name, port_number, connect_try_count,
    /// connect_try_wait, connect_timeout and dns_timeout (times in milliseconds).</summary>
    public class ClientSocketParams
    {
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public int ConnectTryCount { get; set; }
        public int ConnectTryWait { get; set; }
        public int ConnectTimeout { get; set; }
        public int DnsTimeout { get; set; }
        /// <summary>The host's address once known (an IP host name, or the DNS answer).</summary>
        public IPAddress Address { get; set; }

        public ClientSocketParams(xParamDictionary params_)
        {
            HostName = params_.ParamString("host_name", string.Empty);
            PortNumber = int.Parse(params_.ParamString("port_number", string.Empty));
            ConnectTryCount = int.Parse(params_.ParamString("connect_try_count", "3"));
            ConnectTryWait = int.Parse(params_.ParamString("connect_try_wait", "1000"));
            ConnectTimeout = int.Parse(params_.ParamString("connect_timeout", "1000"));
            DnsTimeout = int.Parse(params_.ParamString("dns_timeout", "1000"));
        }
    }

    public class ClientSocket
    {
        private readonly IClientSocketCallback m_callback;
        private readonly object m_lock = new object();
        private TcpClient m_client;
        private NetworkStream m_stream;

        public ClientSocket(IClientSocketCallback callback_)
        {
            m_callback = callback_;
        }

        /// <summary>Connects straight away to an IP host name; otherwise (or with resolve_) first
        /// queries DNS and reports OnDnsQueryComplete, whose handler calls Connect.</summary>
        public void ResolveOrConnect(ClientSocketParams params_, bool resolve_)
        {
            IPAddress ip;
            if (!resolve_ && IPAddress.TryParse(params_.HostName, out ip))
            {
                params_.Address = ip;
                Connect(params_);
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    var query = Dns.GetHostAddressesAsync(params_.HostName);
                    if (!query.Wait(params_.DnsTimeout))
                    {
                        m_callback.OnSocketError(eTransportError.Timeout, "DNS query for " + params_.HostName + " timed out");
                        return;
                    }
                    params_.Address = query.Result.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? query.Result.First();
                }
                catch (Exception ex)
                {
                    m_callback.OnSocketError(eTransportError.Dns, (ex.InnerException ?? ex).Message);
                    return;
                }
                m_callback.OnDnsQueryComplete(params_);
            });
        }

        /// <summary>Connects (closing any earlier connection); reports connected, an error, or a
        /// timeout after connect_timeout (then waits connect_try_wait before reporting it).</summary>
        public void Connect(ClientSocketParams params_)
        {
            var client = new TcpClient();
            lock (m_lock)
            {
                m_client?.Close();
                m_client = client;
                m_stream = null;
            }

            Task.Run(() =>
            {
                try
                {
                    var connect = params_.Address != null
                        ? client.ConnectAsync(params_.Address, params_.PortNumber)
                        : client.ConnectAsync(params_.HostName, params_.PortNumber);
                    if (!connect.Wait(params_.ConnectTimeout))
                    {
                        client.Close();
                        Thread.Sleep(params_.ConnectTryWait);
                        m_callback.OnSocketError(eTransportError.Timeout, "Connecting to " + params_.HostName + ":" + params_.PortNumber + " timed out");
                        return;
                    }
                    lock (m_lock) m_stream = client.GetStream();
                }
                catch (Exception ex)
                {
                    client.Close();
                    m_callback.OnSocketError(eTransportError.Connect, (ex.InnerException ?? ex).Message);
                    return;
                }
                m_callback.OnSocketConnected(params_);
                new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
            });
        }

        /// <summary>Writes the bytes; reports OnPacketSent(packetUid_) when written, or a write error.</summary>
        public void AsyncWrite(Guid packetUid_, byte[] data_)
        {
            NetworkStream stream;
            lock (m_lock) stream = m_stream;
            if (stream == null)
            {
                m_callback.OnSocketError(eTransportError.Write, "Socket is not connected");
                return;
            }

            try
            {
                stream.BeginWrite(data_, 0, data_.Length, ar =>
                {
                    try { stream.EndWrite(ar); }
                    catch (Exception ex) { m_callback.OnSocketError(eTransportError.Write, ex.Message); return; }
                    m_callback.OnPacketSent(packetUid_);
                }, null);
            }
            catch (Exception ex)
            {
                m_callback.OnSocketError(eTransportError.Write, ex.Message);
            }
        }

        private void ReadLoop(TcpClient client_)
        {
            var buffer = new byte[8192];
            try
            {
                var stream = client_.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    m_callback.OnDataReceived(buffer, n);
            }
            catch (Exception ex)
            {
                if (client_ == m_client) m_callback.OnSocketError(eTransportError.Read, ex.Message);
                return;
            }
            if (client_ == m_client) m_callback.OnSocketClosed();
        }
    }
}
