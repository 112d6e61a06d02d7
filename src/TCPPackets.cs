namespace NimbusWS
{
    /// <summary>
    /// Packet types and protocol version as TcpSocketClientThread names them; each stands for the
    /// matching constant of TcpSocketClient, so one value lives in one place.
    /// </summary>
    public class TCPPackets
    {
        public const int PROTOCOL_VERSION_NO = TcpSocketClient.ACTIVEX_PROTOCOL_VERSION;

        public const int NETWORK_ACTIVEX_PROTOCOL_VERSION_REQUEST = TcpSocketClient.NETWORK_COMMON_PROTOCOLVERSION;
        // The keepalive is answered with its own type.
        public const int NETWORK_ACTIVEX_CONNECTTEST_REQUEST = TcpSocketClient.NETWORK_COMMON_KEEPALIVE;
        public const int NETWORK_ACTIVEX_CONNECTTEST_RESPONSE = TcpSocketClient.NETWORK_COMMON_KEEPALIVE;
        public const int NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE = TcpSocketClient.NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE;
        public const int NETWORK_ACTIVEX_GETRUNNINGAPPS = TcpSocketClient.NETWORK_ACTIVEX_GETRUNNINGAPPS;
        public const int NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE = TcpSocketClient.NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE;
        // Carries the message handle (Int32) and the text; the server sends it before its 130 reply.
        public const int NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE_RESPONSE = 133;
        public const int NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL = TcpSocketClient.NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL;
        public const int NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL = TcpSocketClient.NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL;
        public const int NETWORK_ACTIVEX_PROFILE_REQUEST_ALL = TcpSocketClient.NETWORK_ACTIVEX_PROFILE_REQUEST_ALL;
        public const int NETWORK_ACTIVEX_PROFILE_UPDATE = TcpSocketClient.NETWORK_ACTIVEX_PROFILE_UPDATE;
        public const int NETWORK_ACTIVEX_PROFILE_DELETE = TcpSocketClient.NETWORK_ACTIVEX_PROFILE_DELETE;
        public const int NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE = TcpSocketClient.NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE;
        public const int NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE = TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE;
        public const int NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL = TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL;
        public const int NETWORK_ACTIVEX_RECEIVER_UPDATE = TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_UPDATE;
        public const int NETWORK_ACTIVEX_RECEIVER_DELETE = TcpSocketClient.NETWORK_ACTIVEX_RECEIVER_DELETE;
        public const int NETWORK_ACTIVEX_ALARM_EVENT_REQUEST = TcpSocketClient.NETWORK_ACTIVEX_ALARM_EVENT_SUBSCRIBE_OR_UNSUBSCRIBE;
        public const int NETWORK_ACTIVEX_ALARM_EVENT_REPORT = TcpSocketClient.NETWORK_ACTIVEX_ALARM_EVENT;
    }
}
