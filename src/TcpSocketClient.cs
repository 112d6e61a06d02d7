using System;
using System.Web;
using System.Web.Services;
//sockets
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NimbusWS
{
	/// <summary>
	/// Client side of the link to Nimbus: resolves a primary and optional secondary server and runs
	/// one background thread for the connection. Public flags are shared between callers and that
	/// thread.
	/// </summary>
	public class TcpSocketClient
	{
		public const int MAX_SPECIALDAYS_INCL_WEEKDAYS=23;

		// max length of a packet that can be sent to / received from Nimbus
		public const int  MAX_ACTIVEX_PACKET_LENGTH      =(20*1024);

		// Protocol version number from/to Nimbus
		public const int ACTIVEX_PROTOCOL_VERSION  =20;

		// Valid itypes for received packages 
		public const int NETWORK_COMMON_KEEPALIVE                    =0;
		public const int NETWORK_COMMON_PROTOCOLVERSION              =1;
		public const int NETWORK_ACTIVEX_PROJECTINFO                 =100;
		public const int NETWORK_ACTIVEX_USERLEVEL                   =102;
		public const int NETWORK_ACTIVEX_SET_PASSWORD                =103;
		public const int NETWORK_ACTIVEX_SET_AREA                    =104;
		public const int NETWORK_ACTIVEX_INIPARAMETERS_REQUEST_ALL   =106;
		public const int NETWORK_ACTIVEX_INIPARAMETER_REQUEST_ONE    =107;
		public const int NETWORK_ACTIVEX_SYSINFO                     =108;
		public const int NETWORK_ACTIVEX_GETRUNNINGAPPS              =109;
		public const int NETWORK_ACTIVEX_WRITE_SERVERINISTRING       =110;
		public const int NETWORK_ACTIVEX_LANGUAGETEXTS_REQUEST_ALL   =120;
		public const int NETWORK_ACTIVEX_TEXTMESSAGE_SUBMITMESSAGE   =130;
		public const int NETWORK_ACTIVEX_TEXTMESSAGE_LASTMSGRECEIVERS=131;
		public const int NETWORK_ACTIVEX_TEXTMESSAGE_LASTMSGTEXT     =132;
		public const int NETWORK_ACTIVEX_RECEIVERTYPES_REQUEST_ALL   =140;
		public const int NETWORK_ACTIVEX_SCADASYSTEMS_REQUEST_ALL    =141;
		public const int NETWORK_ACTIVEX_HOLIDAYS_REQUEST_ALL        =142;
		public const int NETWORK_ACTIVEX_GLOBAL_CALENDAR_REQUEST_ALL =170;
		public const int NETWORK_ACTIVEX_GLOBAL_CALENDAR_UPDATE      =180;
		public const int NETWORK_ACTIVEX_SUBMIT_COMMANDENTRY         =190;
		public const int NETWORK_ACTIVEX_PROFILE_REQUEST_ALL         =200;
		public const int NETWORK_ACTIVEX_PROFILE_UPDATE              =210;
		public const int NETWORK_ACTIVEX_PROFILE_DELETE              =211;
		public const int NETWORK_ACTIVEX_PROFILE_ENABLE_OR_DISABLE   =220;
		public const int NETWORK_ACTIVEX_RECEIVER_ENABLE_OR_DISABLE  =221;
		public const int NETWORK_ACTIVEX_RECEIVER_REQUEST_ALL        =230;
		public const int NETWORK_ACTIVEX_RECEIVER_UPDATE             =240;
		public const int NETWORK_ACTIVEX_RECEIVER_DELETE             =241;
		public const int NETWORK_ACTIVEX_ALARM_EVENT_SUBSCRIBE_OR_UNSUBSCRIBE=250;
		public const int NETWORK_ACTIVEX_ALARM_EVENT=251;

		public int	 ConnectTimeout;      // connection timeout length in milliseconds, typically 1000-2000ms for local connections, maybe 5000ms for internet connections
		public int	 ReconnectInterval;   // interval between reconnect attempts in milliseconds, remember to set a lifesign timer in Nimbus supervisor for the client.
		public int	 RequestTimeout;      // max time to wait for a specific response (not yet timeout functions for this)
		public bool	 SubscribeForAlarmEvents; // typically true, but may find uses to set to false

		TcpSocketClientThread ClientThread;

		// Member variables
		public bool	 ThreadShouldRun	=true;       //if set to false the thread will close the connection and stop
		public bool	 ThreadIsRunning	=false;      //this will be true if the thread is running
		public bool	 bProtocolVersionIsOk	=false;
		public bool	 FirstConnectionAttemptHasBeenMade =false;

		public System.Net.IPAddress PrimaryServerAddress = null;
		public int PrimaryServerPort = 0;
		public System.Net.IPAddress SecondaryServerAddress = null;
		public int SecondaryServerPort = 0;

		public int MaxNimbusAlarmEvents=1000;

		/// <summary>
		/// Addresses and ports are comma lists, first entry primary, second secondary. On an
		/// unresolvable primary or a bad port the constructor logs and returns without starting a
		/// thread, so every later send returns false.
		/// </summary>
		public TcpSocketClient (String sServerAddress, String sServerPort, int iConnectTimeout, int iReconnectInterval, int iRequestTimeout, bool bSubscribeForAlarmEvents, int iMaxNimbusAlarmEvents)
		{
			ConnectTimeout=iConnectTimeout;
			ReconnectInterval=iReconnectInterval;
			RequestTimeout=iRequestTimeout;
			SubscribeForAlarmEvents=bSubscribeForAlarmEvents;
			MaxNimbusAlarmEvents=iMaxNimbusAlarmEvents;

			try
			{
				// Check for ServerAddress
				String[] sAddresses=sServerAddress.Split(',');
				if (sAddresses.GetLength(0)>0)
				{
					// Only the first IPv4 result is kept; a name that resolves only to IPv6 leaves
					// the address null.
					IPAddress [] ipAddresses=Dns.GetHostAddresses(sAddresses[0].Trim());
					for(int iTest=0;iTest<ipAddresses.Length;iTest++)
					{
						IPAddress testAddress=ipAddresses[iTest];
						if (testAddress.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork) // choose IPv4 (not IPv6)
						{
							PrimaryServerAddress=testAddress;
							break;
						}
					}
				}

				if (sAddresses.GetLength(0)>1)
				{
					// A secondary name that cannot be resolved leaves the address null, so the
					// primary server is still used, without a secondary.
					try
					{
						IPAddress [] ipAddresses=Dns.GetHostAddresses(sAddresses[1].Trim());
						for(int iTest=0;iTest<ipAddresses.Length;iTest++)
						{
							IPAddress testAddress=ipAddresses[iTest];
							if (testAddress.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork) // choose IPv4 (not IPv6)
							{
								SecondaryServerAddress=testAddress;
								break;
							}
						}
					}
					catch(Exception eError)
					{
						TCPHelper.LogEvent("ServerAddress '"+sAddresses[1].Trim()+"' could not be resolved: "+eError.Message);
					}
				}

				if (PrimaryServerAddress==null)
				{
					TCPHelper.LogEvent("ServerAddress '"+sServerAddress+"' could not be resolved");
					return;
				}
			
				// Check for ServerPort
				string[] sPorts=sServerPort.Split(',');
				if (sPorts.GetLength(0)>0)
				{
					PrimaryServerPort=0;
					// A port that fails to parse is left at 0 and is then rejected as invalid by
					// the range check below.
					Int32.TryParse(sPorts[0],out PrimaryServerPort);
				}
				
				if (sPorts.GetLength(0)>1)
				{
					SecondaryServerPort=0;
					Int32.TryParse(sPorts[1],out SecondaryServerPort);
				}
				else
				{
					// With one port given, the secondary server reuses the primary port, e.g.
					// "a,b" with "5000" gives 5000 for both.
					SecondaryServerPort=PrimaryServerPort; // if empty
				}

				if (SecondaryServerAddress==null)
				{
					// Port 0 marks that no secondary server is available.
					SecondaryServerPort=0;
				}

				if(PrimaryServerPort<=0 || PrimaryServerPort>65535)
				{
					TCPHelper.LogEvent("ServerPort '"+sServerPort+"' is invalid");
					return;
				}

				// All OK, start up thread
				ThreadIsRunning=true;
				ClientThread=new TcpSocketClientThread (this); 
				new Thread(new ThreadStart(ClientThread.RunThread)).Start(); // create new client thread here

			}
			catch(Exception eError)
			{
				TCPHelper.LogEvent("Some error occured when trying to connect to Nimbus Alarm Server: "+eError.ToString());
			}							 
		}

		/// <summary>
		/// Clears the run flag first so the thread does not reconnect, closes the socket under the
		/// lock to unblock it, then waits for the thread to clear ThreadIsRunning. If the thread
		/// never starts or never clears the flag, this waits forever.
		/// </summary>
		public void Shutdown() // shut down nicely
		{
			ThreadShouldRun=false;
			lock(this)				// lock on Nimbus class object
			{
				if (ClientThread!=null)
				{
					CloseAndDeleteStreamAndSocket(ref ClientThread.networkStream, ref ClientThread.tcpClient);
				}
			}
			while(ThreadIsRunning) // wait until thread closed down
			{
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// True only once a connection attempt has finished, the protocol version was accepted, and
		/// both client and stream are still open.
		/// </summary>
		public bool IsConnectedAndFine()
		{
			bool bFine = false;

			lock(this)				// lock on Nimbus class object
			{
				if (ClientThread != null)
				{	
					if(ClientThread.tcpClient!=null)
					{
						if (ClientThread.networkStream != null)
						{
						    bFine=FirstConnectionAttemptHasBeenMade && bProtocolVersionIsOk;
						}
					}
				}
			}
		
			return bFine;
		}

		/// <summary>
		/// Blocks for at most about 10 seconds for the first connection attempt, then reports
		/// whether the link is usable.
		/// </summary>
		public bool WaitForConnectionAttempt()
		{
			DateTime dtTimeNow=DateTime.Now;
			while(!FirstConnectionAttemptHasBeenMade && dtTimeNow.AddMilliseconds(10000)>DateTime.Now)
			{
				Thread.Sleep(10); // wait until thread attempted to connect
			}
			
			return FirstConnectionAttemptHasBeenMade && bProtocolVersionIsOk;
		}


		/// <summary>
		/// Holds the lock for the whole exchange, so only one request and reply runs at a time and
		/// other senders wait. Returns false when there is no open connection.
		/// </summary>
		public bool SendToNimbusAndWaitForResponse(int iPacketType, byte[] pPacket, int iPacketLength, int iResponsePacketType)
		{
			bool bOK = false;

			lock(this)				// lock on Nimbus class object
			{
				if (ClientThread != null)
				{	
					if(ClientThread.tcpClient!=null)
					{
						if (ClientThread.networkStream != null)
						{
							bOK=ClientThread.SendPacketAndWaitForResponse(iPacketType, pPacket, iPacketLength, iResponsePacketType);
						}
					}
				}
			}

			return bOK;
		}


		public bool SendToNimbus(int iPacketType, byte[] pPacket, int iPacketLength)
		{
			bool bOK = false;

			lock(this)				// lock on Nimbus class object
			{
				if (ClientThread != null)
				{	
					if(ClientThread.tcpClient!=null)
					{
						if (ClientThread.networkStream != null)
						{
							bOK=ClientThread.SendPacket(iPacketType, pPacket, iPacketLength);
						}
					}
				}
			}

			return bOK;
		}

		/// <summary>
		/// Each handle is set to null only if its Close call did not throw, so a failed close
		/// leaves it non-null.
		/// </summary>
		public void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient) // should be locked before calling
		{
			if (networkStream!=null)
			{
				try
				{
					networkStream.Close();
					networkStream=null;
					TCPHelper.LogEvent("Connection to Nimbus Alarm Server was closed");
				}
				catch
				{
				}
			}

			if (tcpClient!=null)
			{
				try
				{
					tcpClient.Close();
					tcpClient=null;
				}
				catch
				{
				}
			}

		}
	}
}
