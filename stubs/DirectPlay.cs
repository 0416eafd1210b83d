// STAND-IN: a small working replacement for Managed DirectX's DirectPlay (Microsoft.DirectX and
// Microsoft.DirectX.DirectPlay), which no registry serves and which needs Windows. It holds only the
// members that this project calls, written from those callers, and does the networking over TCP.
// Each packet travels as its length (4 bytes) and its bytes. A client opens with the application
// GUID; the host answers with a ResultCode and closes the connection when the GUIDs differ.
// Events are raised on the stand-in's own background threads.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.DirectX
{
	public class DirectXException : Exception
	{
		public DirectXException(string message) : base(message)
		{
		}
	}
}

namespace Microsoft.DirectX.DirectPlay
{
	[Flags]
	public enum SessionFlags {ClientServer = 1, NoDpnServer = 2};
	[Flags]
	public enum SendFlags {NoComplete = 1, Guaranteed = 2, NoLoopback = 4};
	public enum InitializeFlags {DisableParameterValidation = 1};
	public enum CancelFlags {AllOperations = 1};
	public enum ResultCode {Success, NoConnection, InvalidApplication};

	public delegate void ReceiveEventHandler(object sender, ReceiveEventArgs e);
	public delegate void PlayerDestroyedEventHandler(object sender, PlayerDestroyedEventArgs e);
	public delegate void ConnectCompleteEventHandler(object sender, ConnectCompleteEventArgs e);
	public delegate void SessionTerminatedEventHandler(object sender, SessionTerminatedEventArgs e);

	public class InvalidDeviceAddressException : DirectXException
	{
		public InvalidDeviceAddressException(string message) : base(message)
		{
		}
	}

	public class Address
	{
		public const string KeyPort = "port";
		public static readonly Guid ServiceProviderTcpIp = new Guid("6fc092fb-af5a-45bf-86c8-42c102c31ee3");

		internal IPAddress Host = IPAddress.Any;
		internal int Port = 0;

		public Guid ServiceProvider { get; set; }

		public Address()
		{
		}

		public Address(IPAddress host)
		{
			this.Host = host;
		}

		/// <summary>
		/// Only the port key is kept in this stub and other keys are dropped, while a DirectPlay
		/// Address stores each component it is given, such as a hostname.
		/// </summary>
		public void AddComponent(string key, int value)
		{
			if(key == KeyPort)
				this.Port = value;
		}
	}

	public class ApplicationDescription
	{
		public SessionFlags Flags { get; set; }
		public Guid GuidApplication { get; set; }
		public string SessionName { get; set; }
	}

	/// <summary>
	/// Ints, uints, bools, strings and enums (as ints), read back from the start in the order written.
	/// </summary>
	public class NetworkPacket : IDisposable
	{
		private MemoryStream _stream;
		private BinaryReader _reader;
		private BinaryWriter _writer;

		public NetworkPacket() : this(new byte[0])
		{
		}

		internal NetworkPacket(byte[] data)
		{
			this._stream = new MemoryStream();
			this._stream.Write(data, 0, data.Length);
			this._stream.Position = 0;
			this._reader = new BinaryReader(this._stream);
			this._writer = new BinaryWriter(this._stream);
		}

		public long Position
		{
			get { return this._stream.Position; }
		}

		public long Length
		{
			get { return this._stream.Length; }
		}

		public void Write(int value)		{ this._writer.Write(value); }
		public void Write(uint value)		{ this._writer.Write(value); }
		public void Write(bool value)		{ this._writer.Write(value); }
		public void Write(string value)		{ this._writer.Write(value); }
		public void Write(Enum value)		{ this._writer.Write(Convert.ToInt32(value)); }

		public string ReadString()
		{
			return this._reader.ReadString();
		}

		public object Read(Type type)
		{
			if(type.IsEnum)
				return Enum.ToObject(type, this._reader.ReadInt32());
			if(type == typeof(int))
				return this._reader.ReadInt32();
			if(type == typeof(uint))
				return this._reader.ReadUInt32();
			if(type == typeof(bool))
				return this._reader.ReadBoolean();
			if(type == typeof(string))
				return this._reader.ReadString();
			throw new ArgumentException("NetworkPacket cannot read " + type);
		}

		internal byte[] GetData()
		{
			return this._stream.ToArray();
		}

		public void Dispose()
		{
			this._stream.Dispose();
		}
	}

