// Stand-in for the super node server, which commands the crawler nodes and is not part of this
// library. It listens on 127.0.0.1 and answers every action that ActionManager sends, by HTTP POST
// to /cgi-bin/act.cgi or by the direct socket framing (byte 255, UInt32 length, payload; reply
// Int32 length, payload), with AllDone, the request's data fields and the byte count of its binary
// data. A request it cannot decode gets BadRequest. It checks no login and keeps no state.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torrimex;
using WebRequest = Torrimex.WebRequest;

namespace SuperNode
{
	/// <summary>
	/// Super node stand-in on a loopback port
	/// </summary>
	public class SuperNode
	{
		TcpListener oListener=null;

		/// <summary>
		/// Port listened on; 0 before Start picks a free one
		/// </summary>
		public int iPort=0;

		public SuperNode(int p_iPort)
		{
			iPort=p_iPort;
		}

		public void Start()
		{
			oListener=new TcpListener(IPAddress.Loopback,iPort);
			oListener.Start();
			iPort=((IPEndPoint)oListener.LocalEndpoint).Port;

			Thread oThread=new Thread(new ThreadStart(AcceptLoop));
			oThread.IsBackground=true;
			oThread.Start();
		}

		public void Stop()
		{
			oListener.Stop();
		}

		void AcceptLoop()
		{
			while(true)
			{
				Socket oSocket;
				try
				{
					oSocket=oListener.AcceptSocket();
				}
				catch
				{
					return;
				}

				Thread oThread=new Thread(delegate() { Serve(oSocket); });
				oThread.IsBackground=true;
				oThread.Start();
			}
		}

		/// <summary>
		/// Reads requests off one connection until it is closed: one HTTP request, or any number of
		/// direct ones
		/// </summary>
		void Serve(Socket oSocket)
		{
			MemoryStream oData=new MemoryStream();
			byte[] bBuffer=new byte[8192];

			try
			{
				while(true)
				{
					int iRead=oSocket.Receive(bBuffer);
					if(iRead<=0)
						break;
					oData.Write(bBuffer,0,iRead);

					WebRequest oReq=new WebRequest(this);
					if(!oReq.ProcessRequest(new MemoryStream(oData.ToArray())))
						continue;

					byte[] bReply=Answer(oReq.oBinData).ToArray();

					if(oReq.bDirectRequest)
					{
						oSocket.Send(BitConverter.GetBytes(bReply.Length));
						oSocket.Send(bReply);

						// keep what follows this request for the next one
						byte[] bRest=oData.ToArray();
						int iUsed=5+(int)oReq.oBinData.Length;
						oData=new MemoryStream();
						oData.Write(bRest,iUsed,bRest.Length-iUsed);
						continue;
					}

					oSocket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: "+
						bReply.Length+"\r\nConnection: close\r\n\r\n"));
					oSocket.Send(bReply);
					break;
				}
			}
			catch(Exception e)
			{
				Utils.WriteLine("Super node stand-in: connection failed: "+e.Message);
			}
			finally
			{
				oSocket.Close();
			}
		}

		/// <summary>
		/// Decodes an action request and returns the encoded response
		/// </summary>
		public static MemoryStream Answer(MemoryStream oRequestData)
		{
			ActionResponse oRes=new ActionResponse();

			try
			{
				ActionRequest oReq=new ActionRequest();
				oReq.LoadFromStream(new MemoryStream(oRequestData.ToArray()));

				// loading the request into the response takes over its data fields
				oRes.LoadFromStream(new MemoryStream(oRequestData.ToArray()));
				oRes.ResetBinData();
				oRes.SetData("BinDataLength",(int)oReq.oBinData.Length);
				oRes.iResponseCode=ActionResponseCode.AllDone;
			}
			catch(Exception e)
			{
				oRes=new ActionResponse();
				oRes.iResponseCode=ActionResponseCode.BadRequest;
				oRes.sErrMsg=e.Message;
			}

			return oRes.SaveToStream();
		}
	}

	class Program
	{
		/// <summary>
		/// SuperNode.exe [port]: serves until the process is stopped
		/// </summary>
		static void Main(string[] args)
		{
			SuperNode oNode=new SuperNode(args.Length>0 ? int.Parse(args[0]) : 8080);
			oNode.Start();
			Utils.WriteLine("Super node stand-in listening on http://127.0.0.1:{0}",oNode.iPort);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
