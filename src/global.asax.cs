/*
 * Sets up application-wide state for the web service. On application start it creates empty shared
 * lists and parameter fields, reads connection settings from the appSettings section of web.config
 * (falling back to built-in defaults), and then creates one TcpSocketClient that is stored in a
 * static field. On application end that connection is shut down and the event is logged. The
 * session, request and error handlers are empty. The static members are shared by every request
 * and are set only once Application_Start has run.
 */
namespace NimbusWS
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.Configuration;
    using static global::NimbusWS.NimbusWS;
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Address and port are kept as strings and are set in Application_Start, either from
        /// appSettings or from the fallback values there.
        /// </summary>
        private String sServerAddress;
        private String sServerPort;
        /// <summary>
        /// These initial values stay in force unless the matching appSetting parses as an integer;
        /// for example, a ConnectTimeout of "abc" leaves 10000.
        /// </summary>
        private int iConnectTimeout = 10000;
        private int iReconnectInterval = 10000;
        private int iRequestTimeout = 30000;
        /// <summary>
        /// Boolean.TryParse writes false when it fails, so a missing or malformed
        /// SubscribeForAlarmEvents setting yields false whatever this initializer holds.
        /// </summary>
        private bool bSubscribeForAlarmEvents = false;
        private int iMaxNimbusAlarmEvents = 1000;

        public static TcpSocketClient NimbusConnection;                       /**< TCP/IP connection object only used by the global.asax instance, every webpage opens it's own connection */
        //Due to the static nature of the following lists the webpages using these lists need to take locks when reading or writing...
        public static Int32 LastEventIndex = -1;                              /**< Last used EventLoggerentry */
        public static List<String> EventLogger;                             /**< List of eventlog entries */
        public static List<cSCADASystem> SCADASystems;                      /**< List of known scadasystems */
        public static List<cReceiverType> ReceiverTypes;                    /**< List of known receivertypes */
        public static List<cReceiver> Receivers;                            /**< List of known receivers */
        public static List<cProfile> Profiles;                              /**< List of known profile */
        public static List<cNimbusAlarmEvent> NimbusAlarmEvents;            /**< List of cNimbusAlarmEvent */
        /// <summary>
        /// Set to -1 in Application_Start.
        /// </summary>
        public static int MessageHandle;

        public static string IniParameterSection;
        public static string IniParameterObject;
        public static string IniParameterValue;

        /// <summary>
        /// Sized to 32 entries in Application_Start, with all of them false.
        /// </summary>
        public static Boolean[] RunningApps;                                  /**< cached Data for the secondcall of ShowRunningApps.aspx.cs */


        protected void Application_Start(object sender, EventArgs e)
        {
            // Each shared collection is replaced by a new empty instance, so readers see empty
            // lists rather than null after start.
            EventLogger = new List<String>();
            SCADASystems = new List<cSCADASystem>();
            ReceiverTypes = new List<cReceiverType>();
            Receivers = new List<cReceiver>();
            Profiles = new List<cProfile>();
            NimbusAlarmEvents = new List<cNimbusAlarmEvent>();
            MessageHandle = -1;
            IniParameterSection = "";
            IniParameterObject = "";
            IniParameterValue = "";
            RunningApps = new Boolean[32];

            TCPHelper.LogEvent("Nimbus WebService Application start");
            // AppSettings.Get returns null only for a missing key, and only that case falls back
            // to the default address.
            sServerAddress = WebConfigurationManager.AppSettings.Get("ServerAddress");
            if (sServerAddress == null)
            {
                sServerAddress = "127.0.0.1";
            }
            sServerPort = WebConfigurationManager.AppSettings.Get("ServerPort");
            if (sServerPort == null)
            {
                sServerPort = "58658";
            }
            int iValue;
            // int.TryParse returns false for null, so a missing key keeps the field's initial
            // value.
            if (int.TryParse(WebConfigurationManager.AppSettings.Get("ConnectTimeout"), out iValue)) iConnectTimeout = iValue;
            if (int.TryParse(WebConfigurationManager.AppSettings.Get("ReconnectInterval"), out iValue)) iReconnectInterval = iValue;
            if (int.TryParse(WebConfigurationManager.AppSettings.Get("RequestTimeout"), out iValue)) iRequestTimeout = iValue;
            Boolean.TryParse(WebConfigurationManager.AppSettings.Get("SubscribeForAlarmEvents"), out bSubscribeForAlarmEvents);
            if (int.TryParse(WebConfigurationManager.AppSettings.Get("MaxNimbusAlarmEvents"), out iValue)) iMaxNimbusAlarmEvents = iValue;

            // Created only after every setting has been read, so the client receives the final
            // values.
            NimbusConnection = new TcpSocketClient(sServerAddress, sServerPort, iConnectTimeout, iReconnectInterval, iRequestTimeout, bSubscribeForAlarmEvents, iMaxNimbusAlarmEvents);
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {
            // The connection is shut down before the end event is logged.
            NimbusConnection.Shutdown();
            TCPHelper.LogEvent("Nimbus WebService Application end");
        }
    }
}
