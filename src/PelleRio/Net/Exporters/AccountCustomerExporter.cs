/*
 * Finds a server on the local network by sending a UDP request on a fixed port over loopback and
 * as a broadcast from each IPv4 address of every interface that is not down, then taking the
 * server's name and address from the first matching reply. One shared instance comes from
 * GetInstance. Start sets the running flag under lock(this), which launches a background thread.
 * That thread repeats collect, send and receive rounds until a reply is accepted, the flag is
 * cleared, or a newer search replaces it. When it ends it closes the sockets, raises ServerFound
 * if a server was found, and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using PelleRio.Net.Roles;

using CyneRa.Definitions;
using CyneRa.Classes;
using CyneRa.PelleRio;

namespace PelleRio.Net.Exporters
{
	sealed partial class AccountCustomerExporter : IDisposable
	{
		internal const Int32 Port = 23232;
		/// <summary>
		/// Milliseconds slept between rounds that got no accepted reply.
		/// </summary>
		const Int32 RetryDelay = 3000;
		const String ServerTag = "AWN-NETMAN";
		const String RequestTag = "AWN-REQUEST";
		/// <summary>
		/// In milliseconds; Poll takes microseconds, hence the later multiplication: 100 becomes
		/// 100,000 µs, so with three sockets a round may wait up to 300 ms before the sleep.
		/// </summary>
		const Int32 PollTimeout = 100;


		/// <summary>
		/// Guards creation of the single instance in GetInstance.
		/// </summary>
		static readonly object m_SyncRoot;
		static AccountCustomerExporter m_Instance;
		readonly AwnDebug m_Debug;
		readonly List<IPAddress> m_LocalAddresses;

		readonly Byte[] m_ReceiveBuffer;
		readonly Byte[] m_RequestBytes;

		/// <summary>
		/// Sockets from the latest send round, kept open so replies can arrive on them; every
		/// access locks the list itself.
		/// </summary>
		readonly List<Socket> m_Sockets;

		IPAddress m_ServerAddress;
		String m_Response;
		Boolean m_Disposed;
		volatile Boolean m_Running;
		Boolean m_Found;
		EndPoint m_RemoteEndPoint;
		String m_ServerName;
		// The latest search thread; an older one still running leaves the sockets and the flag to it.
		volatile Thread m_SearchThread;

		StateCustomerExporter m_ServerFound;
		/// <summary>
		/// Compare-exchange loops let subscribers be added or removed concurrently without a lock:
		/// if another thread changed the field after it was read, CompareExchange returns that
		/// newer value and the combine is retried on it.
		/// </summary>
		public event StateCustomerExporter ServerFound
		{
			add
			{
				StateCustomerExporter current = m_ServerFound;
				while (true)
				{
					StateCustomerExporter original = current;
					StateCustomerExporter combined = (StateCustomerExporter)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange(ref m_ServerFound, combined, original);
					if (ReferenceEquals(current, original)) break;
				}
			}
			remove
			{
				StateCustomerExporter current = m_ServerFound;
				while (true)
				{
					StateCustomerExporter original = current;
					StateCustomerExporter combined = (StateCustomerExporter)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange(ref m_ServerFound, combined, original);
					if (ReferenceEquals(current, original)) break;
				}
			}
		}


		Boolean IsRunning() { lock (this) return m_Running; }

		/// <summary>
		/// The first check skips the lock when nothing changes; the second, under the lock, lets
		/// only one caller make the change. Turning off only clears the flag, and the search thread
		/// sees this at its next loop check, possibly after its sleep.
		/// </summary>
		void SetRunning(Boolean value)
		{
			if (m_Running == value) return;
			lock (this)
			{
				if (m_Running == value) return;
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1220) + value.ToString(), true);
				m_Running = value;
				if (value) StartSearch();
			}
		}

		public IPAddress GetServerAddress() { lock (this) return m_ServerAddress; }
		public Boolean IsFound() { lock (this) return m_Found; }
		public String GetServerName() { lock (this) return m_ServerName; }
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		public void Close() => Dispose(true);
		/// <summary>
		/// Only the first call's debug argument is used; later calls return the same instance.
		/// </summary>
		public static AccountCustomerExporter GetInstance(AwnDebug debug) { lock (m_SyncRoot) return m_Instance ??= new AccountCustomerExporter(debug); }

		/// <summary>
		/// Stopping first matters because ReceiveResponses accepts a reply only while running.
		/// </summary>
		public void Reset() { Stop(); lock (this) { m_Found = false; m_ServerName = String.Empty; m_ServerAddress = IPAddress.None; } }
		public void Start() => SetRunning(true);
		public void Stop() => SetRunning(false);


		void CloseSockets()
		{
			// Locked, since Dispose may run while a search uses the list.
			lock (m_Sockets)
			{
				foreach (Socket socket in m_Sockets) socket?.Close();
				m_Sockets.Clear();
			}
		}

		/// <summary>
		/// The finalizer path only marks the object disposed; the managed path also stops the
		/// search and closes the sockets.
		/// </summary>
		void Dispose(Boolean disposing)
		{
			if (m_Disposed) return;
			m_Disposed = true;
			if (!disposing) return;
			SetRunning(false);
			CloseSockets();
		}
		/// <summary>
		/// Rebuilt every round, so an adapter that comes up later is included in the next round; if
		/// enumeration throws, the addresses gathered so far are kept.
		/// </summary>
		void CollectAddresses()
		{
			m_LocalAddresses.Clear();
			try
			{
				foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (OperationalStatus.Down == adapter.OperationalStatus) continue;
					var properties = adapter.GetIPProperties();

					foreach (var unicast in properties.UnicastAddresses)
					{
						if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
						m_Debug.WriteLine($"{ExceptionPoolDef.VisitTag(82)}{unicast.Address}");
						m_LocalAddresses.Add(unicast.Address);
					}
				}
			}
			catch (Exception ex){m_Debug.WriteLine(ExceptionPoolDef.VisitTag(134) + ex.Message, true);}

			m_Debug.WriteLine(ExceptionPoolDef.VisitTag(186) + m_LocalAddresses.Count.ToString());
		}
		/// <summary>
		/// The handler is copied first, so a removal between the check and the call cannot leave a
		/// null to invoke.
		/// </summary>
		void OnServerFound() { var handler = m_ServerFound; handler?.Invoke(this, new WriterDispatcherRole(m_ServerName, m_ServerAddress)); }
		/// <summary>
		/// Each socket is polled in turn and gives at most one datagram per round; the socket lock
		/// is held for the whole pass, so CloseSockets waits for it. A socket error is logged and
		/// the next socket is tried.
		/// </summary>
		Boolean ReceiveResponses()
		{
			lock (m_Sockets)
			foreach (Socket socket in m_Sockets) 
			if (socket!=null)
			try
			{
				if (!socket.Poll(PollTimeout * 1000, SelectMode.SelectRead)) continue;
				Int32 received = socket.ReceiveFrom(m_ReceiveBuffer, ref m_RemoteEndPoint);
				if (received <= 0) continue;
				m_Response = Encoding.ASCII.GetString(m_ReceiveBuffer, 0, received);
				m_Debug.WriteLine(string.Concat(m_RemoteEndPoint?.ToString(), ExceptionPoolDef.VisitTag(236), m_Response), true);
				// The flag is checked again, so a reply that arrives after Stop is not accepted.
				if (!m_Response.StartsWith(ExceptionPoolDef.VisitTag(1268)) || !m_Running) continue;
				SetFound(true);
				return true;
			}
			catch (SocketException ex)
			{
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1292) + socket.LocalEndPoint + ExceptionPoolDef.VisitTag(1366) + ex.ErrorCode + ExceptionPoolDef.VisitTag(236) + ex.Message, true);
			}
			catch (Exception ex)
			{
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1374) + ex, true);
			}

			return false;
		}

		void SearchLoop()
		{
			try
			{
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1434), true);

				// The loop also ends when StartSearch has installed a newer thread, which then
				// becomes the only one using the sockets.
				while (IsRunning() && m_SearchThread == Thread.CurrentThread)
				{
					try
					{
						CollectAddresses();
						SendRequests();
						if (ReceiveResponses()) break;
						Thread.Sleep(RetryDelay);
					}
					catch (Exception ex)
					{
						m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1474) + ex, true);
					}
				}

				// ServerFound is raised on this worker thread, not on the thread that called
				// Start.
				CloseSockets();
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1528), true);
				if (IsFound()) OnServerFound();
				// The flag is cleared only by the current search thread, so an older thread
				// finishing late cannot stop a newer search.
				lock (this) if (m_SearchThread == Thread.CurrentThread) m_Running = false;

				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1586), true);
			}
			catch (Exception ex)
			{
				m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1644) + ex, true);
			}
		}
		/// <summary>
		/// With two local IPv4 addresses this opens three sockets: one to loopback and two
		/// broadcasting from those addresses; with none, a single broadcast bound to Any goes out
		/// with the loopback one.
		/// </summary>
		void SendRequests()
		{
			CloseSockets();
			SendRequest(null);
			if (m_LocalAddresses.Count <= 0)
			{
				SendRequest(IPAddress.Any);
				return;
			}
			foreach (IPAddress address in m_LocalAddresses)
				SendRequest(address);
		}
		void SendRequest(IPAddress address)
		{
			Socket socket = null;
			try
			{
				socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint target; IPEndPoint local;

				socket.EnableBroadcast = true;
				target = new IPEndPoint(IPAddress.Broadcast, Port);

				if (address == null)
				{
					m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1842), true);

					target = new IPEndPoint(IPAddress.Loopback, Port);
					local = new IPEndPoint(IPAddress.Any, 0);
				}
				else
				{
					local = new IPEndPoint(address, 0);

					if (IPAddress.IsLoopback(address))
					{
						target = new IPEndPoint(IPAddress.Loopback, Port);
						m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1714) + address, true);
					}
					else m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1776) + address, true);
				}

				// Port 0 lets the system pick a free port, and replies to the request return to
				// this socket.
				socket.Bind(local);
				socket.SendTo(m_RequestBytes, target);
				lock (m_Sockets) m_Sockets.Add(socket);
			}
			catch (Exception ex){socket?.Close(); m_Debug.WriteLine(ex.ToString(), true);}
		}
		/// <summary>
		/// Nothing changes if the state is already the requested one. The sender's endpoint gives
		/// the default address. The name is the text starting three characters past the last
		/// occurrence of one marker, cut off at another marker. If a third marker is present, the
		/// text from three characters past it is parsed as the address instead.
		/// </summary>
		void SetFound(Boolean found)
		{
			lock (this)
			{
				if (found == m_Found) return;

				if (found)
				{
					m_ServerAddress = ((IPEndPoint)m_RemoteEndPoint).Address;
					m_ServerName = m_Response.Substring(m_Response.LastIndexOf(ExceptionPoolDef.VisitTag(226), StringComparison.Ordinal) + 3);

					if (m_ServerName.IndexOf(ExceptionPoolDef.VisitTag(236), StringComparison.Ordinal) > -1)
						m_ServerName = m_ServerName.Substring(0, m_ServerName.IndexOf(ExceptionPoolDef.VisitTag(236), StringComparison.Ordinal));

					if (m_Response.IndexOf(ExceptionPoolDef.VisitTag(242), StringComparison.Ordinal) > -1)
					{
						var start = m_Response.IndexOf(ExceptionPoolDef.VisitTag(242), StringComparison.Ordinal) + 3;
						String address = m_Response[start..];

						m_ServerAddress = IPAddress.Parse(address);
						m_Debug.WriteLine(ExceptionPoolDef.VisitTag(252) + address, true);
					}

					m_Debug.WriteLine(ExceptionPoolDef.VisitTag(1928), true);
				}
				else
				{
					m_ServerAddress = IPAddress.None;
					m_ServerName = String.Empty;
				}
				// Set last, so a reply whose address does not parse does not count as found.
				m_Found = found;
			}
		}
		void StartSearch()
		{
			// Called under lock(this) from SetRunning.
			m_Found = false;

			// A search restarted while the previous thread still winds down waits for it.
			Thread previous = m_SearchThread;
			Thread worker = new(() => { previous?.Join(); SearchLoop(); })
				       {
					       Name = ExceptionPoolDef.VisitTag(1960),
					       IsBackground = true
				       };

			// This is set before the new thread starts, so the old loop's thread check fails and
			// it exits at its next pass.
			m_SearchThread = worker;
			m_Debug.WriteLine(ExceptionPoolDef.VisitTag(2000), true);

			worker.Start();

			m_Debug.WriteLine(ExceptionPoolDef.VisitTag(2058), true);
		}


		~AccountCustomerExporter() => Dispose(false);

		static AccountCustomerExporter()
		{
			if (ExceptionPoolDef.ManageTag(Convert.ToBase64String(typeof(AccountCustomerExporter).Assembly.GetName().GetPublicKeyToken()), "AE") != "+DMRdOqxp8dw5qXyjDLbRpW25KynFZtFuWrAx/TtK0w=")
				while (true) ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();

			TaskPredicateClass.SLV0fFIsptsZtjvFft17();
			m_SyncRoot = new object();
		}
	}
}
