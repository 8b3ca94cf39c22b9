/*
 * Sync operation states for an entry, from No to Deleted.
 */
namespace Robosync
{
    public enum operationType
    {
        No,
        Add,
        Update,
        Delete,
        Deleted
    }
}
