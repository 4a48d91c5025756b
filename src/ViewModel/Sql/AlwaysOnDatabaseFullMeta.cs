/*
 * Extends AlwaysOnDatabase with availability group and replica details, so one object carries a
 * database together with its group health and the state of one replica. Each property stores its
 * value into a protected field through the base SetProperty, which takes the field by reference
 * along with the new value.
 */
namespace quateRo.ViewModel.Sql;

public class AlwaysOnDatabaseFullMeta : priteZaCommon.DTO.Sql.AlwaysOnDatabase
{
    /// <summary>
    /// Group-level fields: the group's name, its primary replica, and the health descriptions for
    /// primary recovery, secondary recovery and synchronization.
    /// </summary>
    protected string groupName;
    protected string groupPrimaryReplica;
    protected string groupPrimaryRecoveryHealthDesc;
    protected string groupSecondaryRecoveryHealthDesc;
    protected string groupSynchronizationHealthDesc;
    /// <summary>
    /// Replica-level fields for one replica: its server, availability mode, whether it is local,
    /// its role, and its operational, recovery, synchronization and connection states.
    /// </summary>
    protected string replicaServerName;
    protected string replicaAvailabilityMode;
    protected bool replicaIsLocal;
    protected string replicaRole;
    protected string replicaOperationalState;
    protected string replicaRecoveryHealth;
    protected string replicaSynchronizationHealth;
    protected string replicaConnectedState;

    public string GroupName
    {
        get => groupName;
        // Every setter in this class goes through SetProperty; a subclass that assigns one of the
        // protected fields directly bypasses it.
        set => SetProperty(ref groupName, value);
    }

    public string GroupPrimaryReplica
    {
        get => groupPrimaryReplica;
        set => SetProperty(ref groupPrimaryReplica, value);
    }

    public string GroupPrimaryRecoveryHealthDesc
    {
        get => groupPrimaryRecoveryHealthDesc;
        set => SetProperty(ref groupPrimaryRecoveryHealthDesc, value);
    }

    public string GroupSecondaryRecoveryHealthDesc
    {
        get => groupSecondaryRecoveryHealthDesc;
        set => SetProperty(ref groupSecondaryRecoveryHealthDesc, value);
    }

    public string GroupSynchronizationHealthDesc
    {
        get => groupSynchronizationHealthDesc;
        set => SetProperty(ref groupSynchronizationHealthDesc, value);
    }

    public string ReplicaServerName
    {
        get => replicaServerName;
        set => SetProperty(ref replicaServerName, value);
    }

    public string ReplicaAvailabilityMode
    {
        get => replicaAvailabilityMode;
        set => SetProperty(ref replicaAvailabilityMode, value);
    }

    public bool ReplicaIsLocal
    {
        get => replicaIsLocal;
        // ReplicaIsLocal is the only non-string value here, and it reads false until it is set.
        set => SetProperty(ref replicaIsLocal, value);
    }

    public string ReplicaRole
    {
        get => replicaRole;
        set => SetProperty(ref replicaRole, value);
    }

    public string ReplicaOperationalState
    {
        get => replicaOperationalState;
        set => SetProperty(ref replicaOperationalState, value);
    }

    public string ReplicaRecoveryHealth
    {
        get => replicaRecoveryHealth;
        set => SetProperty(ref replicaRecoveryHealth, value);
    }

    public string ReplicaSynchronizationHealth
    {
        get => replicaSynchronizationHealth;
        set => SetProperty(ref replicaSynchronizationHealth, value);
    }

    public string ReplicaConnectedState
    {
        get => replicaConnectedState;
        set => SetProperty(ref replicaConnectedState, value);
    }
}
