/*
 * Opens a TCP connection to one server address and port on a background thread, so the constructor
 * returns without waiting for the connect. IsConnected reports true once that thread has obtained
 * the network stream. On failure, or when Shutdown is called, both stream and client are closed
 * under LockObject.
 */
using System.Data;
using System.Web;
using System.Web.Services;
//sockets
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NimbusWS
{
	// allow a TCP socket connect with specified timeout to avoid long hang if communication line is down.
	internal class TcpSocketAsynchConnect
	{
		public System.Net.IPAddress ServerAddress;
		public int ServerPort;

		public object LockObject = new object();
		public TcpClient tcpClient = new TcpClient();
		public NetworkStream networkStream = null;

		public string ClientIP;

		public TcpSocketAsynchConnect(System.Net.IPAddress ipServerAddress, int iServerPort)
		{
			ServerAddress = ipServerAddress;
			ServerPort = iServerPort;
			ClientIP = ServerAddress.ToString() + ":" + ServerPort.ToString();
			// The constructor returns at once, so IsConnected stays false until ConnectThread sets
			// networkStream.
			Thread thr=new Thread(new ThreadStart(ConnectThread));
			thr.Start();
		}

		~TcpSocketAsynchConnect()
		{
			Shutdown();
		}

		public bool IsConnected()
		{
			bool bIsConnected=false;
			lock(this.LockObject)
			{
				if(tcpClient!=null)
				{
					if (networkStream!=null)
					{
						bIsConnected=true;
					}
				}
			}

			return bIsConnected;
		}
		public void Shutdown()
		{
			lock(this.LockObject)
			{
				// IsConnected takes LockObject again on this thread; C# locks are reentrant, so
				// this does not deadlock.
				if (IsConnected()) 
				{
					TCPHelper.LogEvent("Closed connection to Nimbus Alarm Server (" + ClientIP + ")");
				}

				TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
			}
		}
		
		public void ConnectThread()
		{
			try
			{
				tcpClient.Connect(ServerAddress, ServerPort);
				networkStream = tcpClient.GetStream();
				if (networkStream != null)
				{
					TCPHelper.LogEvent("Connected to Nimbus Alarm Server (" + ClientIP + ")");
				}
				else
				{
					TCPHelper.LogEvent("Failed to get networkstream to Nimbus Alarm Server (" + ClientIP + ")");
					Shutdown();
				}
			}
			catch
			{
				// Any connect error is logged and the client released here, because nothing on
				// this thread would receive a thrown exception.
				TCPHelper.LogEvent("Could not connect to Nimbus Alarm Server (" + ClientIP + ")");
				Shutdown();
			}
		}

	}
}
