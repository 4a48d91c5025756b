using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using System.Collections.Generic;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.MySql;

namespace quateRo
{
    /// <summary>
    /// TContract is the service contract. Because this instance is passed as the InstanceContext,
    /// its IServerRefreshCallBack methods are the ones the server calls back into.
    /// </summary>
    public class WcfProxy<TContract> : IDisposable, IServerRefreshCallBack where TContract : class
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public bool IsClosingDown;
        /// <summary>
        /// Set to true at the start of Dispose, even when Service is null or closing fails.
        /// </summary>
        public bool IsDisposed;
        public TContract Service { get; private set; }
        /// <summary>
        /// The same channel as Service, viewed as ICommunicationObject. It stays null if
        /// construction failed before the channel was created.
        /// </summary>
        public ICommunicationObject InternalProxy;
        public event ServerStatusResponseHandler SqlServerRefreshed;
        /// <summary>
        /// Copied from the last non-null SQL Server refresh and null until one arrives.
        /// </summary>
        public string PriteZaServerMemoryMb;
        public List<string> AllowedGroups { get; set; }
        public event SqlServerStoppedHandler SqlServerStopped;
        public event SqlServerStartedHandler SqlServerStarted;
        public event IndexJobUpdatedHandler IndexJobUpdated;

        // azure
        public event AzureServerStatusResponseHandler AzureServerRefreshed;
        public event AzureServerStoppedHandler AzureServerStopped;
        public event AzureServerStartedHandler AzureServerStarted;
        public event AzureDbStatusResponseHandler AzureDbRefreshed;
        public event AzureDbStoppedHandler AzureDbStopped;
        public event AzureDbStartedHandler AzureDbStarted;

        // postgres
        public event PgServerStatusResponseHandler PgServerRefreshed;
        public event PgServerStoppedHandler PgServerStopped;
        public event PgServerStartedHandler PgServerStarted;

        //mysql
        public event MySqlServerStatusResponseHandler MySqlServerRefreshed;
        public event MySqlServerStoppedHandler MySqlServerStopped;
        public event MySqlServerStartedHandler MySqlServerStarted;


        public event ExEventRaisedHandler ExEventRaised;
        public event GotDbSchemaHandler GotDbSchema;

        public delegate void MySqlServerStatusResponseHandler(MySqlServerStatusResponse reponse);
        public delegate void MySqlServerStoppedHandler(string serverName);
        public delegate void MySqlServerStartedHandler(string serverName);

        public delegate void PgServerStatusResponseHandler(PgServerStatusResponse reponse);
        public delegate void PgServerStoppedHandler(string serverName);
        public delegate void PgServerStartedHandler(string serverName);
        public delegate void FaultedHandler();
        public delegate void ServerStatusResponseHandler(ServerResponse reponse);

        public delegate void IndexJobUpdatedHandler(IndexJob job);

        public delegate void SqlServerStoppedHandler(string serverName);

        public delegate void SqlServerStartedHandler(string serverName);

        // azure
        public delegate void AzureServerStatusResponseHandler(AzureServerStatusResponse reponse);

        public delegate void AzureServerStoppedHandler(string serverName);

        public delegate void AzureServerStartedHandler(string serverName);

        public delegate void AzureDbStatusResponseHandler(AzureDbStatusResponse reponse);

        public delegate void AzureDbStoppedHandler(string instanceName);

        public delegate void AzureDbStartedHandler(string instanceName);


        public delegate void ExEventRaisedHandler(ExEvent exEvent);

        public delegate void GotDbSchemaHandler(List<FragmentIndex> indexes);

        public WcfProxy(string uri, ref string connErrorMessage)
        {
            try
            {
                var cfunc = new DuplexChannelFactory<TContract>(new InstanceContext(this), typeof(TContract).Name + "_Endpoint");
                
                var addr = new EndpointAddress($"net.tcp://{uri}/{"SqlServerStatusService"}");
                cfunc.Open();
                Service = cfunc.CreateChannel(addr);
                InternalProxy = Service as ICommunicationObject;
                // The Faulted handler only logs. It does not reconnect, and Service keeps pointing
                // at the faulted channel.
                InternalProxy.Faulted += internalProxy_Faulted;
            }
            catch (Exception ex)
            {
                // Any failure leaves Service null and copies the exception message into
                // connErrorMessage. On success the ref argument is left unchanged.
                var msg = "Could not create proxy: " + ex.Message;
                _logger.Error(ex);
                Debug.WriteLine(msg);
                connErrorMessage = ex.Message;
                this.Service = null;
            }
        }

