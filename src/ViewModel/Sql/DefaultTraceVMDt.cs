/*
 * Loads default-trace change history (schema, security, growths, errors and full-text) for one SQL
 * database, taking it from the remote service when one is connected and otherwise from the base
 * class's own refresh. Each refresh follows the same pattern. It returns at once while
 * DisplayMainBusyIndicator is set, then sets the flag, times the work through
 * App.AddOperationTime, logs any exception instead of rethrowing it, and clears the flag in
 * finally. Because all five refreshes share that one flag, only one runs at a time, and a call
 * made meanwhile returns without loading anything. The service requests identify the database by
 * its parent server name and its own name.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Infragistics.Collections;
using Infragistics.Controls.Grids;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using NLog;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// Overrides each DefaultTraceVM refresh so that it goes to the service when one is connected
    /// and to the base version otherwise.
    /// </summary>
    public class DefaultTraceVMDt : DefaultTraceVM
    {
        /// <summary>
        /// The same SqlDb passed to the base constructor. The service branches read
        /// ParentSqlServer.Name and Name from it to address their requests.
        /// </summary>
        public SqlDb SqlDbModel;

        public DefaultTraceVMDt(SqlDb sqlDb) : base(sqlDb)
        {
            SqlDbModel = sqlDb;

            // For a database named Sales the title reads "Sales > Change History".
            _controlTitle = sqlDb.Name + " > Change History";
            _enabledIconPath = @"Images\page_white_lightning.png";
            _disabledIconPath = @"Images\Greyed\page_white_lightning_grey.png";

            IconPath = _enabledIconPath;
            // The enabled path is assigned first, so IconPath always holds one of the two paths,
            // and lite mode swaps in the greyed one.
            if (App.IsLiteModeEnabled) IconPath = _disabledIconPath;
        }

        public override void Dispose()
        {
            
        }


        /// <summary>
        /// Not marked override, so a call made through a DefaultTraceVM reference runs the base
        /// method, not this one.
        /// </summary>
        public async Task<bool> TryConnectToTrace()
        {
            // Puts the labels and the retry button back in their failure-ready state before each
            // attempt.
            QueryRunningLabelVisible = false;
            RetryButtonVisible = true;
            TraceAccessibleLabelVisible = true;

            bool result = false;

            // With a service connection there is no direct trace check: the retry button is hidden
            // and success is reported.
            if (App.IsConnectedToPriteZaService)
            {
                RetryButtonVisible = false;
                TraceAccessibleLabelVisible = true;
                result = true;
            }
            else
            {
                // Without a service, the base check decides, and its result is returned unchanged.
                result = await base.TryConnectToTrace();
            }

            return result;
        }
        public override async Task RefreshSchema()
        {
            _logger.Info("in Trace RefreshSchema");
            // Overlap guard: if any refresh of this view model is already running, return and
            // leave ListSchema as it is.
            if (DisplayMainBusyIndicator) return;
            DisplayMainBusyIndicator = true;

                try
                {
                    var sTime = DateTime.Now;
                    
                    if (App.IsConnectedToPriteZaService)
                    {
                        var proxy = App.PriteZaServerProxy.Service;
                        // The whole list is replaced by the service's answer for this server and
                        // database pair.
                        ListSchema = await proxy.RequestDbDefaultTraceSchema(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name);
                        
                    }
                    else
                    {
                        await base.RefreshSchema();
                        
                    }
                    
                    // Reached only when the load succeeds, because an exception jumps straight to
                    // the catch and no time is recorded.
                    App.AddOperationTime("DefaultTraceSchema",sTime);
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed, so awaiting callers never see it and
                    // ListSchema keeps its previous value.
                    _logger.Error(ex, "Error in Trace RefreshSchema");
                }
                finally
                {
                    // Cleared in finally so that a failed load doesn't leave the guard set and
                    // block every later refresh.
                    DisplayMainBusyIndicator = false;
                }


        }

        public override async Task RefreshSecurity()
        {

            // Shares the busy flag with the other refreshes, so this returns at once if any of
            // them is running.
            if (DisplayMainBusyIndicator) return;
            DisplayMainBusyIndicator = true;

                try
                {
                    var sTime = DateTime.Now;
                    if (App.IsConnectedToPriteZaService)
                    {
                        // The service result replaces ListSecurity as a whole.
                        ListSecurity = await App.PriteZaServerProxy.Service.RequestDbDefaultTraceSecurity(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name);
                        
                    }
                    else
                    {
                        await base.RefreshSecurity();
                       
                    }
                    // Timing is recorded under its own key, so security loads are measured apart
                    // from the other trace views.
                    App.AddOperationTime("DefaultTraceSecurity",sTime);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Trace RefreshSchema");
                }
                finally
                {
                    DisplayMainBusyIndicator = false;
                }
        }
        public override async Task RefreshGrowths()
        {

            // Same overlap guard as the other refreshes.
            if (DisplayMainBusyIndicator) return;
            DisplayMainBusyIndicator = true;

                try
                {
                    var sTime = DateTime.Now;
                    if (App.IsConnectedToPriteZaService)
                    {
                        // Growth events come from the service for the same server and database
                        // pair.
                        ListGrowths = await App.PriteZaServerProxy.Service.RequestDbDefaultTraceGrowths(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name);
                        
                    }
                    else
                    {
                        await base.RefreshGrowths();
                        
                    }
                    
                    App.AddOperationTime("DefaultTraceGrowths",sTime);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Trace RefreshSchema");
                }
                finally
                {
                    DisplayMainBusyIndicator = false;
                }
        }
        public override async Task RefreshErrors()
        {

            if (DisplayMainBusyIndicator) return;
            DisplayMainBusyIndicator = true;

                try
                {
                    var sTime = DateTime.Now;
                    if (App.IsConnectedToPriteZaService)
                    {
                        // The service result replaces ListErrors. On an exception the old list
                        // stays.
                        ListErrors = await App.PriteZaServerProxy.Service.RequestDbDefaultTraceErrors(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name);
                        
                    }
                    else
                    {
                        await base.RefreshErrors();
                        
                    }
                    
                    App.AddOperationTime("DefaultTraceErrors",sTime);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Trace RefreshSchema");
                }
                finally
                {
                    DisplayMainBusyIndicator = false;
                }
        }
        public override async Task RefreshFullText()
        {

            if (DisplayMainBusyIndicator) return;
            DisplayMainBusyIndicator = true;

                try
                {
                    var sTime = DateTime.Now;
                    if (App.IsConnectedToPriteZaService)
                    {
                        // The service result replaces ListFullText. On an exception the old list
                        // stays.
                        ListFullText = await App.PriteZaServerProxy.Service.RequestDbDefaultTraceFullText(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name);
                        
                    }
                    else
                    {
                        await base.RefreshFullText();
                        
                    }
                    
                    App.AddOperationTime("DefaultTraceFullText",sTime);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Trace RefreshSchema");
                }
                finally
                {
                    // Always released, whether the load succeeded or threw.
                    DisplayMainBusyIndicator = false;
                }
        }
    }
}
