/*
 * Storage modes; Supabase is an alias with the same value as Cloud.
 */
namespace ZalvoTo.Core.Interfaces
{
    public enum StorageMode
    {
        Auto,
        Cloud,
        Bridge,
        Local,
        Supabase = Cloud
    }
}
