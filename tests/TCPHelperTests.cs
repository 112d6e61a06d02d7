using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static NimbusWS.NimbusWS;

namespace NimbusWS.Tests
{
    public class TCPHelperTests
    {
        [Fact]
        public void ReceiverRecordRoundTripResolvesTheTypeByName()
        {
            // Global.ReceiverTypes is shared static state, so the test swaps in its own list of
            // receiver types and restores the saved list in the finally block; other tests then
            // never see this replacement.
            List<cReceiverType> saved = Global.ReceiverTypes;
            Global.ReceiverTypes = new List<cReceiverType>
            {
                new cReceiverType { Handle = 4, ReceiverTypeName = "SMS" },
                new cReceiverType { Handle = 7, ReceiverTypeName = "Pager" }
            };
            try
            {
                // ReceiverTypeHandle is -1 and the name is lower-case "pager", yet the read-back
                // record has handle 7 and name "Pager". The type is found by name without regard
                // to case, and the stored handle is ignored.
                cReceiver sent = new cReceiver
                {
                    Enabled = true, ReceiverTypeHandle = -1, ReceiverTypeName = "pager", BackupReceiver = "Bob",
                    FileDateTimeStamp = new DateTime(2026, 3, 4, 5, 6, 7), KeepAliveInterval = 90, Setting = new[] { "+4670", null }
                };
                byte[] buffer = new byte[1024];
                int length = 0;
                // The handle 12 and the name "Alice" come from the arguments, not from the record,
                // and the read-back record carries them.
                Assert.True(TCPHelper.CompressReceiverToString(sent, 12, "Alice", ref buffer, ref length));

                cReceiver read = new cReceiver();
                int position = 0;
                TCPHelper.DecompressReceiverFromString(read, ref buffer, ref position);
                // The decoder must consume exactly the bytes the encoder wrote, so the read
                // position ends at the written length.
                Assert.Equal(length, position);
                Assert.Equal("Alice", read.ReceiverName);
                Assert.True(read.Enabled);
                Assert.Equal(12, read.Handle);
                Assert.Equal(7, read.ReceiverTypeHandle);
                Assert.Equal("Pager", read.ReceiverTypeName);
                Assert.Equal("Bob", read.BackupReceiver);
                Assert.Equal(sent.FileDateTimeStamp, read.FileDateTimeStamp);
                Assert.Equal(90, read.KeepAliveInterval);
                // The null entry and the missing slots both read back as empty strings, giving
                // four settings in all.
                Assert.Equal(new[] { "+4670", "", "", "" }, read.Setting);

                sent.ReceiverTypeName = "Fax";
                length = 0;
                // A type name that matches no entry in Global.ReceiverTypes makes compression fail
                // and return false.
                Assert.False(TCPHelper.CompressReceiverToString(sent, 12, "Alice", ref buffer, ref length));
            }
            finally
            {
                Global.ReceiverTypes = saved;
            }
        }

        [Fact]
        public void NumbersStringsAndTimesAreBigEndian()
        {
            byte[] buffer = new byte[64];
            int length = 0;
            TCPHelper.Int16ToPacket(-2, ref buffer, ref length);
            TCPHelper.Int32ToPacket(0x01020304, ref buffer, ref length);
            TCPHelper.StringToPacket("\u00C5b", ref buffer, ref length);
            TCPHelper.DateTimeToPacket(new DateTime(2026, 12, 13, 14, 15, 16), ref buffer, ref length);
            // The expected bytes are traced as follows. -2 is FF FE, and the Int32 is 01 02 03 04.
            // The string has a two-byte length of 2 and then one byte per character (C5, 62). The
            // date is six 16-bit fields: year 2026 = 07 EA, then month, day, hour, minute and
            // second.
            Assert.Equal(new byte[] { 0xFF, 0xFE, 1, 2, 3, 4, 0, 2, 0xC5, 0x62, 0x07, 0xEA, 0, 12, 0, 13, 0, 14, 0, 15, 0, 16 },
                         buffer.Take(length));

            int position = 0;
            Assert.Equal(-2, TCPHelper.PacketToInt16(ref buffer, ref position));
            Assert.Equal(0x01020304, TCPHelper.PacketToInt32(ref buffer, ref position));
            Assert.Equal("\u00C5b", TCPHelper.PacketToString(ref buffer, ref position));
            Assert.Equal(new DateTime(2026, 12, 13, 14, 15, 16), TCPHelper.PacketToDateTime(ref buffer, ref position));

            // Twelve zero bytes are no valid date: they read as now, and all are consumed.
            byte[] zeros = new byte[12];
            position = 0;
            // The window is five seconds wide, so the test allows for the time between the call
            // and the check.
            Assert.InRange(TCPHelper.PacketToDateTime(ref zeros, ref position), DateTime.Now.AddSeconds(-5), DateTime.Now);
            Assert.Equal(12, position);
        }

        /// <summary>
        /// The buffer is sized generously for a profile. The helper checks both that compression
        /// succeeded and that decoding used up every written byte.
        /// </summary>
        static cProfile RoundTrip(cProfile profile)
        {
            byte[] buffer = new byte[20480];
            int length = 0;
            Assert.True(TCPHelper.CompressProfileToString(profile, 3, "Night", ref buffer, ref length));
            cProfile read = new cProfile();
            int position = 0;
            TCPHelper.DecompressProfileFromString(read, ref buffer, ref position);
            Assert.Equal(length, position);
            return read;
        }

        static cProfile NewProfile(params cDaySchedule[] days)
        {
            return new cProfile { System = new List<int>(), DaySchedule = days.ToList() };
        }

        static cDaySchedule Day(bool inUse, params cOnOff[] periods)
        {
            return new cDaySchedule { InUse = inUse, Periods = periods.ToList() };
        }

        /// <summary>
        /// Times are minutes clamped to 0..1440, and start and stop are swapped when reversed. For
        /// example, 1500/-5 becomes 1440/0 and is then swapped to 0/1440, and 600/300 becomes
        /// 300/600.
        /// </summary>
        [Fact]
        public void ProfilePeriodsAreClampedAndSwapped()
        {
            cProfile read = RoundTrip(NewProfile(Day(true,
                new cOnOff { StartTime = 1500, StopTime = -5 },
                new cOnOff { StartTime = 600, StopTime = 300 },
                new cOnOff { StartTime = 60, StopTime = 120 })));

            Assert.Equal(new[] { 0, 300, 60 }, read.DaySchedule[0].Periods.Select(p => p.StartTime));
            Assert.Equal(new[] { 1440, 600, 120 }, read.DaySchedule[0].Periods.Select(p => p.StopTime));
        }

        [Fact]
        public void ProfileDayRecordsKeepTheirInUseFlag()
        {
            // Nine day records are built, and only the last one is not in use; all nine must come
            // back.
            cDaySchedule[] days = Enumerable.Range(0, 9).Select(i => Day(i != 8)).ToArray();
            days[3].InUse = false;

            cProfile read = RoundTrip(NewProfile(days));

            Assert.Equal(9, read.DaySchedule.Count);
            Assert.Equal(Enumerable.Range(0, 9).Select(i => i != 8), read.DaySchedule.Select(d => d.InUse));
        }
    }
}