        private void internalProxy_Faulted(object o, EventArgs e)
        {
            Debug.WriteLine("wcfproxy.internalProxy_Faulted");
            // A new, empty exception is logged with the message, and e is appended as text.
            _logger.Error(new Exception(), "Desktop wcfproxy.internalProxy_Faulted!\n" + e);
        }

        /// <summary>
        /// Applies to later calls on this channel. If InternalProxy is null, the cast yields null
        /// and setting OperationTimeout throws NullReferenceException.
        /// </summary>
        public void SetProxyTimeout(TimeSpan ts)
        {
            var cp = (IClientChannel)InternalProxy;
            cp.OperationTimeout = ts;
        }

        /// <summary>
        /// A null response is dropped before any work. Otherwise the memory figure is cached and
        /// the event is raised, and any subscriber exception is logged and swallowed so it does not
        /// reach the caller of this callback.
        /// </summary>
        public void OnSqlServerRefreshed(SqlServerStatusResponse response, DateTime d)
        {
            if (response == null) return;
            try
            {
                var sw = Stopwatch.StartNew();
                if (response != null)
                {
                    var r = (SqlServerStatusResponse)response;
                    this.PriteZaServerMemoryMb = r.priteZaServerMemoryMb;
                }
                // The same response object is passed to handlers typed for ServerResponse.
                SqlServerRefreshed?.Invoke(response);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // swallow exception
            }
        }

