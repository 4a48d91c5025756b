/*
 * Wraps availability group data in display types that carry replicas and databases as typed lists.
 * The group constructor copies the group's fields and builds a new replica object and database
 * object for each source item. It then keeps the local replicas in a separate list. The Databases
 * property flattens the local databases of those local replicas. For example, one local replica
 * holding two local databases and one non-local database yields two entries.
 */
using priteZaCommon.DTO.Sql;
using System.Collections.Generic;
using System.Linq;

namespace quateRo.Model.Sql
{
    public class AlwaysOnGroupDt : AlwaysOnGroup
    {
        public List<AlwaysOnReplicaDt> Replicas { get; set; } = new List<AlwaysOnReplicaDt>();
        public List<AlwaysOnReplicaDt> LocalReplicasDt { get; set; } = new List<AlwaysOnReplicaDt>();

        /// <summary>The group's databases as this server's replica sees them: the treemap's child nodes.</summary>
        public List<AlwaysOnDatabaseDt> Databases => LocalReplicasDt.SelectMany(r => r.DatabasesDt).ToList();
        public AlwaysOnGroupDt(AlwaysOnGroup g)
        {
            GroupId = g.GroupId;
            Name = g.Name;
            PrimaryReplica = g.PrimaryReplica;
            PrimaryRecoveryHealthDesc = g.PrimaryRecoveryHealthDesc;
            SecondaryRecoveryHealthDesc = g.SecondaryRecoveryHealthDesc;
            SynchronizationHealthDesc = g.SynchronizationHealthDesc;
            Value = g.Value;
            Replicas = g.Replicas.Select(r => new AlwaysOnReplicaDt()
            {
                ReplicaId = r.ReplicaId,
                GroupId = r.GroupId,
                ReplicaServerName = r.ReplicaServerName,
                AvailabilityMode = r.AvailabilityMode,
                IsLocal = r.IsLocal,
                Role = r.Role,
                OperationalState = r.OperationalState,
                RecoveryHealth = r.RecoveryHealth,
                SynchronizationHealth = r.SynchronizationHealth,
                ConnectedState = r.ConnectedState,
                Value = r.Value,
                Databases = r.Databases.Select(d => new AlwaysOnDatabaseDt()
                {
                    Name = d.Name,
                    Value = d.Value,
                    GroupDatabaseId = d.GroupDatabaseId,
                    ReplicaId = d.ReplicaId,
                    IsLocal = d.IsLocal,
                    IsPrimaryReplica = d.IsPrimaryReplica,
                    SynchronizationState = d.SynchronizationState,
                    IsCommitParticipant = d.IsCommitParticipant,
                    SynchronizationHealth = d.SynchronizationHealth,
                    DatabaseState = d.DatabaseState,
                    IsSuspended = d.IsSuspended,
                    SuspendReason = d.SuspendReason
                }).ToList()
            }).ToList();
            // Filtered once here. Replacing Replicas later does not update this list, and the
            // Databases property reads only this list.
            LocalReplicasDt = Replicas.Where(r => r.IsLocal).ToList();
        }
    }


    public class AlwaysOnReplicaDt : AlwaysOnReplica
    {
        public AlwaysOnReplicaDt()
        {
        }

        public List<AlwaysOnDatabaseDt> DatabasesDt
        {
            // Built on every read. Each caller gets a new list, and adding to it does not change
            // Databases.
            get { return Databases.Where(d => d.IsLocal).ToList(); }
            
        }

        public List<AlwaysOnDatabaseDt> Databases { get; set; } = new List<AlwaysOnDatabaseDt>();
    }

    public class AlwaysOnDatabaseDt : AlwaysOnDatabase
    {
        public AlwaysOnDatabaseDt()
        {
        }

        /// <summary>
        /// Not set by the group constructor, so it stays null until other code assigns it.
        /// </summary>
        public priteZaCommon.Model.Sql.SqlDb SourceSqlDb { get; set; }
    }
}
