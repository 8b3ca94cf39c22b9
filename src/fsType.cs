/*
 * Kinds of file system entry, with Unknow for unclassified ones.
 */
namespace Robosync
{
    public enum fsType
    {
        File,
        Directory,
        Unknow,
    }
}
