/*
 * Runs AdvHttpWebRequest against a small HTTP server that each test instance starts on a free
 * loopback port. It covers Content-Length, chunked and read-until-close bodies, HEAD with
 * keep-alive, 404, refused connections and replies that are not HTTP. Fetch turns the callback
 * style into a blocking call by recording oReq.oState at each callback until IsInProgress is
 * false. iConnections counts accepted sockets, so a test can prove that a kept-alive connection
 * was reused.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torrimex;
using Xunit;

namespace Tests
{
	public class HttpTests : IDisposable
	{
		TcpListener oListener;
		int iPort;
		/// <summary>
		/// The accept thread changes this while the test thread reads it, hence the Interlocked
		/// increment.
		/// </summary>
		int iConnections=0;

		/// <summary>
		/// A raw HTTP server on 127.0.0.1 that answers by path and keeps connections open unless told to close;
		/// a reply is sent in pieces, split at '|', with a short pause after each
		/// </summary>
		public HttpTests()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			oListener=new TcpListener(IPAddress.Loopback,0);
			oListener.Start();
			iPort=((IPEndPoint)oListener.LocalEndpoint).Port;
			Thread oThread=new Thread(delegate()
			{
				try
				{
					while (true)
					{
						Socket oSocket=oListener.AcceptSocket();
						Interlocked.Increment(ref iConnections);
						// One thread per connection keeps a kept-alive connection from blocking
						// later accepts.
						new Thread(delegate() { Serve(oSocket); }).Start();
					}
				}
				catch {}
			});
			// As a background thread it does not keep the process alive after the tests.
			oThread.IsBackground=true;
			oThread.Start();
		}

		public void Dispose()
		{
			oListener.Stop();
		}

		static void Serve(Socket oSocket)
		{
			try
			{
				NetworkStream oStream=new NetworkStream(oSocket,true);
				StreamReader oIn=new StreamReader(oStream,Encoding.ASCII);
				while (true)
				{
					string sRequest=oIn.ReadLine();
					if (sRequest==null)
						break;
					bool bClose=false;
					string sLine;
					// Headers are read up to the blank line, and only Connection: close is looked
					// at, without regard to case.
					while ((sLine=oIn.ReadLine())!=null && sLine!="")
						if (sLine.ToLower()=="connection: close")
							bClose=true;

					string[] asParts=sRequest.Split(' ');
					string sReply;
					switch (asParts[1])
					{
						case "/length":
							sReply="HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 5\r\n\r\n"+(asParts[0]=="HEAD" ? "" : "hello");
							break;
						case "/chunked":
							// The two '|' split this reply into three writes: headers, the first
							// two chunks, and the final zero chunk. The 6;x=y size line carries a
							// chunk extension, and the body must still read "hello world".
							sReply="HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n|5\r\nhello\r\n6;x=y\r\n world\r\n|0\r\n\r\n";
							break;
						case "/nothttp":
							// There is no status line, and the connection closes after it.
							sReply="NOTHTTP\r\n\r\n";
							bClose=true;
							break;
						case "/untilclose":
							// HTTP/1.0 with no length, so the body ends only when the server
							// closes.
							sReply="HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\n<p>till the end</p>";
							bClose=true;
							break;
						default:
							sReply="HTTP/1.1 404 Not Found\r\nContent-Length: 9\r\n\r\nnot found";
							break;
					}
					foreach (string sPiece in sReply.Split('|'))
					{
						byte[] bReply=Encoding.ASCII.GetBytes(sPiece);
						oStream.Write(bReply,0,bReply.Length);
						// A piece is shorter than the whole only when the reply contained '|';
						// replies without one go out in a single write with no pause.
						if (sPiece.Length<sReply.Length)
							Thread.Sleep(100);
					}
					if (bClose)
						break;
				}
				oSocket.Close();
			}
			catch {}
		}

		/// <summary>
		/// Runs a request as a caller would, recording the state at each callback until it is no longer in progress
		/// </summary>
		static ArrayList Fetch(AdvHttpWebRequest oReq)
		{
			ArrayList oStates=new ArrayList();
			ManualResetEvent oDone=new ManualResetEvent(false);
			// Callbacks arrive on other threads, so the list is locked; the first callback that
			// finds the request finished sets the event.
			oReq.Request(delegate(object oState)
			{
				lock (oStates)
					oStates.Add(oReq.oState);
				if (!oReq.IsInProgress())
					oDone.Set();
			},null);
			Assert.True(oDone.WaitOne(10000),"request did not finish");
			return oStates;
		}

		static string Body(AdvHttpWebRequest oReq)
		{
			// Only the first iDataBufSize bytes of bDataBuf are body.
			return Encoding.ASCII.GetString(oReq.bDataBuf,0,oReq.iDataBufSize);
		}

		[Fact]
		public void AdvHttp_GetWithLengthChunkedAndUntilClose()
		{
			AdvHttpWebRequest oReq=new AdvHttpWebRequest("http://127.0.0.1:"+iPort+"/length");
			oReq.UserAgent="TestBot";
			ArrayList oStates=Fetch(oReq);
			Assert.False(oReq.IsError());
			Assert.Equal(200,oReq.iResponseCode);
			Assert.Equal("OK",oReq.sResponseString);
			Assert.Equal("text/plain",oReq.oHeaders.GetString("Content-Type"));
			Assert.Equal("hello",Body(oReq));
			Assert.Equal("127.0.0.1",oReq.ResolvedIP);
			Assert.True(oStates.Contains(AdvHttpState.Connected));
			Assert.True(oStates.Contains(AdvHttpState.ReceivingResponse));
			// Whatever states came first, the last one recorded is Done.
			Assert.Equal(AdvHttpState.Done,oStates[oStates.Count-1]);
			Assert.True(oReq.BytesSent>0);

			oReq=new AdvHttpWebRequest("http://127.0.0.1:"+iPort+"/chunked");
			Fetch(oReq);
			Assert.False(oReq.IsError());
			Assert.Equal("hello world",Body(oReq));

			oReq=new AdvHttpWebRequest("http://127.0.0.1:"+iPort+"/untilclose");
			Fetch(oReq);
			Assert.False(oReq.IsError());
			Assert.Equal("HTTP/1.0",oReq.sResponseHTTP);
			Assert.Equal("<p>till the end</p>",Body(oReq));
		}

		[Fact]
		public void AdvHttp_HeadKeepAliveAndNotFound()
		{
			// This overload takes a Uri and a second string, here the loopback address.
			AdvHttpWebRequest oReq=new AdvHttpWebRequest(new Uri("http://127.0.0.1:"+iPort+"/length"),"127.0.0.1");
			oReq.Method="HEAD";
			oReq.KeepAlive=true;
			Fetch(oReq);
			Assert.False(oReq.IsError());
			Assert.Equal("5",oReq.oHeaders.GetString("content-length"));
			Assert.Equal(0,oReq.iDataBufSize);
			// The first request opened the connection, so keep-alive was not used yet, and
			// IsConnected shows the socket is still open for the next call.
			Assert.False(oReq.bKeepAliveUsed);
			Assert.True(oReq.IsConnected());

			oReq.Method="GET";
			Fetch(oReq);
			// The HEAD reply had no body, so the GET on the same object reads cleanly over the
			// same socket.
			Assert.True(oReq.bKeepAliveUsed);
			Assert.Equal("hello",Body(oReq));

			oReq.oUri=new Uri("http://127.0.0.1:"+iPort+"/missing");
			Fetch(oReq);
			Assert.False(oReq.IsError());
			Assert.Equal(404,oReq.iResponseCode);
			// A 404 is not an error for IsError but counts as a soft protocol error, and its body
			// is still read.
			Assert.True(oReq.IsSoftProtocolError());
			Assert.Equal("not found",Body(oReq));
			// All three requests went over one accepted connection.
			Assert.Equal(1,iConnections);
			oReq.Close();
		}

		[Fact]
		public void AdvHttp_RefusedConnection()
		{
			// Binding to port 0 and then stopping leaves a port on which nothing listens.
			TcpListener oClosed=new TcpListener(IPAddress.Loopback,0);
			oClosed.Start();
			int iClosedPort=((IPEndPoint)oClosed.LocalEndpoint).Port;
			oClosed.Stop();

			AdvHttpWebRequest oReq=new AdvHttpWebRequest("http://127.0.0.1:"+iClosedPort+"/");
			ArrayList oStates=Fetch(oReq);
			Assert.True(oReq.IsError());
			Assert.Equal(AdvHttpError.Connect,oReq.oError);
			Assert.Equal(AdvHttpState.Aborted,oStates[oStates.Count-1]);
			Assert.False(oReq.IsSoftProtocolError());

			// a reply that is not HTTP ends the request once
			oReq=new AdvHttpWebRequest("http://127.0.0.1:"+iPort+"/nothttp");
			oStates=Fetch(oReq);
			// The wait after Fetch lets any late callback arrive, so Single proves that Aborted
			// was reported exactly once.
			Thread.Sleep(300);
			Assert.Equal(AdvHttpError.Protocol,oReq.oError);
			Assert.Single(oStates.ToArray(),AdvHttpState.Aborted);
		}

		[Fact]
		public void Utils_GetURLDownloadsToFile()
		{
			string sFile=Path.Combine(TestFiles.NewDir(),"page.txt");
			// GetURL returns the path it wrote, with the chunked body decoded; a 404 makes it
			// throw.
			Assert.Equal(sFile,Utils.GetURL("http://127.0.0.1:"+iPort+"/chunked",sFile,"TestBot"));
			Assert.Equal("hello world",File.ReadAllText(sFile));
			Assert.Throws<Exception>(() => Utils.GetURL("http://127.0.0.1:"+iPort+"/missing",sFile+".2","TestBot"));
		}
	}
}
