/*
 * Checks the action protocol between a crawler node and a super node. An ActionRequest and an
 * ActionResponse must survive a save and load through a byte stream. An ActionManager must reach
 * an in-process SuperNode over HTTP, over a direct socket and with a callback. A node that does
 * not answer, or answers too late, must yield error codes without spoiling the next send.
 * WebRequest must parse GET, form POST and direct binary requests, refusing any that have not
 * fully arrived. NewManager builds every manager from one node URL and fixed account values, and
 * ClosedPort gives a loopback port with no listener.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torrimex;
using WebRequest = Torrimex.WebRequest;
using Xunit;

namespace Tests
{
	public class ActionTests
	{
		/// <summary>
		/// Every manager shares these account values, so the round-trip check can expect the CRC64
		/// hash of this password inside the packet.
		/// </summary>
		static ActionManager NewManager(string sNode)
		{
			ArrayList oNodes=new ArrayList();
			oNodes.Add(sNode);
			string sEmail="node@example.com";
			string sPassword="secret";
			return new ActionManager(oNodes,ref sEmail,ref sPassword,"0123456789ABCDEF",5);
		}

		/// <summary>
		/// Port 0 lets the system pick a free port; stopping the listener at once leaves a port
		/// that nothing listens on.
		/// </summary>
		static int ClosedPort()
		{
			TcpListener oListener=new TcpListener(IPAddress.Loopback,0);
			oListener.Start();
			int iPort=((IPEndPoint)oListener.LocalEndpoint).Port;
			oListener.Stop();
			return iPort;
		}

		[Fact]
		public void Action_SaveAndLoadRoundTrip()
		{
			// No request is sent in this check, so the node address is never contacted.
			ActionManager oAM=NewManager("http://127.0.0.1:1");
			ActionRequest oAR=oAM.CreateAction(ActionType.GetURLs);
			oAR.AddData("Offset","5");
			oAR.AddData("Message","it's here");
			oAR.oBinData.Write(new byte[]{0,1,2,255},0,4);

			// SaveToStream also records the packet size in iPacketLength, which must equal the
			// number of bytes written.
			byte[] bPacket=oAR.SaveToStream().ToArray();
			Assert.Equal(bPacket.Length,oAR.iPacketLength);
			// The message text must not appear verbatim among the packet's bytes.
			Assert.Equal(-1,Encoding.ASCII.GetString(bPacket).IndexOf("it's here"));

			ActionRequest oBack=new ActionRequest();
			oBack.LoadFromStream(new MemoryStream(bPacket));
			Assert.Equal(ActionType.GetURLs,oBack.iAction);
			Assert.Equal("5",oBack.GetData("Offset"));
			Assert.Equal("it's here",oBack.GetData("Message"));
			// CreateAction added the email hash, password hash and node hash, which come back
			// alongside the two fields added by hand.
			Assert.Equal(oAM.GetEmailAddressHash(),oBack.GetData("EmailAddressHash"));
			Assert.Equal(Hashes.GetCRC64Hash("secret"),oBack.GetData("PasswordHash"));
			Assert.Equal("0123456789ABCDEF",oBack.GetData("NodeHash"));
			Assert.Equal(new byte[]{0,1,2,255},oBack.oBinData.ToArray());

			ActionResponse oRes=new ActionResponse();
			oRes.iResponseCode=ActionResponseCode.NoMoreURLsAvailable;
			oRes.iWaitTime=30;
			ActionResponse oResBack=new ActionResponse();
			oResBack.LoadFromStream(new MemoryStream(oRes.SaveToStream().ToArray()));
			Assert.Equal(ActionResponseCode.NoMoreURLsAvailable,oResBack.iResponseCode);
			Assert.Equal(30,oResBack.iWaitTime);
			// A response built by hand carries no node hash, and GetData gives an empty string for
			// that missing key.
			Assert.Equal("",oResBack.GetData("NodeHash"));

			// another major version is refused
			bPacket[0]|=4;
			// Setting the bit of value 4 in the first byte is enough for LoadFromStream to throw,
			// and an empty stream throws as well.
			Assert.Throws<Exception>(() => new ActionRequest().LoadFromStream(new MemoryStream(bPacket)));
			Assert.Throws<Exception>(() => new ActionRequest().LoadFromStream(new MemoryStream()));
		}

		[Fact]
		public void ActionManager_SendsToSuperNode()
		{
			// Port 0 lets the super node choose a free port, which the manager's URL then reads
			// from iPort.
			SuperNode.SuperNode oNode=new SuperNode.SuperNode(0);
			oNode.Start();
			try
			{
				ActionManager oAM=NewManager("http://127.0.0.1:"+oNode.iPort);

				// over HTTP
				ActionRequest oLogin=oAM.CreateAction(ActionType.Login);
				oLogin.AddData("PrefDomains","example.com");
				// The super node returns the request's fields, so PrefDomains comes back, and
				// BinDataLength reports 0 for the empty binary payload.
				ActionResponse oRes=oAM.SendAction(oLogin);
				Assert.Equal(ActionResponseCode.AllDone,oRes.iResponseCode);
				Assert.Equal("Operation was successful!",oAM.GetResponseDescription(oRes));
				Assert.Equal(ActionType.Login,oRes.iAction);
				Assert.Equal("example.com",oRes.GetData("PrefDomains"));
				Assert.Equal("0",oRes.GetData("BinDataLength"));

				// over the direct socket, twice on one connection
				for (int i=1;i<=2;i++)
				{
					// Each reply must match its own request on the reused connection: the file
					// name comes back, and BinDataLength follows the 1000 and then 2000 bytes
					// sent.
					ActionRequest oUpload=oAM.CreateAction(ActionType.UploadDataBarrel);
					oUpload.AddData("FileName","barrel"+i+".hk");
					oUpload.oBinData.Write(new byte[1000*i],0,1000*i);
					oRes=oAM.SendAction(oUpload);
					Assert.Equal(ActionResponseCode.AllDone,oRes.iResponseCode);
					Assert.Equal(ActionType.UploadDataBarrel,oRes.iAction);
					Assert.Equal("barrel"+i+".hk",oRes.GetData("FileName"));
					Assert.Equal((1000*i).ToString(),oRes.GetData("BinDataLength"));
				}

				// with a callback
				ActionResponse oCalled=null;
				ManualResetEvent oDone=new ManualResetEvent(false);
				// The callback runs apart from the calling thread, so the check waits up to ten
				// seconds on the event before reading oCalled.
				oAM.SendAction(oAM.CreateAction(ActionType.GetSystemInfo),delegate(ActionResponse oARes)
				{
					oCalled=oARes;
					oDone.Set();
				});
				Assert.True(oDone.WaitOne(10000));
				Assert.Equal(ActionType.GetSystemInfo,oCalled.iAction);
				Assert.Equal(ActionResponseCode.AllDone,oCalled.iResponseCode);
				oAM.Close();
			}
			finally
			{
				// Stopping in finally keeps the super node from outliving a failed assertion.
				oNode.Stop();
			}
		}

		/// <summary>
		/// Answers direct requests on one connection as the super node does, each after 2.5 s when late
		/// </summary>
		static void ServeDirect(Socket oSocket,bool bLate)
		{
			try
			{
				// Each request frame starts with a 5-byte header whose bytes 1 to 4 hold the body
				// length, read with BitConverter.
				byte[] bHeader=new byte[5];
				// The loop ends when the client closes the connection and Receive returns fewer
				// than 5 bytes.
				while (oSocket.Receive(bHeader,5,SocketFlags.None)==5)
				{
					byte[] bData=new byte[BitConverter.ToInt32(bHeader,1)];
					// Receive may return only part of the body, so reading continues until the
					// full length has arrived.
					for (int iRead=0;iRead<bData.Length;)
						iRead+=oSocket.Receive(bData,iRead,bData.Length-iRead,SocketFlags.None);
					if (bLate)
						Thread.Sleep(2500);
					// The reply comes from the super node's own Answer, so a late reply differs
					// from a normal one only in its timing; it is framed by a 4-byte length alone.
					byte[] bReply=SuperNode.SuperNode.Answer(new MemoryStream(bData)).ToArray();
					oSocket.Send(BitConverter.GetBytes(bReply.Length));
					oSocket.Send(bReply);
				}
			}
			catch {}
		}

		[Fact]
		public void ActionManager_NodeNotAnswering()
		{
			// Nothing listens on this port, and the 2-second timeout keeps the failed connect
			// short.
			ActionManager oAM=NewManager("http://127.0.0.1:"+ClosedPort());
			oAM.iTimeOut=2;

			ActionResponse oRes=oAM.SendAction(oAM.CreateAction(ActionType.Login));
			Assert.Equal(ActionResponseCode.ConnectivityProblem,oRes.iResponseCode);
			Assert.StartsWith("Could not connect",oAM.GetResponseDescription(oRes));

			// An upload takes the direct socket path, which reports the same ConnectivityProblem
			// code.
			oRes=oAM.SendAction(oAM.CreateAction(ActionType.UploadDataBarrel));
			Assert.Equal(ActionResponseCode.ConnectivityProblem,oRes.iResponseCode);

			// a node that answers the first upload late, on the same connection, after the timeout
			TcpListener oListener=new TcpListener(IPAddress.Loopback,0);
			oListener.Start();
			// The accept loop runs on a pool thread and ends through the catch once the listener
			// is stopped.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					for (int iConn=0;;iConn++)
					{
						Socket oSocket=oListener.AcceptSocket();
						// oSocket and bLate are declared inside the loop, so each closure gets its
						// own copies. Only the first connection is served late.
						bool bLate=iConn==0;
						ThreadPool.QueueUserWorkItem(delegate { ServeDirect(oSocket,bLate); });
					}
				}
				catch {}
			});

			oAM=NewManager("http://127.0.0.1:"+((IPEndPoint)oListener.LocalEndpoint).Port);
			// A 1-second timeout is shorter than the server's 2.5-second delay, so the first
			// upload gives up with InternalError.
			oAM.iTimeOut=1;
			ActionRequest oFirst=oAM.CreateAction(ActionType.UploadDataBarrel);
			oFirst.AddData("FileName","first.hk");
			Assert.Equal(ActionResponseCode.InternalError,oAM.SendAction(oFirst).iResponseCode);
			// After 3 seconds in all, the late reply to the first upload is already waiting on the
			// connection. The second upload must still get its own reply, named second.hk, and not
			// that stale one.
			Thread.Sleep(2000);
			ActionRequest oSecond=oAM.CreateAction(ActionType.UploadDataBarrel);
			oSecond.AddData("FileName","second.hk");
			oRes=oAM.SendAction(oSecond);
			Assert.Equal(ActionResponseCode.AllDone,oRes.iResponseCode);
			Assert.Equal("second.hk",oRes.GetData("FileName"));
			oAM.Close();
			oListener.Stop();
		}

		[Fact]
		public void WebRequest_ParsesRequests()
		{
			// The constructor argument is null because only ProcessRequest is used here.
			WebRequest oGet=new WebRequest(null);
			// Query values are URL-decoded, so '+' becomes a space and %21 becomes '!'. A key with
			// no '=' is still present, and header names are looked up in lower case.
			Assert.True(oGet.ProcessRequest(new MemoryStream(Encoding.ASCII.GetBytes("GET /find.cgi?q=a+b%21&flag HTTP/1.1\r\nHost: example.com\r\nUser-Agent: test\r\n\r\n"))));
			Assert.Equal("GET",oGet.sRequestMethod);
			Assert.Equal("/find.cgi",oGet.sConfigFile);
			Assert.Equal("HTTP/1.1",oGet.sHTTPversion);
			Assert.Equal("example.com",oGet.oHeaders["host"]);
			Assert.Equal("a b!",oGet.oCGI.GetString("q"));
			Assert.True(oGet.oCGI.Contains("flag"));
			Assert.False(oGet.bDirectRequest);

			byte[] bForm=Encoding.ASCII.GetBytes("POST /form.cgi HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 15\r\n\r\nname=Jo&age=42\n");
			WebRequest oPost=new WebRequest(null);
			Assert.True(oPost.ProcessRequest(new MemoryStream(bForm)));
			Assert.Equal("Jo",oPost.oCGI.GetString("name"));
			// Content-Length is 15, which counts the trailing newline, so the last value keeps it.
			Assert.Equal("42\n",oPost.oCGI.GetString("age"));
			Assert.Equal(15,oPost.oBinData.Length);

			// a body that has not all arrived yet is not a full request
			Assert.False(new WebRequest(null).ProcessRequest(new MemoryStream(bForm,0,bForm.Length-5)));
			// Cutting 15 bytes leaves exactly the headers with none of the body, which is still
			// incomplete.
			Assert.False(new WebRequest(null).ProcessRequest(new MemoryStream(bForm,0,bForm.Length-15)));
			// every part of a POST as it arrives, with escapes cut short
			byte[] bCut=Encoding.ASCII.GetBytes("POST /form.cgi HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 14\r\n\r\na=1&b=caf%2521");
			// Every prefix, from empty to one byte short, must count as incomplete, including cuts
			// inside the headers or inside a percent escape.
			for (int i=0;i<bCut.Length;i++)
				Assert.False(new WebRequest(null).ProcessRequest(new MemoryStream(bCut,0,i)));
			WebRequest oWhole=new WebRequest(null);
			Assert.True(oWhole.ProcessRequest(new MemoryStream(bCut)));
			// %25 decodes once, to '%', so the value keeps the literal %21 rather than being
			// decoded twice.
			Assert.Equal("caf%21",oWhole.oCGI.GetString("b"));
			// the same request parsed again as more of it arrives
			WebRequest oGrowing=new WebRequest(null);
			// Parsing the same object again with the whole stream must not keep data from the
			// partial pass: the body is 15 bytes, not more.
			Assert.False(oGrowing.ProcessRequest(new MemoryStream(bForm,0,bForm.Length-5)));
			Assert.True(oGrowing.ProcessRequest(new MemoryStream(bForm)));
			Assert.Equal(15,oGrowing.oBinData.Length);
			Assert.Equal("Jo",oGrowing.oCGI.GetString("name"));
			// a POST with no content-length has no body
			WebRequest oNoLength=new WebRequest(null);
			// Without Content-Length the request is complete once the blank line after the headers
			// has arrived.
			Assert.True(oNoLength.ProcessRequest(new MemoryStream(Encoding.ASCII.GetBytes("POST /form.cgi HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\n\r\n"))));

			MemoryStream oDirect=new MemoryStream();
			BinaryWriter oBW=new BinaryWriter(oDirect);
			// A direct request is byte 255, a 4-byte unsigned length, then that many body bytes;
			// it maps to the /cgi-bin/act.cgi path.
			oBW.Write((byte)255);
			oBW.Write((UInt32)3);
			oBW.Write(new byte[]{7,8,9});
			WebRequest oReq=new WebRequest(null);
			Assert.True(oReq.ProcessRequest(oDirect));
			Assert.True(oReq.bDirectRequest);
			Assert.Equal("/cgi-bin/act.cgi",oReq.sURL);
			Assert.Equal(new byte[]{7,8,9},oReq.oBinData.ToArray());
			// Six bytes hold the marker, the length and only one of the three body bytes, so the
			// request is incomplete.
			Assert.False(new WebRequest(null).ProcessRequest(new MemoryStream(oDirect.ToArray(),0,6)));
		}
	}
}
