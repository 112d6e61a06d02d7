/*
 * Exposes the server's receivers, profiles, receiver types, SCADA systems, text messages, alarm
 * queuing, alarm event retrieval and server queries as ASMX web methods that relay to the one
 * shared connection held in Global.NimbusConnection. Reads are answered from shared lists in
 * Global, each locked on the list object itself while it is searched or copied. Writes build a
 * byte packet with TCPHelper, appending fields in a fixed order through a running PacketPtr, then
 * wait for a connection attempt and send it, most of them waiting for a response carrying the same
 * command code. Add and clone methods take the new handle by looking the new name up in the shared
 * list after the exchange, so they return -1 unless the list holds that name once the exchange
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;

namespace NimbusWS
{
    /// <summary>
    /// Marks the class as an ASMX service conforming to WS-I Basic Profile 1.1 and keeps it out of
    /// the designer toolbox; each method carrying [WebMethod] becomes a SOAP operation, while the
    /// public FindReceiver and FindProfile, which lack the attribute, are not exposed as
    /// operations.
    /// </summary>
    [WebService(Namespace = "http://www.vendor.example/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class NimbusWS : WebService
    {

        /// <summary>
        /// Input for QueueAlarm. Being a struct it arrives by value and can't be null, which is why
        /// QueueAlarm checks only the EventType range and never tests the argument itself.
        /// </summary>
        public struct cAlarmEvent
        {
            /// <summary>
            /// Accepted only as 0, 1 or 2, the same numbers as cNimbusAlarmEvent.AlarmEventType;
            /// any other value makes QueueAlarm return false without sending.
            /// </summary>
            public int EventType;
            public string Date;
            public string Time;
            public string Tag;
            public string Area;
            public string Category;
            public string Name;
            public string Description;
            public string Status;
            /// <summary>
            /// Written as the last field of the '|'-separated alarm text as a plain decimal number,
            /// with no fix-up applied.
            /// </summary>
            public int SCADASystemHandle;
        }

        // Description of a receiver

        public class cReceiver
        {
            public const int MAX_RECEIVERSETTINGS = 4;
            public string ReceiverName;
            public string BackupReceiver;
            /// <summary>
            /// Searched by GetReceiverByHandle; -1 is what callers pass to FindReceiver to search
            /// by name instead, and what add and clone packets carry for a receiver that has no
            /// handle yet.
            /// </summary>
            public int Handle;
            public bool Enabled;
            public DateTime FileDateTimeStamp;
            public int KeepAliveInterval;
            public int ReceiverTypeHandle;
            public string ReceiverTypeName;
            public string[] Setting;
        }

        // Description of a profile
        public class cProfile
        {
            public const int MAX_CONDITIONS = 6;
            public const int MAX_SYSTEMTYPES = 64;
            public string ProfileName;
            public int Handle;
            public bool Enabled;
            public bool IncludeInactiveAlarms;
            public bool IncludeActiveAlarms;
            public bool IncludeAckedAlarms;
            public bool UseTimeSchedule;
            public string[] ParallellReceivers;
            public cSequentialReceiver[] SequentialReceivers;
            public string[] Conditions;
            public bool TimeSchedule_ViewDayType;
            public bool Calendar_ViewTimeAxis;
            public bool UseExternalTag;
            public string ExternalTagName;
            public bool IgnoreExternalTagInOtherProfiles;
            public bool UseExternalFile;
            public string ExternalFileName;
            public string ExternalFileText;
            public bool UseAutoBlock;
            public int AutoBlockTresholdEvents;
            public int AutoBlockTresholdTime;
            public int AutoBlockTime;
            public bool ScanSpecificSystems;
            public List<int> System;
            public int OffDutyAlarmBehaviour;
            public DateTime FileDateTimeStamp;
            public List<cDaySchedule> DaySchedule;
            public bool UseCalendar;
        }

        // A SCADA system
        public class cSCADASystem
        {
            public string Name;
            public int Handle;
            public string Description;
        }

        // A receiver type
        public class cReceiverType
        {
            public string ReceiverTypeName;
            public int Handle;
            public string Algorithm;
            public int Limit;
            public string SettingFileName;
            public string TemplateFileName;
            public string Country;
        }

        // A profile schedule for one day
        public struct cDaySchedule
        {
            /// <summary>
            /// Being a struct, copying a cDaySchedule copies the Periods reference, so both copies
            /// share one list of periods and a change through either shows in both.
            /// </summary>
            public bool InUse;
            public bool Grouped;
            public List<cOnOff> Periods;
        }

        // On and off times used in a profile schedule
        public struct cOnOff
        {
            public int StartTime;
            public int StopTime;
        }

        // Sequential receiver
        public struct cSequentialReceiver
        {
            public string ReceiverName;
            /// <summary>
            /// Kept alongside the name for each entry of cProfile.SequentialReceivers; as a struct,
            /// each array element holds its own copy of both fields.
            /// </summary>
            public bool RequestConfirmation;
        }

        // An alarm event from a Nimbus server
        public class cNimbusAlarmEvent
        {
            /// <summary>
            /// The numeric values match the EventType codes QueueAlarm accepts, so events sent in
            /// and events read back use the same three states.
            /// </summary>
            public enum AlarmEventType
            {
                InActive = 0,
                Active = 1,
                Acked = 2
            }
            /// <summary>
            /// GetNimbusAlarmEvents returns only events whose index is strictly greater than the
            /// index the caller passes in.
            /// </summary>
            public int EventIndex;
            public AlarmEventType alarmEventType;
            public int EventId;
            public DateTime TimeStampFromPC;
            public DateTime TimeStampFromSCADA;
            public DateTime TimeToSend;
            public int System;
            public string Tag;
            public string Area;
            public string Category;
            public string Name;
            public string Description;
            public string Status;
        }


        // ======================================================
        // Web methods
        // ======================================================

        // Check connection to the Nimbus Server
        [WebMethod]
        public bool IsConnectedToNimbusServer()
        {
            // Answers from the connection's current state without waiting for a connection
            // attempt, unlike the methods that send packets.
            return Global.NimbusConnection.IsConnectedAndFine();
        }

        // Get the event log
        [WebMethod]
        public List<string> GetEventLog()
        {
            // Locks the shared log list and returns a copy, so the caller's list stays unchanged
            // while the shared one changes later.
            lock (Global.EventLogger)
            {
                return new List<string>(Global.EventLogger);
            }
        }

        // ------ Receiver ---------

        // (Re)Load receivers from Nimbus
        [WebMethod]
        public int LoadReceivers()
        {
            // Request-all commands carry no payload, so an empty array and a length of 0 are sent.
            byte[] Data = new byte[0];

            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // The same command code is passed as the expected response. The count is read only
                // after a successful exchange, so -1 marks a failure while 0 is a successful load
                // of an empty list.
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL, Data, 0, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL))
                {
                    return Global.Receivers.Count;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        // Get receiver count
        [WebMethod]
        public int GetReceiverCount()
        {
            // Returns -1 while the connection is not fine even if the list still holds entries
            // from an earlier load.
            if (Global.NimbusConnection.IsConnectedAndFine())
            {
                return Global.Receivers.Count;
            }
            else
            {
                return -1;
            }
        }
        
        // Get receiver using index
        [WebMethod]
        public cReceiver GetReceiverByIndex(int Index)
        {
            cReceiver Receiver = null;
            lock (Global.Receivers)
            {
                // An index outside 0..Count-1 gives null instead of throwing; with 3 receivers,
                // indexes 3 and -1 both return null.
                if (Index >= 0 && Index < Global.Receivers.Count)
                {
                    // The shared object itself is returned, not a copy; the lock covers only the
                    // bounds check and the fetch.
                    Receiver = Global.Receivers[Index];
                }
            }
            return Receiver;
        }

        // Get receiver using handle
        [WebMethod]
        public cReceiver GetReceiverByHandle(int Handle)
        {
            cReceiver Receiver = null;
            lock (Global.Receivers)
            {
                try
                {
                    // Find returns null when no handle matches, so the catch only covers an
                    // exception raised inside the search, such as from a null entry, and turns it
                    // into null as well.
                    Receiver = Global.Receivers.Find(x => x.Handle == Handle);
                }
                catch { /* Not found */ }
            }
            return Receiver;
        }

        // Get receiver using name
        [WebMethod]
        public cReceiver GetReceiverByName(string ReceiverName)
        {
            cReceiver Receiver = null;
            lock (Global.Receivers)
            {
                try
                {
                    // Names are compared ignoring case, so "Pager" and "PAGER" find the same
                    // receiver. An entry whose name is null makes the predicate throw inside Find,
                    // and the catch turns that into a null result.
                    Receiver = Global.Receivers.Find(x => x.ReceiverName.Equals(ReceiverName, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* Not found */ }
            }
            
            return Receiver;
        }

        // Get all receivers
        [WebMethod]
        public List<cReceiver> GetAllReceivers()
        {
            lock (Global.Receivers)
            {
                // Only the list is new; it holds the same receiver objects as the shared list, so
                // later adds or removals in the shared list don't change the returned one.
                return new List<cReceiver>(Global.Receivers);
            }
        }


        // Find receiver by handle or name
        public cReceiver FindReceiver(int Handle, string ReceiverName)
        {
            // Handle -1 switches to a name search; any other value, including 0 or another
            // negative number, searches by handle alone and ignores the name.
            if (Handle == -1)
            {   // (-1 = Reject the search by handle)
                // An empty name gives null without searching. A null name is not equal to "" and
                // goes on to GetReceiverByName, which also returns null since no stored name
                // equals null.
                if (ReceiverName != "")
                {
                    return GetReceiverByName(ReceiverName);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return GetReceiverByHandle(Handle);
            }
        }

        // Enable or disable a receiver
        [WebMethod]
        public bool EnableOrDisableReceiver(int Handle, string ReceiverName, bool EnableReceiver)
        {
            // Packets are allocated at the protocol maximum; PacketPtr advances past each field
            // written and is passed as the length to send.
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            // With Handle -1 the receiver is looked up by name; a null result skips the send and
            // returns false.
            cReceiver Receiver = FindReceiver(Handle, ReceiverName);
            if (Receiver != null)
            {
                // Reciever definition found
                // Build command packet with existing handle+name and specify enable/disable
                TCPHelper.Int32ToPacket(Receiver.Handle, ref Packet, ref PacketPtr);
                // Handle and name come from the found entry, so a lookup by name still sends the
                // receiver's stored handle and its stored spelling of the name.
                TCPHelper.StringToPacket(Receiver.ReceiverName, ref Packet, ref PacketPtr);
                // The flag is written as a 16-bit value: -1 to enable, 0 to disable.
                TCPHelper.Int16ToPacket((EnableReceiver ? -1 : 0), ref Packet, ref PacketPtr);
                // ... and send to Nimbus
                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    // bResult becomes true only if SendToNimbusAndWaitForResponse returns true; a
                    // failed connection attempt or exchange leaves it false.
                    if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE))
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        // Add a receiver, returns the new handle or -1 = failed
        [WebMethod]
        public int AddReceiver(cReceiver Receiver)
        {
            // Returns -1 for a null receiver, a name already in the list (ignoring case), a failed
            // packing, a failed connection attempt or exchange, or a name still absent from the
            // list afterwards.
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            int hReceiver = -1;
            if (Receiver != null)
            {
                // A receiver definition exists
                if (GetReceiverByName(Receiver.ReceiverName) == null)
                {
                    // Not already in the list... the insert the 'new' hadle and name
                    TCPHelper.Int32ToPacket(-1, ref Packet, ref PacketPtr);
                    // The -1 written before the name is the same handle passed to
                    // CompressReceiverToString, so header and packed body agree that the receiver
                    // has no handle yet.
                    TCPHelper.StringToPacket(Receiver.ReceiverName, ref Packet, ref PacketPtr);
                    // ... and add the rest
                    if (TCPHelper.CompressReceiverToString(Receiver, -1, Receiver.ReceiverName, ref Packet, ref PacketPtr))
                    {
                        // .. and send to Nimbus
                        if (Global.NimbusConnection.WaitForConnectionAttempt())
                        {
                            // Adds use the same update command as UpdateReceiver; the packets
                            // differ only in carrying handle -1 instead of an existing handle.
                            if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE))
                            {
                                // Lookup the new receiver in the list
                                cReceiver r = GetReceiverByName(Receiver.ReceiverName);
                                if (r != null)
                                {
                                    // The handle is read from the list entry, not from the
                                    // response, so it stays -1 if the name is not in the list when
                                    // the exchange returns.
                                    hReceiver = r.Handle;
                                }
                            }
                        }
                    }
                }
            }
            return hReceiver;
        }

        // Update an existing receiver
        [WebMethod]
        public bool UpdateReceiver(cReceiver Receiver)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            // The lookup only decides whether to send; the packet then carries the caller's own
            // handle and name, not those of the entry found. With Handle -1 the lookup goes by
            // name and -1 is written as the handle.
            if (FindReceiver(Receiver.Handle, Receiver.ReceiverName) != null)
            {
                // Receiver definition found, build command packet
                TCPHelper.Int32ToPacket(Receiver.Handle, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Receiver.ReceiverName, ref Packet, ref PacketPtr);
                // A false result from CompressReceiverToString stops here before any connection
                // attempt, leaving bResult false.
                if (TCPHelper.CompressReceiverToString(Receiver, Receiver.Handle, Receiver.ReceiverName, ref Packet, ref PacketPtr))
                {
                    if (Global.NimbusConnection.WaitForConnectionAttempt())
                    {
                        if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE))
                        {
                            bResult = true;
                        }
                    }
                }
            }
            return bResult;
        }

        // Delete a receiver
        [WebMethod]
        public bool DeleteReceiver(int Handle, string ReceiverName)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            // As in EnableOrDisableReceiver, the packet holds only the found entry's handle and
            // name.
            cReceiver Receiver = FindReceiver(Handle, ReceiverName);
            if (Receiver != null)
            {
                // Reciever definition found
                // Build command packet with existing handle+name
                TCPHelper.Int32ToPacket(Receiver.Handle, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Receiver.ReceiverName, ref Packet, ref PacketPtr);

                // ... and send to Nimbus
                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    // True reflects only the exchange; this method does not remove anything from
                    // Global.Receivers itself.
                    if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_DELETE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_DELETE))
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        // Clone a receiver, returns the new handle or -1 = failed
        [WebMethod]
        public int CloneReceiver(int Handle, string ReceiverName, string NewReceiverName)
        {
            // Returns -1 if the source is not found, the new name is empty or already in the list
            // (ignoring case), packing or sending fails, or the new name is absent from the list
            // afterwards.
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            int hReceiver = -1;

            cReceiver Receiver = FindReceiver(Handle, ReceiverName);
            if (Receiver != null)
            {
                if ((NewReceiverName.Length > 0))
                {
                    if (GetReceiverByName(NewReceiverName) == null)
                    {
                        // Not already in the list... the insert the 'new' hadle and name
                        TCPHelper.Int32ToPacket(-1, ref Packet, ref PacketPtr);
                        // The body is packed from the source receiver's settings but with handle
                        // -1 and the new name, giving the same packet shape as AddReceiver's.
                        TCPHelper.StringToPacket(NewReceiverName, ref Packet, ref PacketPtr);
                        // ... and add the rest
                        if (TCPHelper.CompressReceiverToString(Receiver, -1, NewReceiverName, ref Packet, ref PacketPtr))
                        {
                            // .. and send to Nimbus
                            if (Global.NimbusConnection.WaitForConnectionAttempt())
                            {
                                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE))
                                {
                                    // Lookup the new receiver in the list
                                    cReceiver r = GetReceiverByName(NewReceiverName);
                                    if (r != null)
                                    {
                                        // As in AddReceiver, the handle is taken from the list
                                        // entry under the new name rather than from the response.
                                        hReceiver = r.Handle;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return hReceiver;
        }



        // ------ Profile ---------

        // (Re) Load profiles from Nimbus file
        [WebMethod]
        public int LoadProfiles()
        {
            byte[] Data = new byte[0];

            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // Same pattern as LoadReceivers: empty payload, same command as expected response,
                // and Global.Profiles.Count read only after success.
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_REQUEST_ALL, Data, 0, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_REQUEST_ALL))
                {
                    return Global.Profiles.Count;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        // Get profile count
        [WebMethod]
        public int GetProfileCount()
        {
            // -1 while the connection is not fine; 0 is a valid count of an empty list.
            if (Global.NimbusConnection.IsConnectedAndFine())
            {
                return Global.Profiles.Count;
            }
            else
            {
                return -1;
            }
        }
        // Get profile using index
        [WebMethod]
        public cProfile GetProfileByIndex(int Index)
        {
            cProfile Profile = null;
            lock (Global.Profiles)
            {
                // Out-of-range indexes return null; an in-range index returns the shared profile
                // object itself.
                if (Index >= 0 && Index < Global.Profiles.Count)
                {
                    Profile = Global.Profiles[Index];
                }
            }
            return Profile;
        }

        // Get profile using handle
        [WebMethod]
        public cProfile GetProfileByHandle(int Handle)
        {
            cProfile Profile = null;
            lock (Global.Profiles)
            {
                try
                {
                    // The catch turns an exception raised inside the search into a null result,
                    // the same as no match.
                    Profile = Global.Profiles.Find(x => x.Handle == Handle);
                }
                catch { /* Not found */ }
            }
            return Profile;
        }

        // Get profile using name
        [WebMethod]
        public cProfile GetProfileByName(string ProfileName)
        {
            cProfile Profile = null;
            lock (Global.Profiles)
            {
                try
                {
                    // Case-insensitive; a profile whose name is null makes the predicate throw,
                    // which the catch turns into null.
                    Profile = Global.Profiles.Find(x => x.ProfileName.Equals(ProfileName, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* Not found */ }
            }
            return Profile;
        }

        // Get all profiles
        [WebMethod]
        public List<cProfile> GetAllProfiles()
        {
            lock (Global.Profiles)
            {
                // A new list holding the same profile objects, so its membership is fixed at the
                // time of the call.
                return new List<cProfile>(Global.Profiles);
            }
        }
        // Find profile by handle or name
        public cProfile FindProfile(int Handle, string ProfileName)
        {
            // Handle -1 searches by name, an empty name gives null, and any other handle ignores
            // the name.
            if (Handle == -1)
            {   // (-1 = Reject the search by handle)
                if (ProfileName != "")
                {
                    return GetProfileByName(ProfileName);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return GetProfileByHandle(Handle);
            }
        }

        // Enable or disable a profile
        [WebMethod]
        public bool EnableOrDisableProfile(int Handle, string ProfileName, bool EnableProfile)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            cProfile Profile = FindProfile(Handle, ProfileName);
            if (Profile != null)
            {
                
                // Same packet as EnableOrDisableReceiver: the found profile's handle and name,
                // then a 16-bit -1 to enable or 0 to disable.
                TCPHelper.Int32ToPacket(Profile.Handle, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Profile.ProfileName, ref Packet, ref PacketPtr);
                TCPHelper.Int16ToPacket((EnableProfile ? -1 : 0), ref Packet, ref PacketPtr);

                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE))
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        // Add a profile, returns the new handle or -1 = failed
        [WebMethod]
        public int AddProfile(cProfile Profile)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            int hProfile = -1;
            // Returns -1 for a null profile, a name already in the list (ignoring case), failed
            // packing or sending, or a name absent from the list afterwards.
            if (Profile != null)
            {
                // A profile definition exists
                if (GetProfileByName(Profile.ProfileName) == null)
                {
                    // Not already in the list... the insert the 'new' hadle and name
                    TCPHelper.Int32ToPacket(-1, ref Packet, ref PacketPtr);
                    // Handle -1 and the name, then CompressProfileToString with the same -1, as in
                    // AddReceiver.
                    TCPHelper.StringToPacket(Profile.ProfileName, ref Packet, ref PacketPtr);
                    // ... and add the rest
                    if (TCPHelper.CompressProfileToString(Profile, -1, Profile.ProfileName, ref Packet, ref PacketPtr))
                    {
                        // .. and send to Nimbus
                        if (Global.NimbusConnection.WaitForConnectionAttempt())
                        {
                            if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE))
                            {
                                // Lookup the new profile in the list
                                cProfile p = GetProfileByName(Profile.ProfileName);
                                if (p != null)
                                {
                                    // The new handle is read from the list entry found by name,
                                    // not from the response.
                                    hProfile = p.Handle;
                                }
                            }
                        }
                    }
                }
            }
            return hProfile;
        }

        // Update an existing profile
        [WebMethod]
        public bool UpdateProfile(cProfile Profile)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            // The lookup only gates the send; the packet carries the caller's handle and name, and
            // with Handle -1 the lookup goes by name while -1 is written as the handle.
            if (FindProfile(Profile.Handle, Profile.ProfileName) != null)
            {   // Profile definition found
                // ... build command packet
                TCPHelper.Int32ToPacket(Profile.Handle, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Profile.ProfileName, ref Packet, ref PacketPtr);
                if (TCPHelper.CompressProfileToString(Profile, Profile.Handle, Profile.ProfileName, ref Packet, ref PacketPtr))
                {
                    if (Global.NimbusConnection.WaitForConnectionAttempt())
                    {
                        if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE))
                        {
                            bResult = true;
                        }
                    }
                }
            }
            return bResult;
        }

        // Delete a profile
        [WebMethod]
        public bool DeleteProfile(int Handle, string ProfileName)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            cProfile Profile = FindProfile(Handle, ProfileName);
            if (Profile != null)
            {
                
                // Only the found profile's handle and name are sent; the shared list is not
                // changed here.
                TCPHelper.Int32ToPacket(Profile.Handle, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Profile.ProfileName, ref Packet, ref PacketPtr);

                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_DELETE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_DELETE))
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        // Clone a profile, returns the new handle or -1 = failed
        [WebMethod]
        public int CloneProfile(int Handle, string ProfileName, string NewProfileName)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            int hProfile = -1;

            cProfile Profile = FindProfile(Handle, ProfileName);
            if (Profile != null)
            {
                // The new name must be non-empty and unused (ignoring case); the source profile's
                // data is packed under handle -1 and the new name.
                if ((NewProfileName.Length > 0))
                {
                    if (GetProfileByName(NewProfileName) == null)
                    {
                        // Not already in the list... the insert the 'new' hadle and name
                        TCPHelper.Int32ToPacket(-1, ref Packet, ref PacketPtr);
                        TCPHelper.StringToPacket(NewProfileName, ref Packet, ref PacketPtr);
                        // ... and add the rest
                        if (TCPHelper.CompressProfileToString(Profile, -1, NewProfileName, ref Packet, ref PacketPtr))
                        {
                            // .. and send to Nimbus
                            if (Global.NimbusConnection.WaitForConnectionAttempt())
                            {
                                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE))
                                {
                                    // Lookup the new profile in the list
                                    cProfile p = GetProfileByName(NewProfileName);
                                    if (p != null)
                                    {
                                        // -1 stays the result if the new name is not in the list
                                        // when the exchange returns.
                                        hProfile = p.Handle;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return hProfile;
        }

        // ------ Receiver Type ---------

        // (Re) Load receiver types from Nimbus file
        [WebMethod]
        public int LoadReceiverTypes()
        {
            byte[] Data = new byte[0];

            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // Receiver types only have load and lookup methods in this class; nothing here
                // adds, changes or deletes them.
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL, Data, 0, TcpSocketClient.NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL))
                {
                    return Global.ReceiverTypes.Count;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        // Get receiver type count
        [WebMethod]
        public int GetReceiverTypeCount()
        {
            // -1 while the connection is not fine, otherwise the current count of the shared list.
            if (Global.NimbusConnection.IsConnectedAndFine())
            {
                return Global.ReceiverTypes.Count;
            }
            else
            {
                return -1;
            }
        }

        // Get receiver type using index
        [WebMethod]
        public cReceiverType GetReceiverTypeByIndex(int Index)
        {
            cReceiverType ReceiverType = null;
            lock (Global.ReceiverTypes)
            {
                // An index outside 0..Count-1 returns null; a valid one returns the shared object
                // itself.
                if (Index >= 0 && Index < Global.ReceiverTypes.Count)
                {
                    ReceiverType = Global.ReceiverTypes[Index];
                }
            }
            return ReceiverType;
        }

        // Get receiver type using handle
        [WebMethod]
        public cReceiverType GetReceiverTypeByHandle(int Handle)
        {
            cReceiverType ReceiverType = null;
            lock (Global.ReceiverTypes)
            {
                try
                {
                    ReceiverType = Global.ReceiverTypes.Find(x => x.Handle == Handle);
                }
                catch { /* Not found */ }
            }
            return ReceiverType;
        }

        // Get receiver type using name
        [WebMethod]
        public cReceiverType GetReceiverTypeByName(string ReceiverTypeName)
        {
            cReceiverType ReceiverType = null;
            lock (Global.ReceiverTypes)
            {
                try
                {
                    // Names are compared ignoring case; an exception raised inside the search is
                    // turned into null by the catch.
                    ReceiverType = Global.ReceiverTypes.Find(x => x.ReceiverTypeName.Equals(ReceiverTypeName, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* Not found */ }
            }
            
            return ReceiverType;
        }

        // Get all receiver types
        [WebMethod]
        public List<cReceiverType> GetAllReceiverTypes()
        {
            lock (Global.ReceiverTypes)
            {
                // A new list holding the same receiver type objects.
                return new List<cReceiverType>(Global.ReceiverTypes);
            }
        }

        // ------ SCADA ---------

        // (Re) Load SCADA systems from Nimbus file
        [WebMethod]
        public int LoadSCADASystems()
        {
            byte[] Data = new byte[0];

            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // Same load pattern as the other lists, reading Global.SCADASystems.Count after a
                // successful exchange.
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL, Data, 0, TcpSocketClient.NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL))
                {
                    return Global.SCADASystems.Count;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        // Get SCADA system count
        [WebMethod]
        public int GetSCADASystemCount()
        {
            if (Global.NimbusConnection.IsConnectedAndFine())
            {
                return Global.SCADASystems.Count;
            }
            else
            {
                return -1;
            }
        }

        // Get SCADA System using index
        [WebMethod]
        public cSCADASystem GetSCADASystemByIndex(int Index)
        {
            cSCADASystem SCADASystem = null;
            lock (Global.SCADASystems)
            {
                // Out-of-range indexes return null instead of throwing.
                if (Index >= 0 && Index < Global.SCADASystems.Count)
                {
                    SCADASystem = Global.SCADASystems[Index];
                }
            }
            return SCADASystem;
        }

        // Get SCADA System using handle
        [WebMethod]
        public cSCADASystem GetSCADASystemByHandle(int Handle)
        {
            cSCADASystem SCADASystem = null;
            lock (Global.SCADASystems)
            {
                try
                {
                    // SCADA systems can be found by index or handle only; no name lookup is
                    // offered.
                    SCADASystem = Global.SCADASystems.Find(x => x.Handle == Handle);
                }
                catch { /* Not found */ }
            }
            return SCADASystem;
        }

        // Get all SCADA Systems
        [WebMethod]
        public List<cSCADASystem> GetAllSCADASystems()
        {
            lock (Global.SCADASystems)
            {
                return new List<cSCADASystem>(Global.SCADASystems);
            }
        }


        // ------ Message ---------

        // Send message
        // Return values:
        // -1 = failed to lookup receiver or to send to the Nimbus server
        // otherwise the message handle returned by the Nimbus server
        [WebMethod]
        public int SendMessage(int ReceiverHandle, string ReceiverName, string Message, int DestinationServer)
        {
            // Returns -1 when the receiver is not found, the connection attempt or exchange fails,
            // or the exchange succeeds without MessageHandle being set.
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            int Result = -1;

            cReceiver Receiver = FindReceiver(ReceiverHandle, ReceiverName);
            if (Receiver != null)
            {
                // Message text
                TCPHelper.StringToPacket(Message, ref Packet, ref PacketPtr);
                // Number of receivers
                TCPHelper.Int16ToPacket(1, ref Packet, ref PacketPtr);
                // Destination server
                TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
                // Receiver settings
                TCPHelper.Int32ToPacket(Receiver.Handle, ref Packet, ref PacketPtr);
                // The packet holds the message text, a 16-bit receiver count fixed at 1, the
                // destination server, then that one receiver's handle and name, taken from the
                // found entry so a name lookup still sends the stored handle.
                TCPHelper.StringToPacket(Receiver.ReceiverName, ref Packet, ref PacketPtr);

                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    // The handle is shared by all callers, so its reset, the exchange and its read
                    // take the lock that SendToNimbusAndWaitForResponse holds for each exchange.
                    lock (Global.NimbusConnection)
                    {
                        // Resetting before the exchange keeps a handle left over from an earlier
                        // message from being returned for this one.
                        Global.MessageHandle = -1;
                        if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE))
                        {
                            Result = Global.MessageHandle;
                        }
                    }
                }
            }
            return Result;
        }


        // ------ Alarm queuing ---------

        // Send a SCADA event directly to the Nimbus for evaluation and profile wash and message sending
        // Return true if the event was successfully sent to the Nimbus, false if not
        [WebMethod]
        public bool QueueAlarm(cAlarmEvent AlarmEvent, int DestinationServer)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;

            // Only event types 0 to 2 are accepted; anything else returns false with nothing sent.
            if ((AlarmEvent.EventType >= 0 && AlarmEvent.EventType <= 2))
            {
                // Add command identification: 'TA:' = alarm state event
                string str = "TA:";
                // Add Event type: 0 = inactive; 1 = active; 2 = acked
                str = str + AlarmEvent.EventType.ToString() + "|";
                // Add Event time and date
                str = str + TCPHelper.FixupString(AlarmEvent.Date) + "|";
                // Date and Time are fixed up but keep any '|', while each text field below has '|'
                // replaced by '_' so it can't add fields to the '|'-separated record; a tag "A|B"
                // is sent as "A_B". With EventType 1 and SCADASystemHandle 3 the text starts
                // "TA:1|" and ends "|3|".
                str = str + TCPHelper.FixupString(AlarmEvent.Time) + "|";
                // Add Alarm tag
                str = str + TCPHelper.FixupString(AlarmEvent.Tag).Replace('|', '_') + "|";
                // Add Alarm Area Name
                str = str + TCPHelper.FixupString(AlarmEvent.Area).Replace('|', '_') + "|";
                // Add Alarm Category Name
                str = str + TCPHelper.FixupString(AlarmEvent.Category).Replace('|', '_') + "|";
                // Add Alarm name
                str = str + TCPHelper.FixupString(AlarmEvent.Name).Replace('|', '_') + "|";
                // Add Alarm description
                str = str + TCPHelper.FixupString(AlarmEvent.Description).Replace('|', '_') + "|";
                // Add Alarm status text
                str = str + TCPHelper.FixupString(AlarmEvent.Status).Replace('|', '_') + "|";
                // Add SCADA system handle
                str = str + (AlarmEvent.SCADASystemHandle.ToString()) + "|";
                // Append to packet
                TCPHelper.StringToPacket(str, ref Packet, ref PacketPtr);
                // Add the destination server
                TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
                // Send to Nimbus
                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    // SendToNimbus does not wait for a reply, so true reflects only the send,
                    // unlike the methods that use SendToNimbusAndWaitForResponse.
                    if (Global.NimbusConnection.SendToNimbus(TcpSocketClient.NETWORK_ACTIVEX_SUBMIT_COMMANDENTRY, Packet, PacketPtr))
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        // Send "Abort all" command to a Nimbus server, return true is packet sent OK
        [WebMethod]
        public bool AbortAll(string UserName, int DestinationServer)
        {
            // Builds "AA:" followed directly by the fixed-up user name, with no separator or
            // trailing '|' unlike the alarm record, then the destination server, and sends it with
            // the same command-entry code and no wait for a reply.
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool bResult = false;
            // Add command identification: 'AA:' = Abort all
            string str = "AA:";
            // Add user name
            str += TCPHelper.FixupString(UserName);
            // Append to packet
            TCPHelper.StringToPacket(str, ref Packet, ref PacketPtr);
            // Add the destination server
            TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
            // Send to Nimbus
            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                if (Global.NimbusConnection.SendToNimbus(TcpSocketClient.NETWORK_ACTIVEX_SUBMIT_COMMANDENTRY, Packet, PacketPtr))
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        // Enable or disable the subscription for alarm events from the Nimbus server
        // This is performed by sending command NIM-250 towards the Nimbus server
        // The subscription setting is also stored at the connection
        [WebMethod]
        public bool SubscribeForNimbusAlarmEvents(bool Enable)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;
            bool Result = false;
            // A 16-bit -1 subscribes and 0 unsubscribes, the same encoding as the enable and
            // disable commands.
            TCPHelper.Int16ToPacket(Enable ? -1 : 0, ref Packet, ref PacketPtr);
            // The flag is stored on the connection before the connection attempt, so it is kept
            // even when this method then returns false.
            Global.NimbusConnection.SubscribeForAlarmEvents = Enable;
            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                if (Global.NimbusConnection.SendToNimbus(TcpSocketClient.NETWORK_ACTIVEX_ALARM_EVENT_SUBSCRIBE_OR_UNSUBSCRIBE, Packet, PacketPtr))
                {
                    Result = true;
                }
            }
            return Result;
        }

        // Find the last alarm event index
        [WebMethod]
        public int GetLastNimbusAlarmEventIndex()
        {
            int Index;
            // Reads the index under the event list's lock, the same lock GetNimbusAlarmEvents
            // holds while it filters events and reads the index.
            lock (Global.NimbusAlarmEvents)
            {
                Index = Global.LastEventIndex;
            }
            return Index;
        }

        // Find all alarm events after an alarm event index and return a list of all those events
        [WebMethod]
        public List<cNimbusAlarmEvent> GetNimbusAlarmEvents(ref int LastEventIndex)
        {
            List<cNimbusAlarmEvent> AlarmEvents;
            // C# lambdas can't capture a ref parameter, so the caller's value is copied to a local
            // for the FindAll predicate.
            int iLastEventIndex = LastEventIndex;
            lock (Global.NimbusAlarmEvents)
            {
                // Returns events whose index is strictly greater than the caller's; with stored
                // indexes 9, 11 and 12 and a caller value of 10, events 11 and 12 come back.
                AlarmEvents = new List<cNimbusAlarmEvent>(Global.NimbusAlarmEvents.FindAll(p => p.EventIndex > iLastEventIndex));
                // The caller's index is replaced with Global.LastEventIndex inside the same lock,
                // so passing it back next time skips every event whose index is at most that
                // value; over SOAP the updated ref value is returned with the response.
                LastEventIndex = Global.LastEventIndex;
            }
            return AlarmEvents;
        }


        // ======================================================
        // Server property/access methods
        // ======================================================

        // Get an ini parameter from the Nimbus server
        [WebMethod]
        public string GetIniParameter(string Section, string Parameter, string Default, int DestinationServer)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;

            // Returns null if the connection attempt or exchange fails or the stored reply is for
            // a different section or parameter; the Default argument is only sent to the server
            // and is not returned by this method.
            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // Build packet
                TCPHelper.StringToPacket(Section, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Parameter, ref Packet, ref PacketPtr);
                TCPHelper.StringToPacket(Default, ref Packet, ref PacketPtr);
                TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE))
                {
                    // The reply is read from shared Global fields, so it is accepted only when the
                    // stored section and parameter names match this request, ignoring case.
                    if (Section.Equals(Global.IniParameterSection, StringComparison.OrdinalIgnoreCase) && Parameter.Equals(Global.IniParameterObject, StringComparison.OrdinalIgnoreCase))
                    {
                        return Global.IniParameterValue;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        // Get if an application is running using index, return true or false
        // If the application index do not exist on the remote server the false is returned
        [WebMethod]
        public bool GetRunningApp(int ApplicationIndex, int DestinationServer)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;

            // The index is checked against the shared array before sending; with 8 entries the
            // upper bound is 7, so index 8 returns false without contacting the server.
            if (ApplicationIndex >= 0 && ApplicationIndex <= Global.RunningApps.GetUpperBound(0))
            {
                if (Global.NimbusConnection.WaitForConnectionAttempt())
                {
                    // Build packet
                    TCPHelper.Int32ToPacket(ApplicationIndex, ref Packet, ref PacketPtr);
                    TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
                    if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_GETRUNNINGAPPS, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_GETRUNNINGAPPS))
                    {
                        // The answer is read from the shared array after the exchange; a failed
                        // connection attempt or exchange returns false, the same as a stopped
                        // application.
                        return Global.RunningApps[ApplicationIndex];
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        // Get if all applications is running, return a list with true or false for each application
        [WebMethod]
        public bool[] GetRunningApps(int DestinationServer)
        {
            byte[] Packet = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH];
            int PacketPtr = 0;

            if (Global.NimbusConnection.WaitForConnectionAttempt())
            {
                // Build packet
                TCPHelper.Int32ToPacket(-1, ref Packet, ref PacketPtr);
                TCPHelper.Int32ToPacket(DestinationServer, ref Packet, ref PacketPtr);
                if (Global.NimbusConnection.SendToNimbusAndWaitForResponse(TcpSocketClient.NETWORK_ACTIVEX_GETRUNNINGAPPS, Packet, PacketPtr, TcpSocketClient.NETWORK_ACTIVEX_GETRUNNINGAPPS))
                {
                    return Global.RunningApps;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        // Convert a date string 'yyyy-MM-dd HH:mm:ss' to a DateTime variable
        private DateTime ParseDateTime(string sDateTime)
        {
            DateTime DT;
            // Empty input returns DateTime.MinValue without parsing; a null string is not equal to
            // "" and reaches ParseExact, whose exception is caught and also gives MinValue.
            if (sDateTime != "")
            {
                try
                {
                    IFormatProvider provider = new System.Globalization.CultureInfo("en-US", true);
                    // Parsing is exact with a fixed en-US culture, so input with a single-digit
                    // month or without the seconds part fails and returns DateTime.MinValue, which
                    // serves as the value for a missing or unreadable time.
                    DT = DateTime.ParseExact(sDateTime, "yyyy-MM-dd HH:mm:ss", provider);
                }
                catch
                {
                    DT = DateTime.MinValue;
                }
            }
            else
            {
                DT = DateTime.MinValue;
            }
            return DT;
        }



    }
}
