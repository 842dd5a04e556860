using System;
using System.Security.Cryptography;

namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// Time-based GUIDs (version 1): the 100-ns intervals since 1582-10-15 UTC, a random clock
    /// sequence and a random node of this process.
    /// </summary>
    public static class GuidGenerator
    {
        private static readonly DateTime GregorianCalendarStart = new DateTime(1582, 10, 15, 0, 0, 0, DateTimeKind.Utc);
        private static readonly byte[] ClockSequenceAndNode = NewClockSequenceAndNode();

        private static byte[] NewClockSequenceAndNode()
        {
            var bytes = new byte[8];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            bytes[0] = (byte)((bytes[0] & 0x3f) | 0x80); // variant RFC 4122
            bytes[2] |= 0x01; // multicast bit: a random node, not a network card's address
            return bytes;
        }

        public static Guid GenerateTimeBasedGuid()
        {
            return GenerateTimeBasedGuid(DateTime.UtcNow);
        }

        public static Guid GenerateTimeBasedGuid(DateTime dateTime)
        {
            long ticks = dateTime.ToUniversalTime().Ticks - GregorianCalendarStart.Ticks;
            int timeLow = (int)(ticks & 0xffffffff);
            short timeMid = (short)((ticks >> 32) & 0xffff);
            short timeHiAndVersion = (short)(((ticks >> 48) & 0x0fff) | ((int)GuidVersion.TimeBased << 12));
            return new Guid(timeLow, timeMid, timeHiAndVersion, ClockSequenceAndNode);
        }
    }
}