        /// <summary>
        /// The DateTime is ignored and null names are dropped. Subscriber exceptions are logged and
        /// not rethrown, as in OnSqlServerStarted.
        /// </summary>
        public void OnSqlServerStopped(string serverName, DateTime d)
        {
            Debug.WriteLine("Service stopped sql server: " + serverName);

            try
            {
                if (serverName != null && SqlServerStopped != null) SqlServerStopped(serverName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // swallow exception
            }
        }


        public void OnSqlServerStarted(string serverName, DateTime d)
        {
            Debug.WriteLine("Service started server: " + serverName);
            try
            {
                if (serverName != null && SqlServerStarted != null) SqlServerStarted(serverName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // swallow exception
            }
        }

        /// <summary>
        /// Settings updates only write a debug line; the options are neither stored nor raised as
        /// an event. The Azure and AzureDb variants do the same.
        /// </summary>
        public void OnSqlServerSettingsUpdate(priteZaCommon.DTO.Sql.SqlServerOptions options, DateTime d)
        {
            Debug.WriteLine("Received sql options update");
        }

        /// <summary>
        /// The job is passed to subscribers without a null check.
        /// </summary>
        public void OnIndexJobStatusChange(IndexJob job)
        {
            IndexJobUpdated?.Invoke(job);
        }

        // azure
        public void OnAzureServerRefreshed(AzureServerStatusResponse response, DateTime d)
        {
            // Unlike the SQL Server callbacks, the Azure, Postgres and MySQL handlers have no
            // try/catch, so an exception thrown by a subscriber propagates out of the callback.
            var sw = Stopwatch.StartNew();
            if (response != null && AzureServerRefreshed != null) AzureServerRefreshed(response);
        }

        public void OnAzureServerStopped(string serverName, DateTime d)
        {
            Debug.WriteLine("Service stopped Azure server: " + serverName);
            if (serverName != null && AzureServerStopped != null) AzureServerStopped(serverName);
        }

        public void OnAzureServerStarted(string serverName, DateTime d)
        {
            Debug.WriteLine("Service started Azure server: " + serverName);
            if (serverName != null && AzureServerStarted != null) AzureServerStarted(serverName);
        }

        public void OnAzureServerSettingsUpdate(priteZaCommon.DTO.Sql.SqlServerOptions options, DateTime d)
        {
            Debug.WriteLine("Received Azure options update");
        }

        /// <summary>
        /// Null responses are dropped; otherwise subscribers are raised through the
        /// null-conditional invoke, which reads the event once.
        /// </summary>
        public void OnAzureDbRefreshed(AzureDbStatusResponse response, DateTime d)
        {
            var sw = Stopwatch.StartNew();
            if (response != null)AzureDbRefreshed?.Invoke(response);
        }

        /// <summary>
        /// The parameter named serverName is what AzureDbStoppedHandler receives as instanceName;
        /// null values are dropped.
        /// </summary>
        public void OnAzureDbStopped(string serverName, DateTime d)
        {
            Debug.WriteLine("Service stopped AzureDb: " + serverName);
            if (serverName != null) AzureDbStopped?.Invoke(serverName);
        }

        public void OnAzureDbStarted(string serverName, DateTime d)
        {
            Debug.WriteLine("Service started AzureDb: " + serverName);
            if (serverName != null) AzureDbStarted?.Invoke(serverName);
        }

        public void OnAzureDbSettingsUpdate(priteZaCommon.DTO.Sql.SqlServerOptions options, DateTime d)
        {
            Debug.WriteLine("Received sql options update");
        }
        /// <summary>
        /// Postgres and MySQL refreshes follow the Azure pattern: a null response raises nothing.
        /// </summary>
        public void OnPgServerRefreshed(PgServerStatusResponse response, DateTime d)
        {
            var sw = Stopwatch.StartNew();
            if (response != null) PgServerRefreshed?.Invoke(response);
        }

        public void OnMySqlServerRefreshed(MySqlServerStatusResponse response, DateTime d)
        {
            var sw = Stopwatch.StartNew();
            if (response != null) MySqlServerRefreshed?.Invoke(response);
        }

        /// <summary>
        /// Null names are dropped; the timestamp is ignored, as in the other Pg and MySQL start and
        /// stop callbacks.
        /// </summary>
        public void OnPgServerStopped(string serverName, DateTime timestamp)
        {
            Debug.WriteLine("Service stopped pg: " + serverName);
            if (serverName != null) PgServerStopped?.Invoke(serverName);
        }

        public void OnPgServerStarted(string serverName, DateTime timestamp)
        {
            Debug.WriteLine("Service started pg: " + serverName);
            if (serverName != null) PgServerStarted?.Invoke(serverName);
        }

        public void OnMySqlServerStopped(string serverName, DateTime timestamp)
        {
            Debug.WriteLine("Service stopped MySql: " + serverName);
            if (serverName != null) MySqlServerStopped?.Invoke(serverName);
        }

        public void OnMySqlServerStarted(string serverName, DateTime timestamp)
        {
            Debug.WriteLine("Service started MySql: " + serverName);
            if (serverName != null) MySqlServerStarted?.Invoke(serverName);
        }

        /// <summary>
        /// A null or empty list raises nothing. Otherwise one event fires per item, newest
        /// Timestamp first; for items with timestamps t1 earlier than t2, subscribers see t2 and
        /// then t1.
        /// </summary>
        public void OnExEventRaised(List<ExEvent> exEvents)
        {
            if (exEvents == null || exEvents.Count == 0) return;
            foreach (var exEvent in exEvents.OrderByDescending(x=>x.Timestamp))
            {
                ExEventRaised?.Invoke(exEvent);
            }
        }

        /// <summary>
        /// The list is forwarded as received, including null.
        /// </summary>
        public void OnGotDbSchema(List<FragmentIndex> indexes)
        {
            GotDbSchema?.Invoke(indexes);
        }

        /// <summary>
        /// Only acts on a non-null Service. The object is not reset afterwards, so Service still
        /// references the closed channel.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            if (Service != null)
            {
                var co = Service as ICommunicationObject;
                try
                {
                    // Close is called only when the channel is neither Closed nor Faulted. A
                    // Faulted channel is skipped here and again in the dispose step below.
                    if ((co != null) && ((co.State != CommunicationState.Closed) && (co.State != CommunicationState.Faulted)))
                    {
                        co.Close();
                    }
                }
                catch (Exception e)
                {
                    // When Close throws, for example on a timeout, Abort is the fallback. Its own
                    // failure is only logged.
                    _logger.Error("Could not close proxy: {0}", e.Message);
                    try
                    {
                        if (co != null)
                        {
                            co.Abort();
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.Error("Could not abort proxy: {0}", exception.Message);
                    }
                }

                // Runs after the close or abort attempt and is skipped for a Faulted channel. Any
                // exception from Dispose is logged and not rethrown.
                if (co is IDisposable)
                {
                    try
                    {
                        if (co.State != CommunicationState.Faulted)

                        {
                            ((co as IDisposable)).Dispose();
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.Error("Could not dispose proxy: {0}", exception.Message);
                    }
                }
            }
        }
    }
}
