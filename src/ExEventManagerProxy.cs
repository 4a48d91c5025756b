/*
 * Gives the client a local IExEventManager whose members forward extended-event session requests
 * to App.PriteZaServerProxy.Service, passing the producer's name and the session name. Each
 * blocking service call is wrapped in Task.Run so it leaves the calling thread. Only
 * FaultException<MyException> is caught and logged, and the value-returning methods then yield
 * null. Other exceptions reach the caller.
 */
using priteZaCommon.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using IExEventManager = priteZaCommon.IExEventManager;
using priteZaCommon.Model.Sql;

namespace quateRo
    {
    public class ExEventManagerProxy : IExEventManager
        {
        #region Properties, Indexers


        /// <summary>
        /// Shared by all instances; records service faults that the methods swallow.
        /// </summary>
        protected static Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Properties, Indexers

        #region Methods

        public async Task<List<ExEventsSessionEvent>> GetSessionEvents(ExEvents exEvents, string sessionName)
            {
            // A null exEvents returns null without contacting the service, the same result as a
            // logged fault.
            if (exEvents is null) return null;
            try
                {
                // If ExEventsProducer is null, the service receives a null producer name.
                return await Task.Run(() => App.PriteZaServerProxy.Service.GetSessionEvents(exEvents.ExEventsProducer?.Name, sessionName));
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            return null;
            }

        public async Task<string> SaveSessionEvent(ExEvents exEvents, ExEventsSessionEvent SessionEvent)
            {
            if (exEvents is null) return null;
            try
                {
                // Returns the service's string result, or null after a logged fault.
                return await Task.Run(() => App.PriteZaServerProxy.Service.SaveSessionEvent(exEvents.ExEventsProducer?.Name, SessionEvent));
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            return null;
            }

        public void SaveSessionDuration(ExEvents exEvents, string sessionName, long microseconds)
            {
            try
                {
                // Runs synchronously on the caller's thread, unlike the Task.Run methods.
                App.PriteZaServerProxy.Service.SaveExEventSessionDuration(exEvents.ExEventsProducer?.Name, sessionName, microseconds);
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            }

        public async Task SyncServerExEventSessions(ExEvents exEvents)
            {
            if (exEvents is null) return;
            try
                {
                var serverExSessions = await Task.Run(() => App.PriteZaServerProxy.Service.SyncServerExEventSessions(exEvents.ExEventsProducer?.Name));
                // The clear happens only after the server list arrives, so a fault leaves the
                // existing sessions in place.
                exEvents.ExSessionsCollection.Clear();
                foreach (var sessionName in serverExSessions)
                    {
                    // One ExEventsSession per returned name, each tied to the current producer's
                    // name.
                    var exSession = new ExEventsSession(exEvents.ExEventsProducer.Name, sessionName);
                    exEvents.ExSessionsCollection.Add(exSession);
                    }
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            }

        public async Task ConnectExEventSession(ExEvents exEvents, string sessionName)
            {
            if (exEvents is null) return;
            try
                {
                // The service call is awaited directly rather than wrapped in Task.Run.
                await App.PriteZaServerProxy.Service.ConnectExEventSession(exEvents.ExEventsProducer?.Name, sessionName);
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            }

        [System.Diagnostics.DebuggerNonUserCode]
        public void DisConnectExEventSession(ExEvents exEvents, string sessionName)
            {
            try
                {
                // If the proxy or its Service is null, the call is skipped and nothing is logged.
                App.PriteZaServerProxy?.Service?.DisConnectExEventSession(exEvents.ExEventsProducer?.Name, sessionName);
                }
            catch (FaultException<priteZaCommon.MyException> ex)
                {
                _logger.Error(ex);
                }
            }

        public Task CreateMiniDbaSessions(string serverName)
            {
            // Every call throws, so callers of this proxy cannot create these sessions.
            throw new NotSupportedException();
            }





        #endregion Methods

        }
    }
