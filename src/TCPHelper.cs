/*
 * Converts profile and receiver objects to and from a byte-buffer wire format. It also holds small
 * helpers for logging, socket teardown and text re-encoding. Every primitive is written and read
 * through a shared ref position that each call advances, so fields sit back to back with no tags:
 * integers most-significant byte first, booleans as Int16 -1 or 0, strings as an Int16 byte count
 * followed by ISO-8859-1 bytes, and timestamps as six Int16 fields. Each Compress method and its
 * Decompress counterpart must walk the fields in exactly the same order, because a reader only
 * finds a field's start from the lengths of all earlier ones. Profiles also carry a nested
 * schedule block, built in its own buffer and sent behind an Int16 length.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;

using System.Net.Sockets;
using static NimbusWS.NimbusWS;


namespace NimbusWS
{
    public class TCPHelper
    {
        // A frame starts with one type byte and the Int32 payload length.
        public const int NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES = 5;

        /// <summary>
        /// Appends a timestamped line to the shared Global.EventLogger list, then trims from the
        /// front so at most 100 entries remain, dropping the oldest first. The lock on the list
        /// itself serializes callers, so other code touching the list has to lock the same object
        /// for the cap to hold.
        /// </summary>
        public static void LogEvent(string sEventMessage)
        {
            lock (Global.EventLogger)
            {
                // Argument 0 is used twice, giving the date, a space, then the time with
                // milliseconds.
                Global.EventLogger.Add(String.Format("{0:yyyy-MM-dd} {0:HH:mm:ss.fff}" , DateTime.Now) + " " + sEventMessage);
                while (Global.EventLogger.Count > 100)
                    Global.EventLogger.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reads two bytes at the position as a big-endian Int16 and advances the position by 2.
        /// The first wire byte goes into arrByte[1], so BitConverter on a little-endian host treats
        /// it as the high byte: bytes 0x01 0x2C give 300. The result is sign-extended to Int32, so
        /// 0xFF 0xFF gives -1, which is how booleans written as true come back.
        /// </summary>
        public static Int32 PacketToInt16(ref byte[] ReceiveBuffer, ref Int32 iPacketPosition)
        {
            byte[] arrByte = new Byte[2];

            arrByte[1] = ReceiveBuffer[iPacketPosition++];
            arrByte[0] = ReceiveBuffer[iPacketPosition++];

            return System.BitConverter.ToInt16(arrByte, 0);
        }

        /// <summary>
        /// Same scheme with four bytes, most significant first, advancing the position by 4; bytes
        /// 0x00 0x01 0x00 0x00 give 65536.
        /// </summary>
        public static Int32 PacketToInt32(ref byte[] ReceiveBuffer, ref Int32 iPacketPosition)
        {
            byte[] arrByte = new Byte[4];
            
            arrByte[3] = ReceiveBuffer[iPacketPosition++];
            arrByte[2] = ReceiveBuffer[iPacketPosition++];
            arrByte[1] = ReceiveBuffer[iPacketPosition++];
            arrByte[0] = ReceiveBuffer[iPacketPosition++];

            return System.BitConverter.ToInt32(arrByte, 0);
        }

        /// <summary>
        /// Reads six Int16 fields in the order year, month, day, hour, minute, second. C# evaluates
        /// constructor arguments left to right, so that order matches the wire. All twelve bytes
        /// are consumed before the constructor runs, so the position stays in step even when the
        /// values are rejected and the current local time is returned instead. The all-zero block
        /// DateTimeToPacket writes on failure takes this path, because year 0 is out of range.
        /// </summary>
        public static DateTime PacketToDateTime(ref byte[] ReceiveBuffer, ref Int32 iPacketPosition)
        {
            DateTime nDateTime;

            try
            {
                nDateTime = new System.DateTime(PacketToInt16(ref ReceiveBuffer, ref iPacketPosition),
                                                PacketToInt16(ref ReceiveBuffer, ref iPacketPosition),
                                                PacketToInt16(ref ReceiveBuffer, ref iPacketPosition),
                                                PacketToInt16(ref ReceiveBuffer, ref iPacketPosition),
                                                PacketToInt16(ref ReceiveBuffer, ref iPacketPosition),
                                                PacketToInt16(ref ReceiveBuffer, ref iPacketPosition));
            }
            catch
            {
                nDateTime = System.DateTime.Now;
            }

            return nDateTime;
        }
        /// <summary>
        /// Reads an Int16 byte count, then that many bytes as ISO-8859-1 text, and advances past
        /// both. That encoding maps each byte to exactly one char, so the byte count equals the
        /// string length. A zero count yields an empty string.
        /// </summary>
        public static string PacketToString(ref byte[] ReceiveBuffer, ref Int32 iPacketPosition)
        {
            System.Text.Encoding SE = System.Text.Encoding.GetEncoding("ISO-8859-1");

            Int32 iStringLength = PacketToInt16(ref ReceiveBuffer, ref iPacketPosition);

            string sString = SE.GetString(ReceiveBuffer, iPacketPosition, iStringLength);

            iPacketPosition += iStringLength;

            return sString;
        }

        /// <summary>
        /// Writes the low 16 bits of the value, high byte first, and advances by 2. The cast to
        /// Int16 drops the upper bits, so in an unchecked context 40000 goes out as 0x9C 0x40 and
        /// reads back as -25536, and -1 goes out as 0xFF 0xFF.
        /// </summary>
        public static void Int16ToPacket(Int32 iValue, ref byte[] SendBuffer, ref Int32 iPacketPosition)
        {
            byte[] arrByte = new byte[2];

            System.Buffer.BlockCopy(System.BitConverter.GetBytes((Int16)iValue), 0, arrByte, 0, 2);

            SendBuffer[iPacketPosition++] = arrByte[1];
            SendBuffer[iPacketPosition++] = arrByte[0];
        }

        /// <summary>
        /// Writes all four bytes of the value, most significant first, and advances by 4; this is
        /// the counterpart of PacketToInt32.
        /// </summary>
        public static void Int32ToPacket(Int32 iValue, ref byte[] SendBuffer, ref Int32 iPacketPosition)
        {
            byte[] arrByte = new byte[4];

            System.Buffer.BlockCopy(System.BitConverter.GetBytes(iValue), 0, arrByte, 0, 4);

            SendBuffer[iPacketPosition++] = arrByte[3];
            SendBuffer[iPacketPosition++] = arrByte[2];
            SendBuffer[iPacketPosition++] = arrByte[1];
            SendBuffer[iPacketPosition++] = arrByte[0];
        }

        /// <summary>
        /// Writes the ISO-8859-1 byte count as an Int16, then the bytes themselves. Characters
        /// outside that encoding are replaced by the encoder's fallback, so they do not round-trip.
        /// A null string makes GetBytes throw, which is why callers pass text through FixupString
        /// first.
        /// </summary>
        public static void StringToPacket(string sText, ref byte[] SendBuffer, ref Int32 iPacketPosition)
        {
            System.Text.Encoding SE = System.Text.Encoding.GetEncoding("ISO-8859-1");
            byte[] TempByteArray = SE.GetBytes(sText);

            Int16ToPacket(TempByteArray.GetLength(0), ref SendBuffer, ref iPacketPosition);
            System.Buffer.BlockCopy(TempByteArray, 0, SendBuffer, iPacketPosition, TempByteArray.GetLength(0));
            iPacketPosition += TempByteArray.GetLength(0);
        }

        public static void DateTimeToPacket(DateTime dtTimeStamp, ref byte[] SendBuffer, ref Int32 iPacketPosition)
        {
            // The start of the slot is remembered so the fallback can overwrite whatever part of
            // the twelve bytes was written before a failure.
            Int32 iSavedPacketPosition = iPacketPosition;
          
            try
            {
                Int16ToPacket(dtTimeStamp.Year, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(dtTimeStamp.Month, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(dtTimeStamp.Day, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(dtTimeStamp.Hour, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(dtTimeStamp.Minute, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(dtTimeStamp.Second, ref SendBuffer, ref iPacketPosition);
            }
            catch
            {
                // Rewinding and writing six zeros keeps the field exactly twelve bytes long, so
                // later fields stay aligned for the reader. PacketToDateTime turns these zeros
                // into the current time.
                iPacketPosition = iSavedPacketPosition;
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(0, ref SendBuffer, ref iPacketPosition);
            }

        }

        /// <summary>
        /// Closes the stream first, then the client, and clears each caller variable through ref so
        /// it cannot be closed twice. Either argument may already be null. An exception from Close
        /// is swallowed and leaves that variable non-null.
        /// </summary>
        public static void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
            if (networkStream != null)
            {
                try
                {
                    networkStream.Close();
                    networkStream = null;
                }
                catch
                {
                }
            }

            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Repairs text whose characters are really the bytes of UTF-8. Each char is taken as one
        /// Latin-1 byte, those bytes are decoded as UTF-8, and the result is re-encoded as Latin-1.
        /// For example, the two chars U+00C3 U+00A9 become bytes C3 A9, which UTF-8 decodes to é,
        /// returned as the single char U+00E9.
        /// </summary>
        public static string UTF8toIsoLatin1(string InString)
        {
            string sReturnString = InString;
            byte[] arrByte;
            System.Text.Encoding SEIsoLatin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
            System.Text.Encoding SEUTF8 = System.Text.Encoding.UTF8;

            arrByte = SEIsoLatin1.GetBytes(sReturnString);
            arrByte = System.Text.Encoding.Convert(SEUTF8, SEIsoLatin1, arrByte);

            sReturnString = SEIsoLatin1.GetString(arrByte);

            return sReturnString;
        }

        /// <summary>
        /// Decodes base64 text whose bytes are UTF-8, optionally wrapped as an encoded word. A
        /// case-insensitive =?UTF-8?B? prefix of ten characters is cut off, along with a trailing
        /// ?=. Missing padding is added until the length is a multiple of four. For
        /// =?utf-8?B?SGVq?= the core SGVq decodes to Hej, and SGk becomes SGk= and decodes to Hi.
        /// Any exception inside the try returns the input unchanged.
        /// </summary>
        public static string Base64toIsoLatin1(string InString)
        {
            string sReturnString = InString;
            System.Text.Encoding SEIBM437 = System.Text.Encoding.GetEncoding("IBM437");
            char[] arrChar;

            if (sReturnString.ToUpper().StartsWith("=?UTF-8?B?"))
            {
                sReturnString = sReturnString.Substring(10);
                if (sReturnString.EndsWith("?="))
                    sReturnString = sReturnString.Substring(0, sReturnString.Length - 2);
            }

            try
            {
                while ((sReturnString.Length % 4) != 0)
                    sReturnString += "=";

                // The string makes an IBM437 byte round trip to produce the char array
                // FromBase64CharArray needs; base64 characters are ASCII, which that code page
                // keeps as they are.
                arrChar = SEIBM437.GetChars(SEIBM437.GetBytes(sReturnString));
                sReturnString = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64CharArray(arrChar, 0, arrChar.GetLength(0)));
            }
            catch
            {
                sReturnString = InString;
            }

            return sReturnString;
        }

        /// <summary>
        /// Fills the passed profile in place, reading fields in exactly the order
        /// CompressProfileToString writes them and advancing the shared position, so the two
        /// methods must change together. Every boolean is read as true for any nonzero Int16.
        /// </summary>
        public static void DecompressProfileFromString(cProfile Profile, ref byte[] inBuffer,
                                                ref  Int32 iPacketPosition)
        {
            string sBuffer;

            Profile.Handle = PacketToInt16(ref inBuffer, ref iPacketPosition);                    
            Profile.Enabled = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);            
            Profile.ProfileName = PacketToString(ref inBuffer, ref iPacketPosition);            
            Profile.IncludeInactiveAlarms = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);            
            Profile.IncludeActiveAlarms = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);            
            Profile.IncludeAckedAlarms = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);           
            Profile.UseTimeSchedule = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);             
            sBuffer = PacketToString( ref inBuffer, ref iPacketPosition);

            // Parallel receiver names arrive as one NUL-separated string. An empty string yields
            // an empty array rather than an array holding one empty name, which Split on an empty
            // string would return.
            if (sBuffer == "")            
                Profile.ParallellReceivers = new string[0];
            else
                Profile.ParallellReceivers = sBuffer.TrimEnd(new char[] { '\0' }).Split(new char[] { '\0' });
                    
            sBuffer = PacketToString(ref inBuffer, ref iPacketPosition);

            if (sBuffer == "")
                Profile.SequentialReceivers = new cSequentialReceiver[0];
            else
            {
                string[] arrStrings;

                // Sequential receivers are NUL-separated records, each a name, a char 1 separator
                // and a confirmation flag written as 0 or -1; only 0 reads as false.
                arrStrings = sBuffer.TrimEnd(new char[] { '\0' }).Split(new char[] { '\0' });
                Profile.SequentialReceivers = new cSequentialReceiver[arrStrings.GetLength(0)];
                                
                for (int i = 0; i < arrStrings.GetLength(0); i++)
                {
                    string[] aSplit = arrStrings[i].TrimEnd(new char[] { (char)1 }).Split(new char[] { (char)1 });
                    Profile.SequentialReceivers[i].ReceiverName = aSplit[0];
                    Profile.SequentialReceivers[i].RequestConfirmation = (aSplit[1] == "0" ? false : true);  
                }
            }
                
            // Exactly MAX_CONDITIONS strings are read, matching the writer. The writer pads unset
            // slots with an asterisk, so a missing condition comes back as * rather than empty.
            Profile.Conditions = new string[cProfile.MAX_CONDITIONS];
            for (int i = 0; i < cProfile.MAX_CONDITIONS; i++)
            {             
                Profile.Conditions[i] = PacketToString(ref inBuffer, ref iPacketPosition);            
            }

            Profile.TimeSchedule_ViewDayType = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);
            Profile.Calendar_ViewTimeAxis = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);
            Profile.UseExternalTag = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);

            Profile.ExternalTagName = PacketToString(ref inBuffer, ref iPacketPosition);
            Profile.IgnoreExternalTagInOtherProfiles = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);
            Profile.UseExternalFile = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);            
            Profile.ExternalFileName = PacketToString(ref inBuffer, ref iPacketPosition);
            Profile.ExternalFileText = PacketToString(ref inBuffer, ref iPacketPosition);
            Profile.UseAutoBlock = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);
            Profile.AutoBlockTresholdEvents = PacketToInt32(ref inBuffer, ref iPacketPosition);
            Profile.AutoBlockTresholdTime = PacketToInt32(ref inBuffer, ref iPacketPosition);
            Profile.AutoBlockTime = PacketToInt32(ref inBuffer, ref iPacketPosition);                                
            Profile.ScanSpecificSystems = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);
            Profile.System = new List<int>();

            // One Int16 flag is read per system type index, and each nonzero flag adds its index,
            // so the list comes back in ascending order without duplicates.
            for (int i = 0; i < cProfile.MAX_SYSTEMTYPES; i++)
            {
                if (PacketToInt16(ref inBuffer, ref iPacketPosition) != 0)                
                    Profile.System.Add(i);                
            }
                
            Profile.OffDutyAlarmBehaviour = PacketToInt16(ref inBuffer, ref iPacketPosition);
            Profile.FileDateTimeStamp = PacketToDateTime(ref inBuffer, ref iPacketPosition);

            // Schema
            byte[] Schedule = new byte[PacketToInt16(ref inBuffer, ref iPacketPosition)];
            // The schedule block is prefixed by its Int16 byte length. It is copied into its own
            // array and the main position jumps past it, so the block is parsed with a separate
            // position starting at 0.
            System.Buffer.BlockCopy(inBuffer, iPacketPosition, Schedule, 0, Schedule.GetLength(0));            
            iPacketPosition += Schedule.GetLength(0);

            Int32 iSchedulePosition = 0;

            Profile.DaySchedule = new List<cDaySchedule>();

            // Every day record is parsed, even those discarded below, because records vary in
            // length and each must be stepped over to reach the next one and the trailing
            // UseCalendar flag.
            for (int i = 0; i < TcpSocketClient.MAX_SPECIALDAYS_INCL_WEEKDAYS; i++)
            {
                cDaySchedule NewSchedule = new cDaySchedule();

                // Of the 23 day records only the first 9 are kept; the in-use flag is read as sent,
                // so records 0-6, which the writer always marks in use, read back in use.
                NewSchedule.InUse = (PacketToInt16(ref Schedule, ref iSchedulePosition) != 0 ? true : false);
                NewSchedule.Grouped = (PacketToInt16(ref Schedule, ref iSchedulePosition) == 0 ? false : true);
                Int32 periods = PacketToInt16(ref Schedule, ref iSchedulePosition);

                NewSchedule.Periods = new List<cOnOff>();
                                
                // Each period is a start and stop pair of Int16 values; the writer clamps them to
                // 0..1440 with start not after stop.
                while (periods-- > 0)
                {
                    cOnOff NewPeriod = new cOnOff();

                    NewPeriod.StartTime = PacketToInt16(ref Schedule, ref iSchedulePosition);
                    NewPeriod.StopTime = PacketToInt16(ref Schedule, ref iSchedulePosition);
                    NewSchedule.Periods.Add(NewPeriod);
                }
                // Each record ends with the writer's running index, read here only to advance past
                // it.
                PacketToInt16(ref Schedule, ref iSchedulePosition);

                if (i < 9)
                    Profile.DaySchedule.Add(NewSchedule);
            }

            // UseCalendar sits inside the schedule block, after all 23 day records, so it is read
            // from Schedule with iSchedulePosition rather than from inBuffer.
            Profile.UseCalendar = (PacketToInt16(ref Schedule, ref iSchedulePosition) == 0 ? false : true);            
            // End Schema
        }

        /// <summary>
        /// Reads a receiver in the order CompressReceiverToString writes it: name, enabled flag,
        /// handle, type handle, backup receiver, timestamp, keep-alive interval, then exactly
        /// MAX_RECEIVERSETTINGS setting strings.
        /// </summary>
        public static void DecompressReceiverFromString(cReceiver Receiver, ref byte[] inBuffer,
                                                 ref Int32 iPacketPosition)
        {
            Receiver.ReceiverName = PacketToString(ref inBuffer, ref iPacketPosition);
            Receiver.Enabled = (PacketToInt16(ref inBuffer, ref iPacketPosition) == 0 ? false : true);            
            
            Receiver.Handle = PacketToInt16(ref inBuffer, ref iPacketPosition);
            Receiver.ReceiverTypeHandle = PacketToInt16(ref inBuffer, ref iPacketPosition);
            
            // The type name is not on the wire. It is looked up by handle in Global.ReceiverTypes
            // and left as it was when no type has that handle.
            cReceiverType nReceiverType = Global.ReceiverTypes.Find(delegate(cReceiverType x) { return x.Handle == Receiver.ReceiverTypeHandle; });
            if(nReceiverType !=null)
                Receiver.ReceiverTypeName = nReceiverType.ReceiverTypeName;
            
            Receiver.BackupReceiver = PacketToString(ref inBuffer, ref iPacketPosition);
            Receiver.FileDateTimeStamp = PacketToDateTime(ref inBuffer, ref iPacketPosition);
            Receiver.KeepAliveInterval = PacketToInt32(ref inBuffer, ref iPacketPosition);

            int i;
            
            Receiver.Setting = new string[cReceiver.MAX_RECEIVERSETTINGS];
            for (i = 0; i < cReceiver.MAX_RECEIVERSETTINGS; i++)
                Receiver.Setting[i] = PacketToString(ref inBuffer, ref iPacketPosition);
        }

        /// <summary>
        /// Maps null to an empty string so StringToPacket always gets text to encode; other strings
        /// pass through unchanged.
        /// </summary>
        public static string FixupString(string sString)
        {
            if (sString == null)
                return "";

            return sString;
        }

        /// <summary>
        /// Writes a receiver using the given handle and name instead of the ones on the object.
        /// Returns false if anything throws, including an unknown type name; by then earlier fields
        /// are already in the buffer and the position has moved past them.
        /// </summary>
        public static bool CompressReceiverToString(cReceiver Receiver, Int32 iHandle, string sReceiverName,
                                             ref byte[] SendBuffer, ref int iPacketPosition)
        {
            try
            {
                StringToPacket(FixupString(sReceiverName), ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(Receiver.Enabled == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);

                Int16ToPacket(iHandle, ref SendBuffer, ref iPacketPosition);
                // A negative type handle means the type is identified by name, matched
                // case-insensitively in Global.ReceiverTypes under its lock. When nothing matches,
                // Find returns null, reading Handle throws, and the inner catch returns false.
                if (Receiver.ReceiverTypeHandle < 0)
                {
                    cReceiverType nReceiverType = null;
                    lock (Global.ReceiverTypes)
                    {
                        try
                        {
                            nReceiverType = Global.ReceiverTypes.Find(delegate(cReceiverType x) { return (x.ReceiverTypeName.Equals(FixupString(Receiver.ReceiverTypeName), StringComparison.OrdinalIgnoreCase)); });
                            Int16ToPacket(nReceiverType.Handle, ref SendBuffer, ref iPacketPosition);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
                else
                    Int16ToPacket(Receiver.ReceiverTypeHandle, ref SendBuffer, ref iPacketPosition);            

                StringToPacket(FixupString(Receiver.BackupReceiver), ref SendBuffer, ref iPacketPosition);
                DateTimeToPacket(Receiver.FileDateTimeStamp, ref SendBuffer, ref iPacketPosition);
                Int32ToPacket(Receiver.KeepAliveInterval, ref SendBuffer, ref iPacketPosition);

                int i;
                // Writes at most MAX_RECEIVERSETTINGS settings, with null ones as empty strings,
                // then pads with empty strings, so exactly that many go out as the reader expects.
                // Entries beyond the limit are dropped.
                for (i = 0; i < cReceiver.MAX_RECEIVERSETTINGS && i < Receiver.Setting.GetLength(0); i++)
                {
                    if( Receiver.Setting[i] != null)
                        StringToPacket(Receiver.Setting[i], ref SendBuffer, ref iPacketPosition);
                    else
                        StringToPacket(""   , ref SendBuffer, ref iPacketPosition);
                }
                for (; i < cReceiver.MAX_RECEIVERSETTINGS; i++ )
                    StringToPacket("", ref SendBuffer, ref iPacketPosition);
            }
            catch {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes a profile in the order DecompressProfileFromString reads it, using the given
        /// handle and name in place of the object's. Returns false on any exception, leaving a
        /// partly written buffer and an advanced position.
        /// </summary>
        public static bool CompressProfileToString(cProfile Profile, Int32 iHandle, string sProfileName,
                                            ref byte[] SendBuffer, ref int iPacketPosition)
        {

            string sReceivers = "";
            try
            {
                Int16ToPacket(iHandle, ref SendBuffer, ref iPacketPosition);             
                Int16ToPacket(Profile.Enabled == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);      
                StringToPacket(FixupString(sProfileName), ref SendBuffer, ref iPacketPosition);  
                Int16ToPacket(Profile.IncludeInactiveAlarms == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);              
                Int16ToPacket(Profile.IncludeActiveAlarms == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);               
                Int16ToPacket(Profile.IncludeAckedAlarms == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);             
                Int16ToPacket(Profile.UseTimeSchedule == true ? -1 : 0  , ref SendBuffer, ref iPacketPosition);         

                // Each non-null name is followed by NUL and the trailing NULs are trimmed, so
                // names a and b become a\0b; null names are skipped.
                sReceivers = "";   
                if (Profile.ParallellReceivers != null)
                {
                    foreach (string s in Profile.ParallellReceivers)
                    {
                        if (s != null)
                            sReceivers += s + (char)0;
                    }
                }
                StringToPacket(sReceivers.TrimEnd(new char[] { '\0' }), ref SendBuffer, ref iPacketPosition);

                sReceivers = "";                  
                if (Profile.SequentialReceivers != null)
                {
                    // Entries with a null name are skipped. The flag is written as text -1 or 0
                    // after a char 1 separator, and records are NUL-joined like the parallel list.
                    foreach (cSequentialReceiver s in Profile.SequentialReceivers)
                    {
                        if (s.ReceiverName != null)
                            sReceivers += s.ReceiverName + (char)1 + (s.RequestConfirmation == false ? "0" : "-1") + (char)0;
                    }
                }
                StringToPacket(sReceivers.TrimEnd(new char[] { '\0' }), ref SendBuffer, ref iPacketPosition);
                        
                // x is shared by both loops. The first writes existing conditions, with null
                // written as an asterisk, and the second pads from where the first stopped up to
                // MAX_CONDITIONS. With 3 conditions, slots 3 up to the limit all get an asterisk.
                Int32 x = 0;
                if (Profile.Conditions != null)
                {
                    for (; x < cProfile.MAX_CONDITIONS && x < Profile.Conditions.GetLength(0); x++)
                    {
                        if (Profile.Conditions[x] != null)
                            StringToPacket(Profile.Conditions[x], ref SendBuffer, ref iPacketPosition);
                        else
                            StringToPacket("*", ref SendBuffer, ref iPacketPosition);                        
                    }                                                       
                }
                for (; x < cProfile.MAX_CONDITIONS; x++)
                    StringToPacket("*", ref SendBuffer, ref iPacketPosition);
                                             

                Int16ToPacket(Profile.TimeSchedule_ViewDayType == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(Profile.Calendar_ViewTimeAxis == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);

                Int16ToPacket(Profile.UseExternalTag == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);
                StringToPacket(FixupString(Profile.ExternalTagName), ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(Profile.IgnoreExternalTagInOtherProfiles == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);
                Int16ToPacket(Profile.UseExternalFile == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);                
                
                StringToPacket(FixupString(Profile.ExternalFileName), ref SendBuffer, ref iPacketPosition);
                StringToPacket(FixupString(Profile.ExternalFileText), ref SendBuffer, ref iPacketPosition);

                Int16ToPacket(Profile.UseAutoBlock == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);
                Int32ToPacket(Profile.AutoBlockTresholdEvents, ref SendBuffer, ref iPacketPosition);
                Int32ToPacket(Profile.AutoBlockTresholdTime, ref SendBuffer, ref iPacketPosition);
                Int32ToPacket(Profile.AutoBlockTime, ref SendBuffer, ref iPacketPosition);

                Int16ToPacket(Profile.ScanSpecificSystems == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);

                // The System list becomes one flag per index. Out-of-range values are ignored, and
                // duplicates set the same flag once.
                bool[] arrBools = new bool[cProfile.MAX_SYSTEMTYPES];

                foreach (Int32 iSystem in Profile.System)
                {
                    if (iSystem >= 0 && iSystem < cProfile.MAX_SYSTEMTYPES)
                        arrBools[iSystem] = true;
                }
                for (x = 0; x < cProfile.MAX_SYSTEMTYPES; x++)
                    Int16ToPacket(arrBools[x] == true ? -1 : 0, ref SendBuffer, ref iPacketPosition);

                Int16ToPacket(Profile.OffDutyAlarmBehaviour, ref SendBuffer, ref iPacketPosition);

                DateTimeToPacket(Profile.FileDateTimeStamp, ref SendBuffer, ref iPacketPosition);

                // Schema
                byte[] Schedule = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
                // The schedule block is built in a scratch buffer of MAX_ACTIVEX_PACKET_LENGTH
                // bytes, because its byte length must be written ahead of it in SendBuffer and is
                // known only once the block is complete.
                Int32 iSchedulePosition = 0;
                // The running index counts records treated as in use so far: each of the first
                // seven, plus later ones whose InUse is set. Each record carries the value from
                // before its own increment. With nine entries where entry 7 is in use and entry 8
                // is not, entries 0 to 7 carry 0 to 7, entry 8 carries 8, and every padding record
                // after it also carries 8.
                Int32 iRunningIndex = 0;
            
                // At most nine day entries are taken from the profile. The first seven are flagged
                // in use on the wire whatever their InUse says.
                for (x = 0; x < 9 && x < Profile.DaySchedule.Count; x++)
                {
                    cDaySchedule Item = Profile.DaySchedule[x];

                    Int16ToPacket(((!Item.InUse) && (x >= 7)) ? 0 : -1, ref Schedule, ref iSchedulePosition);
                    Int16ToPacket(Item.Grouped == true ? -1 : 0, ref Schedule, ref iSchedulePosition);
                    Int16ToPacket(Item.Periods.Count, ref Schedule, ref iSchedulePosition);

                    foreach(cOnOff Period in Item.Periods)
                    {
                        // Times are clamped to 0..1440 and swapped if reversed: start 1500 and
                        // stop 60 become 1440 and 60, then swap to 60 and 1440.
                        Int32 start = Period.StartTime < 0 ? 0 : Period.StartTime; // safeguard against incorrect input
                        Int32 stop = Period.StopTime < 0 ? 0 : Period.StopTime; // safeguard against incorrect input

                        start = start > 1440 ? 1440 : start; // safeguard against incorrect input
                        stop = stop > 1440 ? 1440 : stop; // safeguard against incorrect input

                        if (stop < start) // safeguard against incorrect input
                        {
                            Int32 temp = stop;
                            stop = start;
                            start = temp;
                        }

                        Int16ToPacket(start, ref Schedule, ref iSchedulePosition);
                        Int16ToPacket(stop, ref Schedule, ref iSchedulePosition);       
                    }

                    Int16ToPacket(iRunningIndex, ref Schedule, ref iSchedulePosition);

                    if (Item.InUse || (x < 7))
                        iRunningIndex++;                                        
                }

                // Pads the block up to MAX_SPECIALDAYS_INCL_WEEKDAYS records with empty ones, each
                // in use only below index 7, not grouped, with zero periods, plus the running
                // index. A profile with fewer than seven entries therefore still sends seven
                // in-use records.
                for (; x < TcpSocketClient.MAX_SPECIALDAYS_INCL_WEEKDAYS; x++)
                {
                    Int16ToPacket(x < 7 ? -1 : 0, ref Schedule, ref iSchedulePosition);
                    Int16ToPacket(0, ref Schedule, ref iSchedulePosition);
                    Int16ToPacket(0, ref Schedule, ref iSchedulePosition);
                    Int16ToPacket(iRunningIndex, ref Schedule, ref iSchedulePosition);

                    if (x < 7)
                        iRunningIndex++;        
                }

                // UseCalendar is appended inside the schedule block, after the last record, which
                // is where the reader looks for it.
                Int16ToPacket(Profile.UseCalendar == true ? -1 : 0, ref Schedule, ref iSchedulePosition);
            
                // The block length goes out as an Int16 ahead of the copied bytes, so the reader
                // can jump past the block.
                Int16ToPacket(iSchedulePosition, ref SendBuffer, ref iPacketPosition);

                System.Buffer.BlockCopy(Schedule, 0, SendBuffer, iPacketPosition, iSchedulePosition);
                iPacketPosition += iSchedulePosition;
            }
            catch {
                return false; 
            }
            
            return true;
        }
    }

}
