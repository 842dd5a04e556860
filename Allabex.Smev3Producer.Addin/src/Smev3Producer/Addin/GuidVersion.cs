using System;

namespace Smev3Producer.Addin
{
    /// <summary>
    /// Numbering starts at 1, giving TimeBased=1, Reserved=2, NameBased=3 and Random=4.
    /// default(GuidVersion) is 0 and matches no member.
    /// </summary>
    public enum GuidVersion
    {
        /// <summary>
        /// Time based.
        /// </summary>
        TimeBased = 1,

        /// <summary>
        /// Reserved.
        /// </summary>
        Reserved,

        /// <summary>
        /// Name based(md5).
        /// </summary>
        NameBased,

        /// <summary>
        /// Random.
        /// </summary>
        Random
    }
}
