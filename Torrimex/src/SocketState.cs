using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Runtime.InteropServices;

namespace Torrimex
{
	/// <summary>
	/// State of the asynchronous socket
	/// </summary>
	public class SocketState
	{
		/// <summary>
		/// Request buffer size
		/// </summary>
		public const int RECEIVE_BUFFER_SIZE=64*1024+1024;
		/// <summary>
		/// Last Active
		/// </summary>
		public DateTime oLastActive;
		/// <summary>
		/// Non HTTP mode.
		/// </summary>
		public bool bNonHTTPmode=false;
		/// <summary>
		/// How long before the socket should timeout
		/// </summary>
		public int SOCKET_TIMEOUT_SECONDS=60;
		/// <summary>
		/// Work socket
		/// </summary>
		public Socket oWorkSocket=null;
		/// <summary>
		/// Receive buffer
		/// </summary>
		public byte[] bData=new byte[RECEIVE_BUFFER_SIZE];
		/// <summary>
		/// Memory stream for the expanded request
		/// </summary>
		public MemoryStream oMS=new MemoryStream();
		/// <summary>
		/// Binary writer for the memory stream
		/// </summary>
		public BinaryWriter oBW=null;
		/// <summary>
		/// Binary reader for the memory stream
		/// </summary>
		public BinaryReader oBR=null;
		/// <summary>
		/// Whether the object was closed
		/// </summary>
		public bool bClosed=false;
		/// <summary>
		/// Whether this connection is keep alive
		/// </summary>
		public bool bKeepAlive=true;
		/// <summary>
		/// Whether there is pending BeginReceive() call
		/// </summary>
		public bool bPendingReadCallBack=false;
		/// <summary>
		/// Async result
		/// </summary>
		public IAsyncResult oAR=null;
		/// <summary>
		/// Endpoint
		/// </summary>
		public EndPoint oEndPoint=null;



		/// <summary>
		/// Constructor
		/// </summary>
		public SocketState()
		{
			ResetData();
			UpdateActivity();
		}

		/// <summary>
		/// Desctructor
		/// </summary>
		~SocketState()
		{
			Close();
		}

		/// <summary>
		/// Set keep alive
		/// </summary>
		/// <param name="p_bKeepAlive"></param>
		public void SetKeepAlive(bool p_bKeepAlive)
		{
			bKeepAlive=p_bKeepAlive;
		}
		/// <summary>
		/// Return kep alive state
		/// </summary>
		/// <returns></returns>
		public bool IsKeepAlive()
		{
			return bKeepAlive;
		}
		/// <summary>
		/// Return closed state
		/// </summary>
		/// <returns></returns>
		public bool IsClosed()
		{
			return bClosed;
		}
		/// <summary>
		/// Close and cleanup
		/// </summary>
		public void Close()
		{
			try
			{
				if(!bClosed)
				{
									
					if(oWorkSocket!=null)
					{
						if(oWorkSocket.Connected)
						{
							// The pending-receive flag is cleared only when a receive was started
							// and SetEndPoint has already stored the endpoint.
							if(bPendingReadCallBack && oAR!=null && oEndPoint!=null)
								bPendingReadCallBack=false;
					
							// Shutdown runs before Close so both directions end first; if the
							// socket still reports Connected afterwards, the last Win32 error is
							// logged. A Shutdown that throws, as after a reset by the peer, still
							// lets the socket close below.
							try
							{
								oWorkSocket.Shutdown(SocketShutdown.Both);
							}
							catch(SocketException)
							{
							}
							if(oWorkSocket.Connected)
								Utils.WriteLine("Winsock error: "+Convert.ToString(Marshal.GetLastWin32Error()));
						}
					
						oWorkSocket.Close();
						// Dropping the reference makes a repeated Close skip the socket.
						oWorkSocket=null;
					}

					bClosed=true;
				}
				// intentionally don't reset bClosed although it's closed 
				// otherwise AsynCB() will reuse this same object potentially leaking memory


				if(bData!=null)
					bData=null;

				// Buffers and streams are released on every call, not just the first, so ResetData
				// must run before this object is used again.
				if(oMS!=null)
				{
					oMS.Close();
					oMS=null;
				}
				if(oBW!=null)
				{
					oBW.Close();
					oBW=null;
				}

				if(oBR!=null)
				{
					oBR.Close();
					oBR=null;
				}

				oAR=null;
				
			}
			catch(System.Exception e)
			{
				Utils.WriteLine("Failed to close socket object due to: "+e.ToString());
			}
		}

		private void EndReadCallBack()
		{
		}

		/// <summary>
		/// Set end point
		/// </summary>
		public void SetEndPoint()
		{
			// Requires oWorkSocket to be set.
			oEndPoint=oWorkSocket.RemoteEndPoint;
		}

		/// <summary>
		/// Rests state
		/// </summary>
		public void ResetData()
		{
			// The buffer is null only after Close, so this reallocates it for reuse.
			if(bData==null)
				bData=new byte[RECEIVE_BUFFER_SIZE];

			// we need to cleanup those instances....
			try
			{
				if(oMS!=null)
				{
					oMS.Close();
					oMS=null;
				}
				if(oBW!=null)
				{
					oBW.Close();
					oBW=null;
				}
				if(oBR!=null)
				{
					oBR.Close();
					oBR=null;
				}
			}
			catch(System.Exception e) 
			{
				Utils.WriteLine("Could not reset data: "+e.ToString());
			}
			


			// Fresh streams are made even if closing the old ones threw; the writer and reader
			// share one stream and so one position.
			oMS=new MemoryStream();
			oBW=new BinaryWriter(oMS);
			oBR=new BinaryReader(oMS);
		}

		/// <summary>
		/// Updates last active stamp
		/// </summary>
		public void UpdateActivity()
		{
			oLastActive=DateTime.Now;
		}

		/// <summary>
		/// Checks for timeout
		/// </summary>
		/// <returns></returns>
		public bool IsTimedOut()
		{
			// Strictly later than the deadline counts as timed out: last active at 12:00:00 with
			// 60 seconds expires only after 12:01:00.
			if(DateTime.Compare(DateTime.Now,oLastActive.AddSeconds(SOCKET_TIMEOUT_SECONDS))>0)
				return true;

			return false;
		}
	}
}
