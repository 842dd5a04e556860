/*
 * The same four GUID version values as the Addin enum, in the HttpS3API namespace.
 */
namespace HttpS3API
{
    public enum GuidVersion
    {
        TimeBased = 0x1,
        Reserved = 0x2,
        NameBased = 0x3,
        Random = 0x4
    }
}