	public class ReceiveMessage
	{
		public int SenderID;
		public NetworkPacket ReceiveData;
	}

	public class ReceiveEventArgs : EventArgs
	{
		public ReceiveMessage Message = new ReceiveMessage();
	}

	public class PlayerDestroyedMessage
	{
		public int PlayerID;
	}

	public class PlayerDestroyedEventArgs : EventArgs
	{
		public PlayerDestroyedMessage Message = new PlayerDestroyedMessage();
	}

	public class ConnectCompleteMessage
	{
		public ResultCode ResultCode;
	}

	public class ConnectCompleteEventArgs : EventArgs
	{
		public ConnectCompleteMessage Message = new ConnectCompleteMessage();
	}

	public class SessionTerminatedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// One TCP connection that carries whole packets.
	/// </summary>
	internal class Connection
	{
		private TcpClient _tcp;
		private BinaryReader _reader;
		private BinaryWriter _writer;

		internal Connection(TcpClient tcp)
		{
			this._tcp = tcp;
			this._reader = new BinaryReader(tcp.GetStream());
			this._writer = new BinaryWriter(tcp.GetStream());
		}

		internal static void Start(ThreadStart work)
		{
			Thread thread = new Thread(work);
			thread.IsBackground = true;
			thread.Start();
		}

		internal void Send(byte[] data)
		{
			lock(this._writer)
			{
				this._writer.Write(data.Length);
				this._writer.Write(data);
				this._writer.Flush();
			}
		}

		// return: the next packet's bytes, or null once the connection is closed
		internal byte[] Receive()
		{
			try
			{
				int length = this._reader.ReadInt32();
				byte[] data = this._reader.ReadBytes(length);
				return data.Length == length ? data : null;
			}
			catch
			{
				return null;
			}
		}

		// The other side reads what was sent before, then the end of the session.
		internal void Shutdown()
		{
			try
			{
				this._tcp.Client.Shutdown(SocketShutdown.Send);
			}
			catch
			{
			}
		}

		internal void Close()
		{
			this._tcp.Close();
		}
	}

	public class Server : IDisposable
	{
		private TcpListener _listener = null;
		private Guid _guidApplication;
		private Hashtable _players = Hashtable.Synchronized(new Hashtable());
		private int _lastPlayerID = 0;
		private bool _disposed = false;

		public event ReceiveEventHandler Receive;
		public event PlayerDestroyedEventHandler PlayerDestroyed;

		public bool Disposed
		{
			get { return this._disposed; }
		}

		public void Host(ApplicationDescription applicationDescription, Address deviceAddress)
		{
			this._guidApplication = applicationDescription.GuidApplication;
			try
			{
				this._listener = new TcpListener(deviceAddress.Host, deviceAddress.Port);
				this._listener.Start();
			}
			catch(SocketException e)
			{
				throw new InvalidDeviceAddressException(e.Message);
			}
			Connection.Start(this._accept);
		}

		private void _accept()
		{
			while(true)
			{
				TcpClient tcp;
				try
				{
					tcp = this._listener.AcceptTcpClient();
				}
				catch
				{
					return;
				}
				Connection.Start(delegate { this._serve(new Connection(tcp)); });
			}
		}

		private void _serve(Connection connection)
		{
			byte[] guid = connection.Receive();
			bool isSameApplication = guid != null && guid.Length == 16 && new Guid(guid) == this._guidApplication;
			try
			{
				connection.Send(BitConverter.GetBytes((int)(isSameApplication ? ResultCode.Success : ResultCode.InvalidApplication)));
			}
			catch
			{
				isSameApplication = false;
			}
			if(!isSameApplication)
			{
				connection.Close();
				return;
			}

			int playerID = Interlocked.Increment(ref this._lastPlayerID);
			this._players[playerID] = connection;
			byte[] data;
			while((data = connection.Receive()) != null)
			{
				// A destroyed player is no longer heard.
				if(this._players.ContainsKey(playerID) && this.Receive != null)
				{
					ReceiveEventArgs e = new ReceiveEventArgs();
					e.Message.SenderID = playerID;
					e.Message.ReceiveData = new NetworkPacket(data);
					this.Receive(this, e);
				}
			}
			this._players.Remove(playerID);
			connection.Close();
			if(this.PlayerDestroyed != null)
			{
				PlayerDestroyedEventArgs e = new PlayerDestroyedEventArgs();
				e.Message.PlayerID = playerID;
				this.PlayerDestroyed(this, e);
			}
		}

