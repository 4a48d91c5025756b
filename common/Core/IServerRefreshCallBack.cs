/*
 * Defines the operations the service calls on a subscribed client, one group of refreshed,
 * started, stopped and, for some kinds, settings pushes per instance kind (SQL Server, Azure
 * server, Azure database, Postgres, MySQL). Every operation is marked one-way, so the service
 * sends each push without waiting for a reply, and an exception thrown in a client handler returns
 * no fault to the service.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// What the service pushes to a subscribed client: status snapshots, servers started or stopped,
    /// settings changes, index job progress, extended events and database schemas. Each push carries
    /// the server it is about and the time it was sent.
    /// </summary>
    public interface IServerRefreshCallBack
    {
        /// <summary>
        /// Carries a whole status snapshot of the instance, with d as the time the push was sent.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSqlServerRefreshed(SqlServerStatusResponse response, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerStopped(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerStarted(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerSettingsUpdate(SqlServerOptions options, DateTime d);

        /// <summary>
        /// Unlike the server pushes, this one carries only the job itself, with no server name or
        /// send time argument.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnIndexJobStatusChange(IndexJob job);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerRefreshed(AzureServerStatusResponse response, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerStopped(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerStarted(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerSettingsUpdate(SqlServerOptions options, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbRefreshed(AzureDbStatusResponse response, DateTime d);

        /// <summary>
        /// The stopped and started pushes of an Azure database identify it by a plain string, the
        /// same parameter shape as the server pushes.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAzureDbStopped(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbStarted(string serverName, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbSettingsUpdate(SqlServerOptions options, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnPgServerRefreshed(PgServerStatusResponse response, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnPgServerStopped(string serverName, DateTime timestamp);

        [OperationContract(IsOneWay = true)]
        void OnPgServerStarted(string serverName, DateTime timestamp);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerRefreshed(MySqlServerStatusResponse response, DateTime d);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerStopped(string serverName, DateTime timestamp);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerStarted(string serverName, DateTime timestamp);

        /// <summary>
        /// Carries only the list of extended events, with no server name or send time argument.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnExEventRaised(List<ExEvent> exEvents);

        /// <summary>
        /// Carries only the list of index entries, with no server name or send time argument.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnGotDbSchema(List<FragmentIndex> indexes);
    }
}
