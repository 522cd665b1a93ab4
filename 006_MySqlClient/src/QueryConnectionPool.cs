/*
 * Keeps a process-wide pool of up to MaxConnections sockets to the query server, whose host and
 * port come from an XML file read once when the pool is first used. SendRequest blocks until
 * EnsureCapacity succeeds, then tries the request on pooled sockets and refills the pool between
 * failures. After MaxConnections + 1 failed attempts it returns a NoAck response. EnsureCapacity
 * drops disconnected sockets, opens new ones and reports Connected, Reconnecting or
 * ConnectionFailed through the static ConnectionEvent.ConnectionStatus event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.Linq;
using xEngine.Connector.ClientSocket;
using xEngine.Framework;

namespace MySqlClient
{
    public class QueryConnectionPool
    {
        /// <summary>
        /// Created on first access to Shared, so QueryClient.Xmlpath must be set before that. Lazy
        /// caches an exception thrown by the constructor and rethrows it on each later access.
        /// </summary>
        private static Lazy<QueryConnectionPool> m_lazyPool = new Lazy<QueryConnectionPool>(() => { return new QueryConnectionPool(); } );
        private xParamDictionary m_params;
        private string dbFile { get; set; } = string.Empty;

        /// <summary>
        /// Static and read on every refill and retry, so a change applies to later calls.
        /// </summary>
        public static int MaxConnections { get; set; } = 5;
        private int m_EnsureSleepTime = 1000;

        public static QueryConnectionPool Shared
        {
            get { return m_lazyPool?.Value; }
        }

        private SyncList<PooledSocket> m_pool = new SyncList<PooledSocket>();

        private QueryConnectionPool()
        {
            // Host and port start empty and are filled only when the XML root element is
            // XQUERYCLIENT.
            this.m_params = new xParamDictionary()
            {
                { "host_name", string.Empty },
                { "port_number", string.Empty },
                {"connect_try_count","3" },
                {"connect_try_wait","1000" },
                {"connect_timeout","1000" },
                {"dns_timeout","1000" }
            };

            MySqlClientParams.xmlParamMap = new xParamDictionary();

            if (string.IsNullOrWhiteSpace(QueryClient.Xmlpath))
            {
                this.dbFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xQueryClient", "xQueryClient.xml");
            }
            else
            {
                this.dbFile = QueryClient.Xmlpath;
            }

            // XElement.Load throws if the file is missing or malformed, which fails the pool's
            // construction.
            XElement elements = XElement.Load(this.dbFile);
            if (elements != null && elements.Name.ToString().ToUpper() == "XQUERYCLIENT")
            {
                // Every element under any qs element is copied by its local name, so a later
                // duplicate overwrites an earlier one; qsip and qsport become host and port, with
                // the port defaulting to 10010.
                var query = from el in elements.Descendants("qs").Descendants()
                            select el;

                foreach (var el in query)
                {
                    string ikey = el.Name.LocalName;
                    string ivalue = el.Value;

                    MySqlClientParams.xmlParamMap[ikey] = ivalue;
                }

                this.m_params["host_name"] = MySqlClientParams.xmlParamMap.ParamString("qsip", "");
                this.m_params["port_number"] = MySqlClientParams.xmlParamMap.ParamString("qsport", "10010");
            }
        } // method Ctor


        public xwmQueryServerResponse SendRequest(xwmQueryServerRequest xwm_)
        {
            // Returned only when every attempt fails; it echoes the request's ids and query type,
            // with ErrorCode NoAck.
            xwmQueryServerResponse rv = new xwmQueryServerResponse()
            {
                RefMessageUid = xwm_.RefMessageUid,
                SendingEntityUidType = xwm_.SendingEntityUidType,
                SendingEntityUid= xwm_.SendingEntityUid,
                RecipientEntityUid = xwm_.RecipientEntityUid,
                RecipientEntityUidType = xwm_.RecipientEntityUidType,
                SourceDeviceUid = xwm_.SourceDeviceUid,
                QueryType = xwm_.QueryType,
                ErrorCode = kvErrorCode.NoAck
            };

            // Loops with no delay until a refill fully succeeds; each failed EnsureCapacity call
            // already waits between its connection tries.
            while (!this.EnsureCapacity())
                ;

            // A null Peek means no socket is available; the loop waits in 50 ms steps until one
            // appears.
            while (m_pool.Peek() == null)
            {
                Thread.Sleep(50);   // Function deliberately lazy
            }

            // Each pooled socket may have gone stale, so a request is tried on every one and a new one
            for (int attempt = 0; attempt <= MaxConnections; attempt++)
            {
                System.Exception ex;
                if (this.TrySendRequest(xwm_, out xwmQueryServerResponse xwmout, out ex))
                    return xwmout;
                while (!this.EnsureCapacity())
                    ;
            }

            return rv;
        }


        private bool TrySendRequest(xwmQueryServerRequest xwm_, out xwmQueryServerResponse resp_, out System.Exception ex_)
        {
            ex_ = null;
            resp_ = null;

            bool retval = true;
            PooledSocket socket = null;

            try
            {
                // A socket that is still connected afterwards is added back in the finally block;
                // one that dropped is left out.
                socket = m_pool.Next();
                resp_ = socket.SendRequest(xwm_);

            }
            catch (System.Exception ex)
            {
                ex_ = ex;
                retval = false;    // throws are soft errors when TrySendRequest is being retried
            }
            finally
            {
                if (socket != null && socket.Connected)
                    m_pool.Add(socket);

                if (retval)     // Expect soft errors to cause next TrySendRequest to fail
                    this.EnsureCapacity();
            }

            return retval;
        }

        /// <summary>
        /// Returns false only when three connection attempts within one call fail. Each earlier
        /// failure raises Reconnecting and waits up to m_EnsureSleepTime ms. On success it raises
        /// Connected even if no socket had to be opened.
        /// </summary>
        private bool EnsureCapacity()
        {
            //This method will never return false unless the Connect_Try counter is violated. 

            ConnectionEventArgs args = new ConnectionEventArgs();
            ConnectionEvent ce = new ConnectionEvent();

            lock (m_pool.SyncRoot)
            {
                for (int i = 0; i < m_pool.Count; i++)
                {
                    if (!m_pool[i].Connected)           // NOTE: Assign Connected inside of socket thread... otherwise sockets never really die here
                    {
                        m_pool.Remove(m_pool[i]);
                        // Stepping i back keeps the index on the element that shifted into the
                        // removed slot.
                        i--;
                    }
                }

                // Counts failures, not attempts: for example, two failures followed by successes
                // leave TryCount at 1, and the loop goes on filling the pool.
                var TryCount = 3;
                while (m_pool.Count < MaxConnections)
                {
                    System.Exception ex;
                    if (!this.MakeConnection(out ex))
                    {
                        if (--TryCount == 0)
                        {
                            args.ConnectionStatus = eConnectionEvent.ConnectionFailed;
                            args.ConnectionInfo = "Failed to connect after three retries, re-connecting";

                            ce.OnConnection(args);

                            return false;
                        }

                        args.ConnectionStatus = eConnectionEvent.Reconnecting;
                        args.ConnectionInfo = "Failed to send a Request,  re-connecting";

                        ce.OnConnection(args);

                        // Monitor.Wait releases the pool lock for up to m_EnsureSleepTime ms (1000
                        // by default) before the next try, which lets other threads use the pool
                        // meanwhile.
                        Monitor.Wait(m_pool.SyncRoot, m_EnsureSleepTime);

                    }

                }

                args.ConnectionStatus = eConnectionEvent.Connected;
                args.ConnectionInfo = "Connected";

                ce.OnConnection(args);

                return true;
            }
        }


        private bool MakeConnection(out System.Exception ex_)
        {
            // On success ex_ holds an empty Exception, not null; only a failed connect replaces it
            // with the caught exception and leaves the pool unchanged.
            ex_ = new System.Exception();
            try
            {
                PooledSocket socket = new PooledSocket().Connect(m_params);
                m_pool.Add(socket);
            }
            catch (System.Exception ex)
            {
                ex_ = ex;
                return false;
            }

            return true;
        }




    }


}