		/// <summary>
		/// Player 0 means every connected player. A player who is gone is skipped.
		/// </summary>
		public void SendTo(int playerID, NetworkPacket sendData, int timeout, SendFlags flags)
		{
			// The timeout and flags are ignored in this stub: each send is a blocking TCP write,
			// reliable and in order, while DirectPlay sends asynchronously and delivers messages
			// without Guaranteed unreliably.
			byte[] data = sendData.GetData();
			ArrayList connections = new ArrayList();
			lock(this._players.SyncRoot)
			{
				if(playerID == 0)
					connections.AddRange(this._players.Values);
				else if(this._players.ContainsKey(playerID))
					connections.Add(this._players[playerID]);
			}
			foreach(Connection connection in connections)
			{
				try
				{
					connection.Send(data);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The player gets what was already sent to him, then his session ends; PlayerDestroyed
		/// follows once his side has closed.
		/// </summary>
		public void DestroyClient(int playerID, NetworkPacket destroyInfo)
		{
			// The destroyInfo argument is ignored in this stub; DirectPlay passes it to the client
			// with the end of its session.
			Connection connection = (Connection)this._players[playerID];
			this._players.Remove(playerID);
			if(connection != null)
				connection.Shutdown();
		}

		public void CancelAsyncOperation(CancelFlags flags)
		{
			// Every send here completes before SendTo returns, so nothing is left to cancel.
		}

		public void Dispose()
		{
			this._disposed = true;
			if(this._listener != null)
				this._listener.Stop();
			lock(this._players.SyncRoot)
			{
				foreach(Connection connection in this._players.Values)
					connection.Close();
			}
		}
	}

	public class Client : IDisposable
	{
		private Connection _connection = null;
		private bool _isConnected = false;

		public event ConnectCompleteEventHandler ConnectComplete;
		public event ReceiveEventHandler Receive;
		public event SessionTerminatedEventHandler SessionTerminated;

		public Client(InitializeFlags flags)
		{
		}

		/// <summary>
		/// Connects in the background, then raises ConnectComplete.
		/// </summary>
		public void Connect(ApplicationDescription applicationDescription, Address hostAddress, Address deviceAddress, NetworkPacket userConnectData, int flags)
		{
			// The deviceAddress, userConnectData and flags arguments are ignored in this stub;
			// DirectPlay hands userConnectData to the host with the connection request.
			Connection.Start(delegate { this._run(applicationDescription.GuidApplication, hostAddress); });
		}

		private void _run(Guid guidApplication, Address hostAddress)
		{
			ConnectCompleteEventArgs connectComplete = new ConnectCompleteEventArgs();
			connectComplete.Message.ResultCode = ResultCode.NoConnection;
			try
			{
				TcpClient tcp = new TcpClient();
				tcp.Connect(hostAddress.Host, hostAddress.Port);
				this._connection = new Connection(tcp);
				this._connection.Send(guidApplication.ToByteArray());
				byte[] answer = this._connection.Receive();
				if(answer != null)
					connectComplete.Message.ResultCode = (ResultCode)BitConverter.ToInt32(answer, 0);
			}
			catch
			{
			}
			this._isConnected = connectComplete.Message.ResultCode == ResultCode.Success;
			if(this.ConnectComplete != null)
				this.ConnectComplete(this, connectComplete);
			if(!this._isConnected)
			{
				this.Dispose();
				return;
			}

			byte[] data;
			while((data = this._connection.Receive()) != null)
			{
				if(this.Receive != null)
				{
					ReceiveEventArgs e = new ReceiveEventArgs();
					e.Message.ReceiveData = new NetworkPacket(data);
					this.Receive(this, e);
				}
			}
			this._isConnected = false;
			this._connection.Close();
			if(this.SessionTerminated != null)
				this.SessionTerminated(this, new SessionTerminatedEventArgs());
		}

		public void Send(NetworkPacket sendData, int timeout, SendFlags flags)
		{
			if(!this._isConnected)
				throw new InvalidOperationException("The client is not connected.");
			// The timeout and flags are ignored in this stub, as in SendTo.
			this._connection.Send(sendData.GetData());
		}

		public void Dispose()
		{
			if(this._connection != null)
				this._connection.Close();
		}
	}
}
