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
		internal const Int32 _Advisor = 23232;
		const Int32 m_System = 3000;
		const String collection = "AWN-NETMAN";
		const String _Worker = "AWN-REQUEST";
		const Int32 client = 100;


		static readonly object role;
		static AccountCustomerExporter wrapper;
		readonly AwnDebug m_Message;
		readonly List<IPAddress> context;

		readonly Byte[] listener;
		readonly Byte[] m_List;

		readonly List<Socket> candidate;

		IPAddress _Writer;
		String _Watcher;
		Boolean m_Tokenizer;
		volatile Boolean rule;
		Boolean definition;
		EndPoint value;
		String @struct;
		// The latest search thread; an older one still running leaves the sockets and the flag to it.
		volatile Thread m_Search;

		StateCustomerExporter m_Params;
		public event StateCustomerExporter RateInstance
		{
			add
			{
				StateCustomerExporter current = m_Params;
				while (true)
				{
					StateCustomerExporter original = current;
					StateCustomerExporter combined = (StateCustomerExporter)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange(ref m_Params, combined, original);
					if (ReferenceEquals(current, original)) break;
				}
			}
			remove
			{
				StateCustomerExporter current = m_Params;
				while (true)
				{
					StateCustomerExporter original = current;
					StateCustomerExporter combined = (StateCustomerExporter)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange(ref m_Params, combined, original);
					if (ReferenceEquals(current, original)) break;
				}
			}
		}


		Boolean SelectInstance() { lock (this) return rule; }

		void CompareInstance(Boolean enable)
		{
			if (rule == enable) return;
			lock (this)
			{
				if (rule == enable) return;
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1220) + enable.ToString(), true);
				rule = enable;
				if (enable) PrepareInstance();
			}
		}

		public IPAddress InterruptInstance() { lock (this) return _Writer; }
		public Boolean PrintInstance() { lock (this) return definition; }
		public String SortInstance() { lock (this) return @struct; }
		public void Dispose() { RestartInstance(true); GC.SuppressFinalize(this); }
		public void EnableInstance() => RestartInstance(true);
		public static AccountCustomerExporter SetInstance(AwnDebug debug) { lock (role) return wrapper ??= new AccountCustomerExporter(debug); }

		public void ComputeInstance() { InsertInstance(); lock (this) { definition = false; @struct = String.Empty; _Writer = IPAddress.None; } }
		public void StopInstance() => CompareInstance(true);
		public void InsertInstance() => CompareInstance(false);


		void CollectInstance()
		{
			// Locked, since Dispose may run while a search uses the list.
			lock (candidate)
			{
				foreach (Socket socket in candidate) socket?.Close();
				candidate.Clear();
			}
		}

		void RestartInstance(Boolean disposing)
		{
			if (m_Tokenizer) return;
			m_Tokenizer = true;
			if (!disposing) return;
			CompareInstance(false);
			CollectInstance();
		}
		void ManageInstance()
		{
			context.Clear();
			try
			{
				foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (OperationalStatus.Down == adapter.OperationalStatus) continue;
					var properties = adapter.GetIPProperties();

					foreach (var unicast in properties.UnicastAddresses)
					{
						if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
						m_Message.WriteLine($"{ExceptionPoolDef.VisitTag(82)}{unicast.Address}");
						context.Add(unicast.Address);
					}
				}
			}
			catch (Exception ex){m_Message.WriteLine(ExceptionPoolDef.VisitTag(134) + ex.Message, true);}

			m_Message.WriteLine(ExceptionPoolDef.VisitTag(186) + context.Count.ToString());
		}
		void QueryInstance() { var handler = m_Params; handler?.Invoke(this, new WriterDispatcherRole(@struct, _Writer)); }
		Boolean PostInstance()
		{
			lock (candidate)
			foreach (Socket socket in candidate) 
			if (socket!=null)
			try
			{
				if (!socket.Poll(client * 1000, SelectMode.SelectRead)) continue;
				Int32 received = socket.ReceiveFrom(listener, ref value);
				if (received <= 0) continue;
				_Watcher = Encoding.ASCII.GetString(listener, 0, received);
				m_Message.WriteLine(string.Concat(value?.ToString(), ExceptionPoolDef.VisitTag(236), _Watcher), true);
				if (!_Watcher.StartsWith(ExceptionPoolDef.VisitTag(1268)) || !rule) continue;
				RemoveInstance(true);
				return true;
			}
			catch (SocketException ex)
			{
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1292) + socket.LocalEndPoint + ExceptionPoolDef.VisitTag(1366) + ex.ErrorCode + ExceptionPoolDef.VisitTag(236) + ex.Message, true);
			}
			catch (Exception ex)
			{
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1374) + ex, true);
			}

			return false;
		}

		void StartInstance()
		{
			try
			{
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1434), true);

				while (SelectInstance() && m_Search == Thread.CurrentThread)
				{
					try
					{
						ManageInstance();
						CalculateInstance();
						if (PostInstance()) break;
						Thread.Sleep(m_System);
					}
					catch (Exception ex)
					{
						m_Message.WriteLine(ExceptionPoolDef.VisitTag(1474) + ex, true);
					}
				}

				CollectInstance();
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1528), true);
				if (PrintInstance()) QueryInstance();
				lock (this) if (m_Search == Thread.CurrentThread) rule = false;

				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1586), true);
			}
			catch (Exception ex)
			{
				m_Message.WriteLine(ExceptionPoolDef.VisitTag(1644) + ex, true);
			}
		}
		void CalculateInstance()
		{
			CollectInstance();
			CreateInstance(null);
			if (context.Count <= 0)
			{
				CreateInstance(IPAddress.Any);
				return;
			}
			foreach (IPAddress address in context)
				CreateInstance(address);
		}
		void CreateInstance(IPAddress address)
		{
			Socket socket = null;
			try
			{
				socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint target; IPEndPoint local;

				socket.EnableBroadcast = true;
				target = new IPEndPoint(IPAddress.Broadcast, _Advisor);

				if (address == null)
				{
					m_Message.WriteLine(ExceptionPoolDef.VisitTag(1842), true);

					target = new IPEndPoint(IPAddress.Loopback, _Advisor);
					local = new IPEndPoint(IPAddress.Any, 0);
				}
				else
				{
					local = new IPEndPoint(address, 0);

					if (IPAddress.IsLoopback(address))
					{
						target = new IPEndPoint(IPAddress.Loopback, _Advisor);
						m_Message.WriteLine(ExceptionPoolDef.VisitTag(1714) + address, true);
					}
					else m_Message.WriteLine(ExceptionPoolDef.VisitTag(1776) + address, true);
				}

				socket.Bind(local);
				socket.SendTo(m_List, target);
				lock (candidate) candidate.Add(socket);
			}
			catch (Exception ex){socket?.Close(); m_Message.WriteLine(ex.ToString(), true);}
		}
		void RemoveInstance(Boolean found)
		{
			lock (this)
			{
				if (found == definition) return;

				if (found)
				{
					_Writer = ((IPEndPoint)value).Address;
					@struct = _Watcher.Substring(_Watcher.LastIndexOf(ExceptionPoolDef.VisitTag(226), StringComparison.Ordinal) + 3);

					if (@struct.IndexOf(ExceptionPoolDef.VisitTag(236), StringComparison.Ordinal) > -1)
						@struct = @struct.Substring(0, @struct.IndexOf(ExceptionPoolDef.VisitTag(236), StringComparison.Ordinal));

					if (_Watcher.IndexOf(ExceptionPoolDef.VisitTag(242), StringComparison.Ordinal) > -1)
					{
						var start = _Watcher.IndexOf(ExceptionPoolDef.VisitTag(242), StringComparison.Ordinal) + 3;
						String address = _Watcher[start..];

						_Writer = IPAddress.Parse(address);
						m_Message.WriteLine(ExceptionPoolDef.VisitTag(252) + address, true);
					}

					m_Message.WriteLine(ExceptionPoolDef.VisitTag(1928), true);
				}
				else
				{
					_Writer = IPAddress.None;
					@struct = String.Empty;
				}
				// Set last, so a reply whose address does not parse does not count as found.
				definition = found;
			}
		}
		void PrepareInstance()
		{
			definition = false;

			// A search restarted while the previous thread still winds down waits for it.
			Thread previous = m_Search;
			Thread worker = new(() => { previous?.Join(); StartInstance(); })
				       {
					       Name = ExceptionPoolDef.VisitTag(1960),
					       IsBackground = true
				       };

			m_Search = worker;
			m_Message.WriteLine(ExceptionPoolDef.VisitTag(2000), true);

			worker.Start();

			m_Message.WriteLine(ExceptionPoolDef.VisitTag(2058), true);
		}


		~AccountCustomerExporter() => RestartInstance(false);

		static AccountCustomerExporter()
		{
			if (ExceptionPoolDef.ManageTag(Convert.ToBase64String(typeof(AccountCustomerExporter).Assembly.GetName().GetPublicKeyToken()), "AE") != "+DMRdOqxp8dw5qXyjDLbRpW25KynFZtFuWrAx/TtK0w=")
				while (true) ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();

			TaskPredicateClass.SLV0fFIsptsZtjvFft17();
			role = new object();
		}
	}
}
