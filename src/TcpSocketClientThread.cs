/*
 * Keeps a TCP connection to a Nimbus Alarm Server on a background thread, reconnecting whenever it
 * drops, and mirrors the server's receivers, profiles, receiver types, SCADA systems, running-app
 * flags and alarm events into the shared `Global` collections. `RunThread` is the thread body: it
 * races connects to a primary and an optional secondary server, reads the socket into a growing
 * buffer and cuts it into frames. Each frame is a type byte followed by a payload length, and each
 * complete frame goes to `ReceivedPacket` for decoding. Other threads send frames through
 * `SendPacket`, which is serialized by locking this object. `SendPacketAndWaitForResponse` blocks
 * a caller until the reader thread has processed a frame of the expected type.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using static NimbusWS.NimbusWS;

namespace NimbusWS
{
    /// <summary>
    /// Owns one connection's socket, stream and receive buffer. It runs a reader loop and can be
    /// called from other threads to send frames.
    /// </summary>
    class TcpSocketClientThread
    {
        /// <summary>
        /// Owner that supplies server addresses, timeouts and run/stop flags, and receives the
        /// connection and protocol status flags.
        /// </summary>
        public TcpSocketClient SocketClient;
        /// <summary>
        /// Receive buffer for frames still being assembled. Only the first `inBufferLength` bytes
        /// are valid, and the array is resized as data arrives.
        /// </summary>
        private byte[] inBuffer = new byte[0];
        /// <summary>
        /// Count of valid bytes at the start of `inBuffer`. It is set to zero on each new
        /// connection, so partial data from a dropped link is discarded.
        /// </summary>
        private Int32 inBufferLength;
        /// <summary>
        /// Socket and stream of the current connection. Both are null while disconnected, and
        /// `SendPacket` checks the stream for null before writing.
        /// </summary>
        public TcpClient tcpClient;
        public NetworkStream networkStream;
        /// <summary>
        /// Client-side IP reported by whichever connect attempt succeeded. Used in the connect log
        /// message.
        /// </summary>
        public string sClientIP;

        /// <summary>
        /// Signalled by the reader thread when a frame of type `iResponsePacketTypeToWaitFor` has
        /// been processed. Auto-reset, so one `WaitOne` consumes one signal.
        /// </summary>
        public AutoResetEvent waitForResponsePacket = new AutoResetEvent(false);
        /// <summary>
        /// Packet type a caller is waiting for, or -1 when nobody waits. It is a single field, so
        /// only one outstanding wait is tracked at a time.
        /// </summary>
        public int iResponsePacketTypeToWaitFor = -1;

		/// <summary>
		/// Set to code page IBM437 on each connect; if `GetEncoding` throws, it keeps its previous
		/// value, which is null before the first success.
		/// </summary>
		public Encoding encoding;

        /// <summary>
        /// Only stores the owner; sockets are created later by `RunThread`.
        /// </summary>
        public TcpSocketClientThread(TcpSocketClient tssSocketClient)
        {
            SocketClient = tssSocketClient;
        }

        /// <summary>
        /// Returns true only if the send succeeded and a frame of `iResponsePacketType` arrived
        /// within `SocketClient.RequestTimeout`. Because the reader signals after `ReceivedPacket`
        /// has run, the decoded data is already in `Global` when this returns true.
        /// </summary>
        public bool SendPacketAndWaitForResponse(int iPacketType, byte[] pPacket, int iPacketLength, int iResponsePacketType)
        {
            bool bReturn = false;
            
            // Set before sending and reset so that a fast reply arriving right after the write is
            // still matched. `Reset` also clears a stale signal left by an earlier reply of the
            // same type.
            iResponsePacketTypeToWaitFor = iResponsePacketType;
            waitForResponsePacket.Reset();

            if (SendPacket(iPacketType, pPacket, iPacketLength))
            {
                // Only waits if the write succeeded; a failed send returns false at once without
                // waiting.
                if (waitForResponsePacket.WaitOne(SocketClient.RequestTimeout))
                {
                    bReturn = true;
                }
            }

            // Cleared on every path, including timeout, so a late reply of this type no longer
            // signals the event.
            iResponsePacketTypeToWaitFor = -1;

            Debug.WriteLine(DateTime.Now.ToString() + " SendPacketAndWaitForResponse (" + bReturn.ToString() + "): iPacketType = " + iPacketType.ToString() + ", iPacketLength = " + iPacketLength.ToString() + ", iResponsePacketType = " + iResponsePacketType.ToString());

            return bReturn;
        }

        /// <summary>
        /// Builds one frame from a header and the payload and writes it in one call. Returns false
        /// when not connected or when the write throws.
        /// </summary>
        public bool SendPacket(int iPacketType, byte[] pPacket, int iPacketLength)
        {
            bool bReturn = false;
            byte[] pData;
            int p;

            // Locking this object keeps frames from concurrent senders, including the reader
            // thread replying from `ReceivedPacket`, from interleaving on the stream.
            lock (this)
            {
                if (networkStream != null)
                {
                    try
                    {
                        // Frame buffer sized as header plus payload. With `iPacketLength` 0 it is
                        // just the header.
                        pData = new byte[TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES + iPacketLength];

                        // Byte 0 holds the packet type, so the length field starts at offset 1.
                        // `Int32ToPacket` advances `p` past what it writes.
                        p = 1;
                        pData[0] = (byte)iPacketType;
                        TCPHelper.Int32ToPacket(iPacketLength, ref pData, ref p);

                        // A null payload or a zero length sends a header-only frame. Callers in
                        // this class pass the scratch buffer with length 0 for requests that carry
                        // no data.
                        if (pPacket != null && iPacketLength > 0)
                        {
                            System.Buffer.BlockCopy(pPacket, 0, pData, TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES, iPacketLength);
                        }

                        // The whole frame goes out in one `Write` while the lock is held.
                        networkStream.Write(pData, 0, pData.GetLength(0));
                        
                        bReturn = true;
                    }
                    catch (Exception e)
                    {
                        // Closing here makes the reader thread's next `Read` fail, which ends its
                        // read loop and starts a reconnect.
                        TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                        TCPHelper.LogEvent("Error occured during sending to Nimbus Alarm Server: " + e.ToString());
                    }
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Thread body that runs until `SocketClient.ThreadShouldRun` turns false. Each outer pass
        /// connects, reads and dispatches frames until the link fails, then waits
        /// `ReconnectInterval` before trying again. On exit it clears `ThreadIsRunning`.
        /// </summary>
        public void RunThread()
        {
            Int32 iPacketLength;
            byte iPacketType;
            byte[] inBufferAdd = new byte[1024];
            TcpSocketAsynchConnect tcpSocketAsynchConnect, tcpSocketAsynchConnect2;

            DateTime dtConnectionAttempt, dtReconnectAttempt;
            int iRead;

            while (SocketClient.ThreadShouldRun)
            {
                try
                {
                    // The protocol is treated as unverified on every new attempt until the version
                    // handshake in `ReceivedPacket` sets this flag again.
                    SocketClient.bProtocolVersionIsOk = false;

                    inBufferLength = 0;
                    tcpClient = null;
                    networkStream = null;

                    // Both connects run asynchronously and at the same time. The secondary is used
                    // only if both its address and a non-zero port are set.
                    tcpSocketAsynchConnect = new TcpSocketAsynchConnect(SocketClient.PrimaryServerAddress, SocketClient.PrimaryServerPort);
                    tcpSocketAsynchConnect2 = null;

                    if (SocketClient.SecondaryServerAddress != null && SocketClient.SecondaryServerPort != 0)
                    {
                        tcpSocketAsynchConnect2 = new TcpSocketAsynchConnect(SocketClient.SecondaryServerAddress, SocketClient.SecondaryServerPort);
                    }

                    dtConnectionAttempt = DateTime.Now;

                    // Polls every 10 ms until either server connects, `ConnectTimeout`
                    // milliseconds pass, or a stop is requested. The first connection to succeed
                    // ends the wait.
                    while (SocketClient.ThreadShouldRun)
                    {
                        if (tcpSocketAsynchConnect.IsConnected())
                        {
                            break;
                        }
                        if (tcpSocketAsynchConnect2 != null && tcpSocketAsynchConnect2.IsConnected())
                        {
                            break;
                        }
                        if (dtConnectionAttempt.AddMilliseconds(SocketClient.ConnectTimeout) < DateTime.Now)
                        {
                            break;
                        }

                        Thread.Sleep(10);
                    }

                    // The primary server takes priority: if both connected during the same poll,
                    // the secondary is shut down.
                    if (tcpSocketAsynchConnect.IsConnected())
                    {
                        if (tcpSocketAsynchConnect2 != null)
                        {
                            tcpSocketAsynchConnect2.Shutdown();
                        }

                        sClientIP = tcpSocketAsynchConnect.ClientIP;

                        tcpClient = tcpSocketAsynchConnect.tcpClient;
                        networkStream = tcpSocketAsynchConnect.networkStream;
                    }
                    else
                    {
                        // The primary is shut down whenever it has not connected, even if the
                        // secondary has, so no pending attempt is left running.
                        tcpSocketAsynchConnect.Shutdown();

                        if (tcpSocketAsynchConnect2 != null)
                        {
                            if (tcpSocketAsynchConnect2.IsConnected())
                            {
                                sClientIP = tcpSocketAsynchConnect2.ClientIP;

                                tcpClient = tcpSocketAsynchConnect2.tcpClient;
                                networkStream = tcpSocketAsynchConnect2.networkStream;
                            }
                            else
                            {
                                tcpSocketAsynchConnect2.Shutdown();
                            }
                        }
                    }

                    // The stream is still null when neither server connected in time. The code
                    // then skips straight to the reconnect delay.
                    if (networkStream != null)
                    {
                        TCPHelper.LogEvent("Connected to Nimbus Alarm Server (" + sClientIP + ")");

                        try
                        {
                            encoding = System.Text.Encoding.GetEncoding("IBM437");
                        }
                        catch {}

                        // Read loop. A zero-byte read means the server closed the connection, and
                        // any read exception also ends it. Both lead to the reconnect path.
                        while (SocketClient.ThreadShouldRun)
                        {
                            iRead = 0;
                            try
                            {
                                // Reads at most 1024 bytes at a time, so one frame may take
                                // several reads and one read may hold several frames.
                                iRead = networkStream.Read(inBufferAdd, 0, inBufferAdd.GetLength(0));

                                if (iRead <= 0)
                                {
                                    TCPHelper.LogEvent("Nimbus Alarm Server forced a disconnect");
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                TCPHelper.LogEvent("Some error occured when reading data from Nimbus Alarm Server: " + e.ToString());
                                break;
                            }

                            // Appends the new bytes after the valid region. Example: 3 bytes
                            // pending plus 100 read gives a 103-byte array with `inBufferLength`
                            // set to 103.
                            Array.Resize<byte>(ref inBuffer, inBufferLength + iRead);
                            System.Buffer.BlockCopy(inBufferAdd, 0, inBuffer, inBufferLength, iRead);
                            inBufferLength += iRead;

                            // Handles as many complete frames as the buffer holds. It stops once
                            // fewer than a header's worth of bytes remain or the next payload is
                            // not complete yet.
                            while (inBufferLength >= TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES)
                            {
                                iPacketType = inBuffer[0];

                                int iPos = 1;
                                // Decoding starts at offset 1 because byte 0 is the packet type.
                                iPacketLength = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);

                                // A negative length cannot be framed. The exception escapes to the
                                // outer empty catch, which drops the connection and reconnects.
                                if (iPacketLength < 0)
                                {
                                    TCPHelper.LogEvent("Invalid packet length received from Nimbus Alarm Server: " + iPacketLength.ToString());
                                    throw new InvalidOperationException("Invalid packet length: " + iPacketLength.ToString());
                                }

                                // The payload must be fully present. If not, the loop breaks and
                                // the header stays in place, to be parsed again once more bytes
                                // arrive.
                                if(iPacketLength <= inBufferLength - TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES)
                                {
                                    // Shifts the header off so the payload begins at offset 0,
                                    // which is where the decoders in `ReceivedPacket` start
                                    // reading.
                                    inBufferLength -= TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES;
                                    if (inBufferLength > 0)
                                    {
                                        System.Buffer.BlockCopy(inBuffer, TCPHelper.NIMBUS_NETWORK_PACKET_HEADERSIZE_IN_BYTES, inBuffer, 0, inBufferLength);
                                    }

                                    ReceivedPacket(iPacketType, ref inBuffer, iPacketLength);

                                    // Signalled only after the frame has been processed, so a
                                    // waiting caller sees the updated `Global` state.
                                    if (iResponsePacketTypeToWaitFor == iPacketType)
                                    {
                                        waitForResponsePacket.Set();
                                    }
                                }
                                else
                                {
                                    break;
                                }

                                // Drops the consumed payload and moves any following bytes to the
                                // front. Example: with header size H, a buffer of H+3+5 bytes and
                                // length 3 leaves 5 bytes that start the next frame.
                                inBufferLength -= iPacketLength;
                                if (inBufferLength > 0)
                                {
                                    System.Buffer.BlockCopy(inBuffer, iPacketLength, inBuffer, 0, inBufferLength);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Reached after any disconnect, failed connect or exception. It releases the
                // socket before the reconnect delay.
                SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                // Set after every attempt, whether or not a connection was made, so waiters can
                // tell that the first try has finished.
                SocketClient.FirstConnectionAttemptHasBeenMade = true;

                dtReconnectAttempt = DateTime.Now;
                // Waits `ReconnectInterval` milliseconds in 10 ms steps, so a stop request is seen
                // within about 10 ms instead of after the full interval.
                while (SocketClient.ThreadShouldRun)
                {
                    Thread.Sleep(10);

                    if (dtReconnectAttempt.AddMilliseconds(SocketClient.ReconnectInterval) <= DateTime.Now)
                    {
                        break;
                    }
                }
            }

            SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

            // `ThreadIsRunning` is cleared under the owner's lock, after the socket has been
            // closed.
            lock (SocketClient)
            {
                SocketClient.ThreadIsRunning = false;
            }
        }

        /// <summary>
        /// Decodes one frame whose payload starts at `inBuffer[0]` and updates `Global` or replies.
        /// Each case advances `iPos` through the fields in a fixed order. Exceptions are logged
        /// rather than thrown, so one bad frame does not drop the connection.
        /// </summary>
        public void ReceivedPacket(int iPacketType, ref byte[] inBuffer, int iPacketLength)
        {
            int iPos = 0;
            // Also serves as the scratch buffer for outgoing request payloads in the
            // protocol-version case.
            byte[] pPacket = new byte[TcpSocketClient.MAX_ACTIVEX_PACKET_LENGTH]; // needs to be big enough for requesting all data
            int iPacketLengthTemp = 0;

            int iProtocolVersion;
            string sTextMessage;

            int iProfileCount, iProfileHandle;
            string sProfileName;

            int iReceiverTypeCount, iReceiverHandle;
            string sReceiverName;

            int iReceiverCount;

            int iSCADASystemCount;

            int iHandle, iEnable;
            int iAppNumber;

            string sAlarmEventPortion;

            try
            {
                switch (iPacketType)
                {
                    // Answers a connection test with an empty response frame.
                    case TCPPackets.NETWORK_ACTIVEX_CONNECTTEST_REQUEST:
                        
                        SendPacket(TCPPackets.NETWORK_ACTIVEX_CONNECTTEST_RESPONSE, pPacket, 0);
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_PROTOCOL_VERSION_REQUEST:

                        // The version is read as a 16-bit value and must equal
                        // `PROTOCOL_VERSION_NO` exactly.
                        iProtocolVersion = TCPHelper.PacketToInt16(ref inBuffer, ref iPos);
                        if (iProtocolVersion != TCPPackets.PROTOCOL_VERSION_NO)
                        {
                            TCPHelper.LogEvent("Wrong protocol version, we cannot communicate to Nimbus Alarm Server (we support version " + TCPPackets.PROTOCOL_VERSION_NO + ", but Nimbus reported version " + iProtocolVersion);

                            // On a version mismatch the stream is closed here on the reader
                            // thread. The next `Read` in `RunThread` fails and the reconnect cycle
                            // starts.
                            TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

                            SocketClient.bProtocolVersionIsOk = false;
                            SocketClient.FirstConnectionAttemptHasBeenMade = true;
                        }
                        else
                        {
                            // retrieve information from Nimbus via TCP/IP
                            SendPacket(TCPPackets.NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL, pPacket, 0);
                            // After a matching version, the full receiver, profile and
                            // receiver-type lists are requested. Each reply is handled by the case
                            // of the same packet type below.
                            SendPacket(TCPPackets.NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL, pPacket, 0);
                            SendPacket(TCPPackets.NETWORK_ACTIVEX_PROFILE_REQUEST_ALL, pPacket, 0);

                            iPacketLengthTemp = 0;
                            // The alarm-event request carries one 16-bit flag, 1 to subscribe and
                            // 0 not to. `iPacketLengthTemp` ends as the number of bytes written.
                            TCPHelper.Int16ToPacket(SocketClient.SubscribeForAlarmEvents ? 1 : 0, ref pPacket, ref iPacketLengthTemp);
                            SendPacket(TCPPackets.NETWORK_ACTIVEX_ALARM_EVENT_REQUEST, pPacket, iPacketLengthTemp);

                            // SCADA systems are requested last, and their reply handler logs that
                            // the initial data is complete.
                            SendPacket(TCPPackets.NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL, pPacket, 0);
                            
                            // Set only after all initial requests have been written. A failed
                            // `SendPacket` does not clear it.
                            SocketClient.bProtocolVersionIsOk = true;
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE:

                        sTextMessage = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                        int i_Handle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                        int iLength = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);

                        break;

                    case TCPPackets.NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE_RESPONSE:

                        try
                        {
                            int iMessageHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            string sMessageText = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            // Only the handle is kept. The message text is read to advance past
                            // it.
                            Global.MessageHandle = iMessageHandle;
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE failed, error: " + e.ToString());
                        }
                        break;
                    
                    case TCPPackets.NETWORK_ACTIVEX_PROFILE_REQUEST_ALL:

                        try
                        {
                            // Clears and rebuilds the list under its lock. If decoding fails
                            // partway, the list keeps only the profiles decoded before the error.
                            lock (Global.Profiles)
                            {
                                Global.Profiles.Clear();

                                iProfileCount = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                // A count of zero or less leaves the list empty.
                                while (iProfileCount > 0)
                                {
                                    // Handle and name come before the compressed profile data.
                                    // They are read here to move `iPos` onto that data, which
                                    // fills the new `cProfile`.
                                    iProfileHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                    sProfileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                                    cProfile profile = new cProfile();
                                    TCPHelper.DecompressProfileFromString(profile, ref inBuffer, ref iPos);

                                    Global.Profiles.Add(profile);

                                    iProfileCount--;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_PROFILE_REQUEST_ALL failed, error: " + e.ToString());
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL:

                        try
                        {
                            lock (Global.ReceiverTypes)
                            {
                                Global.ReceiverTypes.Clear();

                                // Same clear-and-rebuild pattern. Each receiver type has a fixed
                                // sequence of 16-bit and string fields.
                                iReceiverTypeCount = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                while (iReceiverTypeCount > 0)
                                {
                                    cReceiverType receiverType = new cReceiverType();

                                    receiverType.Handle = TCPHelper.PacketToInt16(ref inBuffer, ref iPos);

                                    receiverType.ReceiverTypeName = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    // Reads whose result is not stored skip fields, keeping `iPos`
                                    // aligned for the fields that follow.
                                    TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    receiverType.Algorithm = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    receiverType.Limit = TCPHelper.PacketToInt16(ref inBuffer, ref iPos);
                                    receiverType.SettingFileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    receiverType.TemplateFileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    receiverType.Country = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                                    TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    TCPHelper.PacketToString(ref inBuffer, ref iPos);

                                    Global.ReceiverTypes.Add(receiverType);

                                    iReceiverTypeCount--;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL failed, error: " + e.ToString());
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL:

                        try
                        {
                            lock (Global.SCADASystems)
                            {
                                Global.SCADASystems.Clear();

                                // Each SCADA system is a 32-bit handle followed by name and
                                // description strings.
                                iSCADASystemCount = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                while (iSCADASystemCount > 0)
                                {
                                    cSCADASystem scadaSystem = new cSCADASystem();

                                    scadaSystem.Handle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                    scadaSystem.Name = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                    scadaSystem.Description = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                                    Global.SCADASystems.Add(scadaSystem);

                                    iSCADASystemCount--;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL failed, error: " + e.ToString());
                        }

                        // Logged even when decoding failed above. This reply marks the end of the
                        // initial data because it was requested last.
                        TCPHelper.LogEvent("Got all initial data from Nimbus Alarm Server");

                        if (!SocketClient.FirstConnectionAttemptHasBeenMade)
                        {
                            SocketClient.FirstConnectionAttemptHasBeenMade = true;
                        }
                        break;
                    
                    case TCPPackets.NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL:

                        try
                        {
                            lock (Global.Receivers)
                            {
                                Global.Receivers.Clear();

                                // Same rebuild pattern as profiles. Handle and name precede the
                                // compressed receiver, which `DecompressReceiverFromString`
                                // decodes.
                                iReceiverCount = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                while (iReceiverCount > 0)
                                {
                                    iReceiverHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                    sReceiverName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                                    cReceiver receiver = new cReceiver();
                                    TCPHelper.DecompressReceiverFromString(receiver, ref inBuffer, ref iPos);

                                    Global.Receivers.Add(receiver);

                                    iReceiverCount--;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL failed, error: " + e.ToString());
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE:

                        try
                        {
                            cReceiver currentReceiver = null;

                            // Payload is a handle, a name and a 16-bit flag, where any non-zero
                            // value means enabled.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sReceiverName = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                            int iEnableTemp = TCPHelper.PacketToInt16(ref inBuffer, ref iPos);
                            bool bEnabled = iEnableTemp == 0 ? false : true;

                            lock (Global.Receivers)
                            {
                                // A handle of -1 means the receiver is looked up by name, ignoring
                                // case. Otherwise the handle must match. When several entries
                                // match, `Find` uses the first.
                                if (iHandle == -1)
                                {
                                    currentReceiver = Global.Receivers.Find(
                                        delegate(cReceiver x)
                                        {
                                            return x.ReceiverName.Equals(sReceiverName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );
                                }
                                else
                                {
                                    currentReceiver = Global.Receivers.Find(
                                        delegate(cReceiver x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );
                                }

                                if (currentReceiver != null)
                                {
                                    currentReceiver.Enabled = bEnabled;
                                }
                                else
                                {
                                    // An unknown receiver is only logged; nothing is added.
                                    TCPHelper.LogEvent("NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE failed, could not find receiver (" + iHandle.ToString() + "/" + sReceiverName + ")");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE failed, error: " + e.ToString());
                        }
                        break;
                    
                    case TCPPackets.NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE:

                        try
                        {
                            cProfile currentProfile = null;

                            // Same layout and lookup rule as the receiver enable case, applied to
                            // profiles.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sProfileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                            int iEnableTemp = TCPHelper.PacketToInt16(ref inBuffer, ref iPos);
                            bool bEnabled = iEnableTemp == 0 ? false : true;

                            lock (Global.Profiles)
                            {
                                if (iHandle == -1)
                                {
                                    currentProfile = Global.Profiles.Find(
                                        delegate(cProfile x)
                                        {
                                            return x.ProfileName.Equals(sProfileName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );
                                }
                                else
                                {
                                    currentProfile = Global.Profiles.Find(
                                        delegate(cProfile x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );
                                }

                                if (currentProfile != null)
                                {
                                    currentProfile.Enabled = bEnabled;
                                }
                                else
                                {
                                    TCPHelper.LogEvent("NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE failed, could not find profile (" + iHandle.ToString() + "/" + sProfileName + ")");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE failed, error: " + e.ToString());
                        }
                        break;
                                        
                    case TCPPackets.NETWORK_ACTIVEX_RECEIVER_UPDATE:

                        try
                        {
                            cReceiver currentReceiver = null;

                            // Upsert. The receiver is found by handle, or by name when the handle
                            // is -1. A match is overwritten in place; otherwise a new one is
                            // decoded and appended.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sReceiverName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            lock (Global.Receivers)
                            {
                                if (iHandle == -1)
                                {
                                    currentReceiver = Global.Receivers.Find(
                                        delegate(cReceiver x)
                                        {
                                            return x.ReceiverName.Equals(sReceiverName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );
                                }
                                else
                                {
                                    currentReceiver = Global.Receivers.Find(
                                        delegate(cReceiver x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );
                                }

                                if (currentReceiver == null)
                                {
                                    currentReceiver = new cReceiver();

                                    TCPHelper.DecompressReceiverFromString(currentReceiver, ref inBuffer, ref iPos);

                                    Global.Receivers.Add(currentReceiver);
                                }
                                else
                                {
                                    TCPHelper.DecompressReceiverFromString(currentReceiver, ref inBuffer, ref iPos);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_RECEIVER_UPDATE failed, error: " + e.ToString());
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_RECEIVER_DELETE:
                        
                        try
                        {
                            int iIndex;

                            // The receiver is found the same way as for an update. If none
                            // matches, `FindIndex` returns -1 and `RemoveAt(-1)` throws an
                            // `ArgumentOutOfRangeException`, which is caught and logged below.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sReceiverName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            lock (Global.Receivers)
                            {
                                if (iHandle == -1)
                                {
                                    iIndex = Global.Receivers.FindIndex(
                                        delegate(cReceiver x)
                                        {
                                            return x.ReceiverName.Equals(sReceiverName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );

                                    Global.Receivers.RemoveAt(iIndex);
                                }
                                else
                                {
                                    iIndex = Global.Receivers.FindIndex(
                                        delegate(cReceiver x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );

                                    Global.Receivers.RemoveAt(iIndex);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_RECEIVER_DELETE failed, error: " + e.ToString());
                        }
                        break;
                        
                    case TCPPackets.NETWORK_ACTIVEX_PROFILE_UPDATE:

                        try
                        {
                            cProfile currentProfile = null;

                            // Upsert for profiles with the same handle-or-name lookup as receiver
                            // updates.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sProfileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            lock (Global.Profiles)
                            {
                                if (iHandle == -1)
                                {
                                    currentProfile = Global.Profiles.Find(
                                        delegate(cProfile x)
                                        {
                                            return x.ProfileName.Equals(sProfileName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );
                                }
                                else
                                {
                                    currentProfile = Global.Profiles.Find(
                                        delegate(cProfile x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );
                                }

                                if (currentProfile == null)
                                {
                                    currentProfile = new cProfile();

                                    TCPHelper.DecompressProfileFromString(currentProfile, ref inBuffer, ref iPos);

                                    Global.Profiles.Add(currentProfile);
                                }
                                else
                                {
                                    TCPHelper.DecompressProfileFromString(currentProfile, ref inBuffer, ref iPos);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_PROFILE_UPDATE failed, error: " + e.ToString());
                        }
                        break;
                    
                    case TCPPackets.NETWORK_ACTIVEX_PROFILE_DELETE:
                        
                        try
                        {
                            int iIndex;

                            // The profile is found as for a profile update. If nothing matches,
                            // `RemoveAt(-1)` throws and the error is logged.
                            iHandle = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                            sProfileName = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            lock (Global.Profiles)
                            {
                                if (iHandle == -1)
                                {
                                    iIndex = Global.Profiles.FindIndex(
                                        delegate(cProfile x)
                                        {
                                            return x.ProfileName.Equals(sProfileName, StringComparison.OrdinalIgnoreCase);
                                        }
                                    );

                                    Global.Profiles.RemoveAt(iIndex);
                                }
                                else
                                {
                                    iIndex = Global.Profiles.FindIndex(
                                        delegate(cProfile x)
                                        {
                                            return x.Handle == iHandle;
                                        }
                                    );

                                    Global.Profiles.RemoveAt(iIndex);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_PROFILE_DELETE failed, error: " + e.ToString());
                        }
                        break;
                    
                    case TCPPackets.NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE:

                            try
                            {
                                // Overwrites the three shared INI fields with the section, object
                                // and value from the reply.
                                Global.IniParameterSection = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                Global.IniParameterObject = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                                Global.IniParameterValue = TCPHelper.PacketToString(ref inBuffer, ref iPos);
                            }
                            catch (Exception e)
                            {
                                TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE failed, error: " + e.ToString());
                            }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_GETRUNNINGAPPS:

                        // No locking !!!
                        try
                        {
                            // A negative app number means a full list follows, one 32-bit flag per
                            // `RunningApps` slot in index order. Otherwise one flag is set for
                            // that index.
                            iAppNumber = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);

                            if (iAppNumber < 0)
                            {
                                for (int i = 0; i <= Global.RunningApps.GetUpperBound(0); i++)
                                {
                                    iEnable = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                    Global.RunningApps[i] = iEnable == 0 ? false : true;
                                }
                            }
                            else
                            {
                                // An index past the array's upper bound is ignored, and its flag
                                // is not read.
                                if (iAppNumber <= Global.RunningApps.GetUpperBound(0))
                                {
                                    iEnable = TCPHelper.PacketToInt32(ref inBuffer, ref iPos);
                                    Global.RunningApps[iAppNumber] = iEnable == 0 ? false : true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_GETRUNNINGAPPS failed, error: " + e.ToString());
                        }
                        break;

                    case TCPPackets.NETWORK_ACTIVEX_ALARM_EVENT_REPORT:

                        try
                        {
                            // One alarm event arrives as a single string of fields separated by
                            // 'þ'. It is split and the fields are picked by position.
                            sAlarmEventPortion = TCPHelper.PacketToString(ref inBuffer, ref iPos);

                            string[] sLines = sAlarmEventPortion.Split(new char[] { 'þ' });

                            // Fewer than 19 fields drops the event silently. Fields 6 to 11 and 18
                            // are not stored.
                            if (sLines.GetLength(0) >= 19)
                            {
                                // The three timestamps must match "yyyy-MM-dd HH:mm:ss" exactly
                                // and are parsed with the en-US culture. Any parse failure skips
                                // the event and leaves `LastEventIndex` unchanged.
                                IFormatProvider format = new System.Globalization.CultureInfo("en-US");

                                cNimbusAlarmEvent nimbusAlarmEvent = new cNimbusAlarmEvent();

                                nimbusAlarmEvent.alarmEventType = (cNimbusAlarmEvent.AlarmEventType)Int32.Parse(sLines[0]);
                                nimbusAlarmEvent.EventId = Int32.Parse(sLines[1]);
                                nimbusAlarmEvent.TimeStampFromPC = DateTime.ParseExact(sLines[2], "yyyy-MM-dd HH:mm:ss", format);
                                nimbusAlarmEvent.TimeStampFromSCADA = DateTime.ParseExact(sLines[3], "yyyy-MM-dd HH:mm:ss", format);
                                nimbusAlarmEvent.TimeToSend = DateTime.ParseExact(sLines[4], "yyyy-MM-dd HH:mm:ss", format);
                                nimbusAlarmEvent.System = Int32.Parse(sLines[5]);

                                nimbusAlarmEvent.Tag = sLines[12];
                                nimbusAlarmEvent.Area = sLines[13];
                                nimbusAlarmEvent.Category = sLines[14];
                                nimbusAlarmEvent.Name = sLines[15];
                                nimbusAlarmEvent.Description = sLines[16];
                                nimbusAlarmEvent.Status = sLines[17];
                                                                
                                lock (Global.NimbusAlarmEvents)
                                {
                                    // The counter is advanced under the list lock, so each decoded
                                    // event gets the next number. This happens even when storing
                                    // is disabled.
                                    Global.LastEventIndex++;
                                    nimbusAlarmEvent.EventIndex = Global.LastEventIndex;

                                    // A negative MaxNimbusAlarmEvents disables storing events. The
                                    // oldest events are removed after the add, so the list holds
                                    // at most Max entries. Example: Max 100 keeps 100, and Max 0
                                    // keeps none.
                                    if (SocketClient.MaxNimbusAlarmEvents >= 0)
                                    {
                                        Global.NimbusAlarmEvents.Add(nimbusAlarmEvent);

                                        while (Global.NimbusAlarmEvents.Count > SocketClient.MaxNimbusAlarmEvents)
                                        {
                                            Global.NimbusAlarmEvents.RemoveAt(0);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TCPHelper.LogEvent("Packet decoding of NETWORK_ACTIVEX_ALARM_EVENT failed, error: " + e.ToString());
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Last-resort catch for failures outside the per-case handlers, such as allocating
                // the scratch buffer. The frame is logged and skipped.
                TCPHelper.LogEvent("Packet decoding failed, PacketType: " + iPacketType.ToString() + ", error: " + e.ToString());
            }
        }
    }
}
