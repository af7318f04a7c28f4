/*
 * Defines value sets for a managed file's audit state and its repair action.
 */
namespace CallaVex
{
    internal enum ManagedFileStatus
    {
        Healthy,
        Missing,
        Modified,
        UnsafeOrUnreadable
    }

    internal enum ClientRepairAction
    {
        None,
        Incremental,
        FullRepair
    }
}
