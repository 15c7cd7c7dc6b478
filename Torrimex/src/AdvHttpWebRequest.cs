using System;
using System.Text;
namespace Torrimex
{
	/// <summary>
	/// This class is responsible for individual HTTP connection
	/// 
	///  NOTE: we should really have a separate class for handling
	///  Abort() methods for target host specific reasons
	///  
	///  when adding new fields make sure to update Soft reset if need be 
	/// </summary>

  public class AdvHttpWebRequest
  {
    /// <summary>
    /// Default receive buffer size (should be at least 4k)
    /// </summary>
    public static int   RECEIVE_BUFFER_SIZE=4096;
    /// <summary>
    /// Default headers buffer size (should be at least 4k)
    /// </summary>
    public static int   HEADERS_BUFFER_SIZE=4096;
    /// <summary>
    /// Default request buffer size (should be 1k min)
    /// </summary>
    public static int REQUEST_BUFFER_SIZE=2048;
    /// <summary>
    /// Default data buffer size (should be at least 4k+RECEIVE_BUFFER_SIZE)
    /// </summary>
    public static int     DATA_BUFFER_SIZE=65536;
    /// <summary>
    /// Number of seconds to keep alive connection
    /// Keep in mind that desired thread count should be around Minutes*Threads
    /// to use both immediate slots and keep alive slots
    /// 
    /// Keep in mind that KEEP_ALIVE_TIMEOUT should be tested agains more agressive timeout
    /// on remote host - if keep alive timeout on us is longer then there is no point in using
    /// keep-alive
    /// </summary>
    public static int KEEP_ALIVE_TIMEOUT=10;
    
    
    /// <summary>
    /// Possible HTTP states
    /// MUST BE SYNCRONIZED WITH AdvHttpWebRequest!!!
    /// </summary>
    public enum AdvHttpState
    {
      /// <summary>
      /// No state (initial)
      /// </summary>
      Idle=0,
      /// <summary>
      /// Dns is being resolved
      /// </summary>
      ResolvingDomain=1,
      /// <summary>
      /// Dns has been resolved
      /// </summary>
      ResolvedDomain=2,
      /// <summary>
      /// Connecting to remote server
      /// </summary>
      Connecting=3,
      /// <summary>
      /// Connection with remote user established
      /// </summary>
      Connected=4,
      /// <summary>
      /// Request was sent to remote user
      /// </summary>
      RequestSent=5,
      /// <summary>
      /// Receiving response from remote user
      /// </summary>
      ReceivingResponse=6,
      /// <summary>
      /// Request processing done
      /// </summary>
      Done=7,
      /// <summary>
      /// Connection was aborted
      /// </summary>
      Aborted=8
    };
  
    /// <summary>
    /// Possible errors
    /// MUST BE SYNCHRONIZED WITH AdvHttpWebRequest !!
    /// </summary>
    public enum AdvHttpError
    {
      /// <summary>
      /// No known errors
      /// </summary>
      None=0,
      /// <summary>
      /// DNS cannot be resolved
      /// </summary>
      DNS=1,
      /// <summary>
      /// Connection to remote user cannot be established
      /// </summary>
      Connect=2,
      /// <summary>
      /// Cannot receive response from remote user
      /// </summary>
      Receiving=3,
      /// <summary>
      /// Cannot parse/handle response from remote user (that should realy not happen)
      /// </summary>
      Protocol=4
    };

    /// <summary>
    /// Timestamp displaying last time we received ANY data on this connection
    /// </summary>
    private DateTime oLastReceive=DateTime.Now;

    /// <summary>
    /// State of the HTTP request
    /// </summary>
    public Torrimex.AdvHttpState      oState=Torrimex.AdvHttpState.Idle;
    /// <summary>
    /// Contains any error that occured
    /// </summary>
    public Torrimex.AdvHttpError      oError=Torrimex.AdvHttpError.None;
    /// <summary>
    /// If error occured will have store last error message
    /// </summary>
    public string         sError="";
    /// <summary>
    /// URL we are trying to get
    /// </summary>
    public Uri            oUri=null;
    /// <summary>
    /// Main recv buffer for IO
    /// </summary>
    private byte[]        bMainBuf=new byte[RECEIVE_BUFFER_SIZE];

    /// <summary>
    /// Exposed buffer bytes for headers - useful for faster access
    /// </summary>
    public byte[]         bHeadersBuf=new byte[HEADERS_BUFFER_SIZE];
    /// <summary>
    /// Should be set to true when keep-alive connection is used
    /// </summary>
    public bool           bKeepAliveUsed=false;

    /// <summary>
    /// Number of bytes in headers buffer
    /// </summary>
    public int            iHeadersSize=0;

    private bool          bLocked=false;
    /// <summary>
    /// Number of packets we received from remote host
    /// </summary>
    public int            iPackets=0;

    /// <summary>
    /// If set to true will try to use ipv4 qos functions on Win2k and XP
    /// </summary>
    public bool           bUseIPv4QOS=false;

    /// <summary>
    /// Contains IPv4 ToS in hex string value (i.e. "0x10" for minimize delay, or "0x08" for maximize throughput)
    /// </summary>
    public string       sIPv4QOS="";

    /// <summary>
    /// If not empty will try to bind socket to requested ip (assuming its in the same network as automatically
    /// assigned one when we do BeginConnect)
    /// </summary>
    public string         sBindSocketToIP="";
    /// <summary>
    /// Protocol to use, defaults to 1.0
    /// </summary>
    private AdvHttpVersion oProtocolVersion=AdvHttpVersion.HttpVersion10;
    // I didn't spot anyone trying to use 1.1, so decided to go with 1.0 now, there are also quite a few
    // problems with 1.1 and its not very compatible - say you need to support rollup, processing of data
    // will be much slower (since you'll be parsing tons of requests as they come) and much less memory
    // clean up due to buffer queue (without rollup queue it will always be at most HTTP_BUFFER_SIZE bytes)

    /// <summary>
    /// Stores downloaded headers (use AdvHeaders.GetString("content-length",""))
    /// </summary>
    public SmartHash        oHeaders=new SmartHash();
    /// <summary>
    /// 'true' indicates headers were fully downloaded
    /// </summary>
    public bool           bHeadersDone=false;

    /// <summary>
    /// Length of actual data (which we filled from Content-Length, max bytes to read with BodyProcessor on first Open)
    /// </summary>
    private int           iContentLength=0;
    /// <summary>
    /// Actual number of bytes read that are stored in BodyRaw, or at least this is what we think
    /// </summary>
    private int           iDataLength=0;
    /// <summary>
    /// 'true' indicates Content-Length was missing, so response is most likely 1.0
    /// </summary>
    private bool          bNoContentLength=false;

    /// <summary>
    /// Buffer to store request to remote host
    /// </summary>
    private byte[]        bRequest=new byte[REQUEST_BUFFER_SIZE];

    /// <summary>
    /// Actual bytes used in request
    /// </summary>
    private int           iRequestSize=0;
    /// <summary>
    /// Bytes sent
    /// </summary>
    private int           iBytesSent=0;
    /// <summary>
    /// Bytes received
    /// </summary>
    private int           iBytesReceived=0;

    /// <summary>
    /// Buffer in which we store data from remote host
    /// </summary>
    public byte[]         bDataBuf=new byte[DATA_BUFFER_SIZE];
    /// <summary>
    /// Number of bytes filled in actual data buffer
    /// </summary>
    public int          iDataBufSize=0;
    /// <summary>
    /// Contains response type (usually HTTP/1.0 or HTTP/1.1)
    /// </summary>
    public string         sResponseHTTP="";
    /// <summary>
    /// Parsed from header we send when requesting page - final value that is to be copied into target
    /// </summary>
    public string         sAcceptEncoding="";
    /// <summary>
    /// Response code we received (i.e. 200, 302)
    /// </summary>
    public int              iResponseCode=0;
    /// <summary>
    /// Number of last bytes received from remote host (used if by RESPONSE_CALLBACK_ONEVERYPACKET)
    /// </summary>
    private int           iLastReadBytes=0;
    /// <summary>
    /// Response string (i.e. OK for 200)
    /// </summary>
    public string         sResponseString="";
    
    /// <summary>
    /// Should be set to true if we do not want to reuse open connection
    /// </summary>
    private bool          bMustClose=false;
    /// <summary>
    /// Think of it as destination URL, i.e. if we redirect, this shows where new connection went to
    /// </summary>
    public string         sResponseAbsoluteUri="";
    
    /// <summary>
    /// Contains request method (GET or HEAD), use Method property to set
    /// </summary>
    private string         sMethod="GET";
    /// <summary>
    /// Set to true if you want to see if requested connection is to be kept alive (only works with HTTP 1.1)
    /// </summary>
    private bool          bKeepAlive=false;

    /// <summary>
    /// 'true' indicates data is chunked
    /// </summary>
    private bool          bChunked=false;
    /// <summary>
    /// 'true' indicates we know about Chunked, but we haven't got chunk header yet, or we haven't consumed yet
    /// </summary>
    private bool          bChunkWait=false;
    /// <summary>
    /// 'true' indicates chunks are completed
    /// </summary>
    private bool          bChunksDone=false;
    /// <summary>
    /// 'true' indicates we in the stage of processing final chunk headers
    /// </summary>
    private bool          bChunksHeaders=false;

    /// <summary>
    /// Number of bytes received for chunked data (if bChunksHeaders==TRUE this is number of chunk header chars)
    /// </summary>
    private int             iChunkSizeDone=0;
    /// <summary>
    /// Number of bytes in chunk (if bChunksHeaders==TRUE this is total number of chunk header bytes)
    /// </summary>
    private int             iChunkSizeExpected=0;
    /// <summary>
    /// If not empty specifies user agent to put in the request
    /// </summary>
    private string         sUserAgent="";
    /// <summary>
    /// Not supported at the moment
    /// </summary>
    private bool          bAllowAutoRedirect=false; // NOT SUPPORTED
    /// <summary>
    /// Timeout property, must be above 0 and specifies timeout in seconds, default is 10seconds
    /// and is probably a very bad default!
    /// </summary>
    private int           iTimeOut=10;

    /// <summary>
    /// IP to use to connect instead of real DNS lookup, if sResolvedIP is set - no dns lookup will be performed
    /// </summary>
    private string      sResolvedIP="";
    /// <summary>
    /// This variable gets assigned after we connected to a remote host to which IP address
    /// we actually connected (we need to know this for keep-alive)
    /// </summary>
    private string      sConnectedIP="";

    /// <summary>
    /// Delegate type used to get off the calling thread
    /// </summary>
    public delegate void AdvHttpWebRequestDelegate(string sVoid);

    /// <summary>
    /// Delegate type for client calls received when each HTTP part has been handled
    /// </summary>
    public delegate void ClientCallBack(object oState);

    /// <summary>
    /// Callback to client, should be supplied before any action will be taken
    /// </summary>
    private ClientCallBack    oCallBack=null;
    
    /// <summary>
    /// Parameter to supply to client callback
    /// </summary>
    private object            oStateObj=null;

    /// <summary>
    /// Abort was called - prevents any processing after request was canceled
    /// </summary>
    private bool              bAborted=false;

    /// <summary>
    /// Socket object responsible for communication
    /// </summary>
    private System.Net.Sockets.Socket  oConn=null;

    /// <summary>
    /// Protocol version to use in the request
    /// </summary>
    public AdvHttpVersion ProtocolVersion
    {
      get { return oProtocolVersion; }
      set { oProtocolVersion=value; }
    }

    /// <summary>
    /// Bytes sent
    /// </summary>
    public int BytesSent
    {
      get { return iBytesSent; }
    }

    /// <summary>
    /// Bytes received
    /// </summary>
    public int BytesReceived
    {
      get { return iBytesReceived; }
    }

    /// <summary>
    /// Number of bytes received in the last read
    /// </summary>
    public int LastReadBytes
    {
      get { return iLastReadBytes; }
    }

    /// <summary>
    /// Request method, only GET and HEAD are supported
    /// </summary>
    public string Method
    {
      get { return sMethod; }
      set
      {
        if(value=="GET" || value=="HEAD") sMethod=value;
        else throw new Exception("Method "+value+" not supported!");
      }
    }

    /// <summary>
    /// Set to true to ask for the connection to be kept alive
    /// </summary>
    public bool KeepAlive
    {
      get { return bKeepAlive; }
      set { bKeepAlive=value; }
    }

    /// <summary>
    /// User agent to put in the request
    /// </summary>
    public string UserAgent
    {
      get { return sUserAgent; }
      set { sUserAgent=value; }
    }

    /// <summary>
    /// Automatic redirects are not supported, so only false can be set
    /// </summary>
    public bool AllowAutoRedirect
    {
      get { return bAllowAutoRedirect; }
      set
      {
        if(value) throw new Exception("Automatic redirects are not supported!");
        bAllowAutoRedirect=value;
      }
    }

    /// <summary>
    /// Timeout in seconds, must be above 0
    /// </summary>
    public int TimeOut
    {
      get { return iTimeOut; }
      set
      {
        if(value<=0) throw new Exception("Bad timeout value: "+value.ToString());
        iTimeOut=value;
      }
    }

    /// <summary>
    /// IP to use to connect instead of real DNS lookup
    /// </summary>
    public string ResolvedIP
    {
      get { return sResolvedIP; }
      set { sResolvedIP=value; }
    }

    /// <summary>
    /// IP address we actually connected to
    /// </summary>
    public string ConnectedIP
    {
      get { return sConnectedIP; }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="p_oUri">URI to request</param>
    public AdvHttpWebRequest(Uri p_oUri)
    {
      Init(p_oUri,"");
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="sURL">URL to request</param>
    public AdvHttpWebRequest(string sURL)
    {
      Init(new Uri(sURL),"");
    }
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="p_oUri">URI to request</param>
    /// <param name="p_sResolvedIP">IP where to get it from (no dns lookup will be performed)</param>
    public AdvHttpWebRequest(Uri p_oUri, string p_sResolvedIP)
    {
      Init(p_oUri,p_sResolvedIP);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="sURL">URL to request</param>
    /// <param name="p_sResolvedIP">IP where to get it from (no dns lookup will be performed)</param>
    public AdvHttpWebRequest(string sURL, string p_sResolvedIP)
    {
      Init(new Uri(sURL),p_sResolvedIP);
    }

    /// <summary>
    /// Protected init
    /// </summary>
    /// <param name="p_oUri"></param>
    /// <param name="p_sResolvedIP"></param>
    private void Init(Uri p_oUri, string p_sResolvedIP)
    {
      this.oUri=p_oUri;
      
      this.sResolvedIP=p_sResolvedIP;

    }

    ~AdvHttpWebRequest()
    {
      Close();
    }
    
    /// <summary>
    /// returns TRUE if we are currently handling request
    /// </summary>
    /// <returns></returns>
    public bool IsInProgress()
    {
      return oState!=Torrimex.AdvHttpState.Aborted && oState!=Torrimex.AdvHttpState.Done;
    }
    
    private bool IsKeepAlive() { return bKeepAlive; }

    /// <summary>
    /// End connect method to cath connect event
    /// </summary>
    /// <param name="oAR"></param>
    static private void EndConnect(IAsyncResult oAR)
    {
      AdvHttpWebRequest  oReq=null;
      try
      {
        oReq=(AdvHttpWebRequest)oAR.AsyncState;
        oReq.oLastReceive=DateTime.Now;
        oReq.oConn.EndConnect(oAR);
        oReq.oState=Torrimex.AdvHttpState.Connected;
        oReq.sConnectedIP=oReq.sResolvedIP;
        oReq.CallClient();
        oReq.ExecNextStep();
      }
      catch(System.Net.Sockets.SocketException e)
      {
          oReq.SetError(Torrimex.AdvHttpError.Connect,e);
      }
      catch(Exception e)
      {
        oReq.SetError(Torrimex.AdvHttpError.Connect,e);
      }
      
    }
    
    /// <summary>
    /// This method resets all internal fields (all save for headers and cookies - use 
    /// HardReset for this)
    /// 
    /// It should be called right before we are about to re-use keep-alive connection,
    /// so that no internal fields do not remain set from previous calls (maybe some should
    /// not be even assignable in the original code!)
    /// </summary>
    public void SoftReset()
    {
      bLocked=false;
      iPackets=0;
      oState=Torrimex.AdvHttpState.Idle;
      oError=Torrimex.AdvHttpError.None;
      sError="";
      
      iHeadersSize=0;
      oHeaders.oHash.Clear();
      bHeadersDone=false;
      bNoContentLength=false;
      iContentLength=0;
      iDataLength=0;
      iDataBufSize=0;
      sResponseHTTP="";
      iResponseCode=0;
      iLastReadBytes=0;
      sResponseString="";
      bMustClose=false;
      sResponseAbsoluteUri="";
      bChunked=false;
      bChunkWait=false;
      bChunksDone=false;
      bChunksHeaders=false;
      iChunkSizeDone=0;
      iChunkSizeExpected=0;
      bAborted=false;
      iBytesSent=0;
      iBytesReceived=0;
    }

    /// <summary>
    /// Tells class to being request for new URL supplied in NewRequest, class
    /// will call OnClient back when state changes so that client could handle different
    /// steps
    /// </summary>
    /// <param name="p_oCallBack"></param>
    /// <param name="p_oStateObj"></param>
    public void Request(ClientCallBack p_oCallBack, object p_oStateObj)
    {
      // All per-request fields are cleared before the callback is replaced, so a reused instance
      // starts each request from Idle.
      SoftReset();
      
      oCallBack=null;
      oCallBack=p_oCallBack;
      oStateObj=p_oStateObj;
      AsyncExecNextStep(); // to allow client to catch each step
    }

    /// <summary>
    /// This cheep trick does "NonBlockThread", in our case we are using Isonline
    /// thread for processing, none of the classes use "async" callbacks, so threads both
    /// smother and use CPU really bad!
    /// </summary>
    private void AsyncExecNextStep()
    {
      AdvHttpWebRequestDelegate Caller = new AdvHttpWebRequestDelegate(AdvHttpWebRequest.DoNothing);
      // The empty delegate is invoked only so that ExecNextStep runs on a thread-pool thread once
      // it completes, which gets the work off the caller's thread.
      Caller.BeginInvoke("",new AsyncCallback(AdvHttpWebRequest.ExecNextStep), this);
    }

    /// <summary>
    /// Returns true if request completed with error
    /// (call after callback will have assigned error
    /// type to oError and description to sError
    /// </summary>
    /// <returns></returns>
    public bool IsError()
    {
      return oError!=Torrimex.AdvHttpError.None;
    }

    static private void DoNothing(string sVoid)
    {
    }

    private void CallClient()
    {
      try
      {
        if(oCallBack!=null) oCallBack(oStateObj);
      }
      catch(Exception e)
      {
        Utils.WriteLine("Failed in client callback: "+e.ToString());
      }
    }

    static private void ExecNextStep(IAsyncResult oAR)
    {
      AdvHttpWebRequest oReq=(AdvHttpWebRequest)oAR.AsyncState;
      oReq.ExecNextStep();
    }

    private void ExecNextStep()
    {
      while(true)
      {
        bool bLoop=false;
        // Once an error is set only the Aborted step runs, which tells the client.
        if(!IsError() || oState==Torrimex.AdvHttpState.Aborted) // error leaves AdvHttpState.Aborted set anyway
        {
          switch(oState)
          {
            //
            // Start processing so resolve domain
            //
            case Torrimex.AdvHttpState.Idle:
              {
                  bLoop=BeginResolve();
              } break;
            //
            // Resolved domain, now connect
            //
            case Torrimex.AdvHttpState.ResolvedDomain:
              {
                bLoop=BeginConnect();
              } break;
            //
            // Connected so send request
            //
            case Torrimex.AdvHttpState.Connected:
              {
                BeginSendRequest();
              } break;
            //
            // Request has been sent, so receive the result
            //
            case Torrimex.AdvHttpState.RequestSent:
              {
                BeginReceive();
              } break;
            //
            // Operation Done (or aborted)
            //
            case Torrimex.AdvHttpState.Done:
            case Torrimex.AdvHttpState.Aborted:
          {
          CallClient();
            // The socket stays open for reuse only when keep-alive was asked for and the response
            // allowed it, meaning no "Connection: close", not HTTP/1.0, and a known body length.
            if(bMustClose || !bKeepAlive)
              CloseConnection();
            } break;
            case Torrimex.AdvHttpState.Connecting:
            case Torrimex.AdvHttpState.ReceivingResponse:
            {
            } break;
            default:
              throw new Exception("Unknown state: "+oState.ToString());
          }
        } else bLoop=false;
        
        // Only resolve and connect can ask to loop again; all other states wait for an async
        // callback to call ExecNextStep.
        if(bLoop==false || bAborted==true) break;
      }
    }

    /// <summary>
    /// Creates actual request to be send from AdvHttpRequest, result is stored in sRequest, we need to
    /// pass iBytesSent into this function since we decided to call this function outside of main thread
    /// </summary>
    /// <returns></returns>
    private int CreateRequest()
    {
      iRequestSize=0;
      // The request line, headers and final blank line have to fit in bRequest, which holds
      // REQUEST_BUFFER_SIZE bytes; there is no bounds check, so a very long path overflows the
      // array.
      WriteLine(sMethod+" "+oUri.PathAndQuery+" "+(oProtocolVersion == AdvHttpVersion.HttpVersion10 ? "HTTP/1.0" : "HTTP/1.1"));
      // A "Keep-Alive: true" header takes the place of "Connection: close" when keep-alive is
      // asked for.
      if(bKeepAlive) WriteHeader("Keep-Alive","true"); else WriteHeader("Connection","close");
      WriteHeader("Host",oUri.Host);
      if(sUserAgent!="") WriteHeader("User-Agent",sUserAgent);
      WriteCRLF();
      return iRequestSize;
    }

    /// <summary>
    /// Writes a headler+value pair
    /// </summary>
    /// <param name="sHeader"></param>
    /// <param name="sValue"></param>
    private void WriteHeader(string sHeader, string sValue)
    {
      Write(sHeader);
      WriteHeaderSeparator();
      WriteLine(sValue);
    }
    /// <summary>
    /// Writes a line
    /// </summary>
    /// <param name="sLine"></param>
    private void WriteLine(string sLine)
    {
      Write(sLine);
      WriteCRLF();
    }
    /// <summary>
    /// Writes a request header separator
    /// </summary>
    private void WriteHeaderSeparator()
    {
      bRequest[iRequestSize++]=58; // :
      bRequest[iRequestSize++]=32; // space
    }
    /// <summary>
    /// Writes a request crlf
    /// </summary>
    private void WriteCRLF()
    {
      bRequest[iRequestSize++]=13;
      bRequest[iRequestSize++]=10;
    }
    /// <summary>
    /// Writes a request string
    /// </summary>
    /// <param name="sLine"></param>
    private void Write(string sLine)
    {
      if(sLine.Length==0) return; // no action required
      // Text is encoded with the system default code page, not ASCII or UTF-8.
      byte[] b=System.Text.Encoding.Default.GetBytes(sLine);
      for(int i=0;i<b.Length;i++)
      {
        bRequest[iRequestSize++]=b[i];
      }
      b=null;
    }

    /// <summary>
    /// Sends actual request
    /// </summary>
    private void BeginSendRequest()
    {
      try
      {
        int iBytes=CreateRequest();
        // The state becomes RequestSent before the send completes; EndSend sets it again and steps
        // on.
        oState=Torrimex.AdvHttpState.RequestSent;
        oConn.BeginSend(bRequest,0,iBytes,System.Net.Sockets.SocketFlags.None, new AsyncCallback(EndSend), this);
      }
      catch(Exception e)
      {
        SetError(Torrimex.AdvHttpError.Connect,e);
      }
    }

    /// <summary>
    /// Start connecting to remote host
    /// </summary>
    private bool BeginConnect()
    {
      try
      {
        oState=Torrimex.AdvHttpState.Connecting;
        bool bConn=false; // true if we need to close *bConn* - yh silly variable name
        if(!bKeepAlive) bConn=true;
        // A kept-alive socket is reused only when it is still connected and points to the same IP
        // that this request resolved to.
        if(!IsConnected()) bConn=true;
        else if(sResolvedIP!=sConnectedIP) bConn=true; // target ip has changed default so open new connection
        // NOTE: to use KEEP_ALIVE_TIMEOUT (i.e. non-zero) first parameter here should be *Min(oConn.ReceiveTimeOut/1000,KEEP_ALIVE_TIMEOUT)*
        if(DateTime.Compare(DateTime.Now,oLastReceive.AddSeconds(KEEP_ALIVE_TIMEOUT))>0) bConn=true; // force new connection if keep alive wasn't retrievec in KEEP_ALIVE_TIMEOUT sec

        if(bConn==true)
        {
          CloseConnection(); // say bConn==true cliaims that current connection is unusable for some reason - close it
          
          // step 1 - create socket
          // the below two lines must be here!
          System.Net.IPEndPoint  oEndPoint=new System.Net.IPEndPoint(System.Net.IPAddress.Parse(sResolvedIP),oUri.Port);
          oConn=new System.Net.Sockets.Socket(oEndPoint.Address.AddressFamily,System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
          if(sBindSocketToIP!="")
          {
            // bind socket to selected IP
            try
            {
              System.Net.IPEndPoint  oBindEndPoint=new System.Net.IPEndPoint(System.Net.IPAddress.Parse(sBindSocketToIP),0);
              oConn.Bind(oBindEndPoint);
            } catch(Exception ex)
            {
              // A failed bind is logged and the connect still goes ahead from an address picked by
              // the system.
              Utils.WriteLine("Could not bind to IP={0} due to {1}",sBindSocketToIP,ex.ToString());

            }
          }

          // Receive and send timeouts are fixed at 5000 ms here, whatever the TimeOut property
          // holds.
          oConn.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout,5000);
          oConn.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout,5000);


          // step 2 - connect (and wait for callback)
          oConn.BeginConnect(oEndPoint, new AsyncCallback(EndConnect), this);
          // Returning false stops the ExecNextStep loop; EndConnect resumes the steps once the
          // connect completes.
          return false;
        }
      }
      catch(Exception e)
      {
        SetError(Torrimex.AdvHttpError.Connect,e);
        return false;
      }
      
      
      // Reaching this point means the existing socket is reused, so the state jumps straight to
      // Connected and the loop in ExecNextStep goes on to send the request.
      bKeepAliveUsed=true;
      oState=Torrimex.AdvHttpState.Connected;
      return true;
    }

    /// <summary>
    /// static class to receive incoming requests
    /// </summary>
    /// <param name="oAR"></param>
    static private void EndReceive(IAsyncResult oAR)
    {
      AdvHttpWebRequest oReq=null;
      bool bDone=false;
      try
      {
        oReq=(AdvHttpWebRequest)oAR.AsyncState;

        oReq.bLocked=true;
        if(oReq!=null && oReq.oConn!=null)
        {
                  oReq.oLastReceive=DateTime.Now;
          System.Net.EndPoint oEndPoint=oReq.oConn.RemoteEndPoint;
          
          int iBytes=oReq.oConn.EndReceive(oAR);
          oReq.iLastReadBytes=iBytes;
          if(iBytes>0)
          {
            oReq.iPackets++;
            oReq.iBytesReceived+=iBytes;
            try
            {
              oReq.Parse(iBytes);
              // an error in Parse has told the client already
              if(!oReq.IsError()) oReq.CallClient(); // we receive data, so response callback
            }
            catch(Exception e)
            {
              oReq.SetError(Torrimex.AdvHttpError.Protocol, e);
            }
            if(!oReq.IsError() && !oReq.bAborted)
            {
              int iContentLength=oReq.oHeaders.GetInt("Content-Length",0);
              // HEAD responses carry no body, so the expected length is zero and the request
              // completes as soon as the headers are done.
              if(oReq.sMethod=="HEAD") iContentLength=0; // to prevent read, will finish when headers are done
              // A plain body is complete once the Content-Length bytes have arrived; with no
              // Content-Length the read goes on until the server sends zero bytes, and a chunked
              // body ends when the final empty trailer line is seen.
              if( (oReq.bHeadersDone && iContentLength>=0 && iContentLength<=oReq.iDataLength && !oReq.bNoContentLength && (!oReq.bChunked || oReq.sMethod=="HEAD"))
                || (oReq.bChunked && oReq.bChunksDone)
                )
              {
                bDone=true;
              } else
              {
                oReq.BeginReceive();
              }
            } else bDone=true;
          }
          else // iBytes==0
          {
            // Zero bytes is an error when nothing at all has been received, or when the body is
            // shorter than its Content-Length; otherwise it just means the server closed the
            // connection, which ends a response sent without Content-Length.
            if(oReq.iPackets==0)
              oReq.SetError(Torrimex.AdvHttpError.Receiving,new Exception("Zero response from remote server"));
            else if(!oReq.bNoContentLength && !oReq.bChunked && oReq.sMethod!="HEAD" && oReq.iDataLength<oReq.iContentLength)
              oReq.SetError(Torrimex.AdvHttpError.Receiving,new Exception("Connection closed before the whole body was received"));
            bDone=true;
          }
        } else bDone=true;
        }
        catch(Exception e)
        {
          oReq.SetError(Torrimex.AdvHttpError.Receiving,e);
          bDone=true;
        }
        finally
        {
          if(oReq!=null) oReq.bLocked=false;
        }

        // An aborted request already ran ExecNextStep through SetError, so it is not set to Done
        // or stepped a second time.
        if(bDone && oReq!=null && oReq.oState!=Torrimex.AdvHttpState.Aborted)
        {
          oReq.oState=Torrimex.AdvHttpState.Done;
          oReq.ExecNextStep();
        }
    }
    
    /// <summary>
    /// This method parses iBytes last read bytes from main read buffer into our headers and into
    /// BodyRaw
    /// </summary>
    /// <param name="iBytes"></param>
    private void Parse(int iBytes)
    {
      try
      {
        int       iIndex;
        string    sShortCRC;

        for(int i=0;i<iBytes;i++)
        {
          if(!bHeadersDone)
          {
            if(iHeadersSize>=bHeadersBuf.Length)
            {
              SetError(Torrimex.AdvHttpError.Protocol, new Exception("Headers size exceeds maximum permitted - "+bHeadersBuf.Length.ToString()+" First few bytes are here: "+Encoding.Default.GetString(bHeadersBuf,0,100)));
              return;
            }

            // 2) Copy data from main read buffer into headers buffer
            bHeadersBuf[iHeadersSize]=bMainBuf[i];

             // skip at least crlf crlf
            if(iHeadersSize>=3 && bMainBuf[i]==10)
              if(bHeadersBuf[iHeadersSize-3]==13 && bHeadersBuf[iHeadersSize-2]==10 && bHeadersBuf[iHeadersSize-1]==13)
              {
                ParseHeaders();
                bHeadersDone=true;
              } else if(bHeadersBuf[iHeadersSize-1]==10)
              {
                ParseHeaders();
                bHeadersDone=true;
              }
            iHeadersSize++;
          } else // headers already done
          {
            if(!bChunked)
            {
              // Body bytes beyond DATA_BUFFER_SIZE fail the request as a protocol error, and
              // nothing is truncated.
              if(iDataBufSize>=bDataBuf.Length)
              {
                SetError(Torrimex.AdvHttpError.Protocol, new Exception("Data size exceeds maximum permitted - "+bDataBuf.Length.ToString()));
                return;
              }
              bDataBuf[iDataBufSize++]=bMainBuf[i];
              iDataLength++;
            }
            else
            {
              if(bChunkWait)
              {
              
                // A chunk size line is complete at LF once at least one byte is buffered and that
                // byte is CR; the size text is collected in bHeadersBuf, which is free again once
                // the headers are parsed.
                if(iChunkSizeDone>0 && bMainBuf[i]==10 && bHeadersBuf[iChunkSizeDone-1]==13)
                {
                  string sChunk="";
                  try
                  {
                    bChunkWait=false;
                    sChunk=Encoding.Default.GetString(bHeadersBuf,0,iChunkSizeDone).Trim();
                    // chunk extension is not in consideration, although if we find it
                    // for some reason we'll simply strip it away
                    iIndex=sChunk.IndexOf(';');
                    sShortCRC=sChunk;
                    if(iIndex!=-1) sShortCRC=sChunk.Substring(0,iIndex);
                    iChunkSizeDone=0;
                    // The size is hex with any ";extension" already cut off, so "1a;x=y" gives 26
                    // data bytes for the chunk.
                    iChunkSizeExpected=int.Parse(sShortCRC,System.Globalization.NumberStyles.HexNumber);
                    // A zero size marks the last chunk, so parsing moves on to the trailer lines
                    // and does not wait for another size line.
                    if(iChunkSizeExpected==0)
                    {
                      bChunksHeaders=true;
                      iChunkSizeDone=0;
                    }
                  }
                  catch(Exception e)
                  {
                    throw new Exception("Could not handle chunk header '("+sChunk.Length.ToString()+" bytes)' due to "+e.ToString());
                  }

                } else { bHeadersBuf[iChunkSizeDone++]=bMainBuf[i];
                         if(iChunkSizeDone>=bHeadersBuf.Length) throw new Exception("Chunk header size exceeds our buffer!");
                       }
              } else if(bChunksHeaders) // handle chunk final headers
              {
                // The trailer ends at an empty line, either CR LF LF or just LF after CR; once
                // bChunksDone is set, later bytes are checked again without being stored.
                if((iChunkSizeDone>=2) && bMainBuf[i]==10 && bHeadersBuf[iChunkSizeDone-1]==13 && bHeadersBuf[iChunkSizeDone-2]==10
                  || (iChunkSizeDone>=1) && bMainBuf[i]==10 && bHeadersBuf[iChunkSizeDone-1]==13
                  )
                  bChunksDone=true;
                else
                {
                  bHeadersBuf[iChunkSizeDone++]=bMainBuf[i];
                  if(iChunkSizeDone>=bHeadersBuf.Length) throw new Exception("Final chunk header size exceeds our buffer!");
                }
              }
              else // normal data handling - we are waiting for chunk end
              {
                  // Once iChunkSizeExpected data bytes are stored, the byte that arrives next is
                  // not stored; it starts the wait for the next size line, so the CR LF after
                  // chunk data is gathered into that size text and removed by Trim.
                  if(iChunkSizeDone<iChunkSizeExpected)
                  {
                    if(iDataBufSize>=bDataBuf.Length)
                    {
                      SetError(Torrimex.AdvHttpError.Protocol, new Exception("Data size exceeds maximum permitted - "+bDataBuf.Length.ToString()));
                      return;
                    }
                    bDataBuf[iDataBufSize++]=bMainBuf[i];
                    iDataLength++;
                    iChunkSizeDone++;
                  } else                           
                  {
                    bChunkWait=true;
                    iChunkSizeDone=0;
                  }
              }
            }
          }
        }
      }
      catch(Exception e)
      {
        SetError(Torrimex.AdvHttpError.Protocol,e);
      }
    }
    
    private void ParseHeaders()
    {
      // FILL HEADERS!!!
      string sRaw="";
      bool bFirst=true;
      int iIndex=-1;
      int iLast=0;
      for(int i=0;i<iHeadersSize;i++)
      {
        if(bHeadersBuf[i]==10)
        {
          // The CR before the LF is dropped; a header block using bare LF keeps the whole line.
          sRaw=Utils.FastString(bHeadersBuf,iLast,i-iLast-((i>iLast && bHeadersBuf[i-1]==13)?1:0));
          iLast=i+1;
          if(sRaw!="") // empty string means we are near end and this is actually 13,10
          {
            if(bFirst)
            {
              bFirst=false;

              // The status line is split at the first space into the protocol and the rest, so
              // "HTTP/1.1 404 Not Found" gives code 404 and text "Not Found".
              iIndex=sRaw.IndexOf(" ");
              if(iIndex==-1)
              {
                SetError(Torrimex.AdvHttpError.Protocol,new Exception("First line of HTTP response is not in expected format: "+sRaw));
                return;
              }
              sResponseHTTP=sRaw.Substring(0,iIndex).Trim();

              string sSecond=sRaw.Substring(iIndex+1,sRaw.Length-iIndex-1).Trim();
              iIndex=sSecond.IndexOf(" ");
              try
              {
                if(iIndex!=-1)
                {
                  // normal case should be "200 OK"
                  iResponseCode=int.Parse(sSecond.Substring(0,iIndex).Trim());
                  sResponseString=sSecond.Substring(iIndex+1,sSecond.Length-iIndex-1).Trim();
                } else
                {
                  // simple case is just "200"
                  iResponseCode=int.Parse(sSecond);
                  sResponseString=sSecond;
                }
              }
              catch(Exception e)
              {
                SetError(Torrimex.AdvHttpError.Protocol,new Exception("Failed to parse response code from. First line of HTTP response is not in expected format: "+sRaw+" \nActual Error: "+e.ToString()));
                return;
              }
            }else // !bFirst
            {
              iIndex=sRaw.IndexOf(":");
              // Header lines without a colon are ignored silently.
              if(iIndex!=-1) oHeaders.SetKey(sRaw.Substring(0,iIndex).Trim(), sRaw.Substring(iIndex+1,sRaw.Length-iIndex-1).Trim());
            }
            sRaw="";
          } // process if(sRaw!="")
        } // if(bHeadersBuf[i]==10)
      } // for

      if(string.Compare(oHeaders.GetString("Transfer-Encoding"),"chunked",true)==0)
      {
        bChunked=true;
        bChunkWait=true;
      }else { bChunked=false; bChunkWait=false; }

      // HTTP/1.0 replies and any Connection value containing "close" stop the socket from being
      // reused.
      if(oHeaders.GetString("Connection").ToLower().IndexOf("close")!=-1
        || sResponseHTTP=="HTTP/1.0") bMustClose=true; else bMustClose=false;


      iContentLength=oHeaders.GetInt("Content-Length",-1);
      if(iContentLength<0)
      {
        iContentLength=0;
        // Without Content-Length and without chunking, the end of the body is only known when the
        // server closes the connection, so the socket cannot be kept.
        if(!bChunked) { bNoContentLength=true;bMustClose=true; }
      }

      sResponseAbsoluteUri=oUri.AbsoluteUri;
      if(oHeaders.GetString("Content-Location","")!="")
      {
        try
        {
          // Content-Location is resolved relative to the request URI; a value that cannot be
          // parsed keeps the original URI.
          Uri oNewUri=new Uri(oUri,oHeaders.GetString("Content-Location",""));
          sResponseAbsoluteUri=oNewUri.AbsoluteUri;
        }
        catch{}
      }
      if(sResponseAbsoluteUri==null) sResponseAbsoluteUri="";
    }

    /// <summary>
    /// Starts receiving the response, may be called several times if more bytes are available
    /// to us
    /// </summary>
    public void BeginReceive()
    {
      try
      {
        oState=Torrimex.AdvHttpState.ReceivingResponse;
        oConn.BeginReceive(bMainBuf,0,bMainBuf.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(EndReceive), this);
      } catch(Exception e)
      {
        SetError(Torrimex.AdvHttpError.Receiving,e);
      }
    }

    static private void EndSend(IAsyncResult oAR)
    {
      AdvHttpWebRequest oReq=null;
      bool bOk=false;
      try
      {
        oReq=(AdvHttpWebRequest)oAR.AsyncState;
        oReq.oLastReceive=DateTime.Now;
        oReq.oState=Torrimex.AdvHttpState.RequestSent;
        oReq.iBytesSent+=oReq.oConn.EndSend(oAR);
        bOk=true;
      }
      catch(System.Net.Sockets.SocketException e)
      {
        oReq.SetError(Torrimex.AdvHttpError.Connect,e);
      }
      catch(System.ObjectDisposedException e)
      {
        oReq.SetError(Torrimex.AdvHttpError.Connect,e);
      }
      catch(Exception e)
      {
        oReq.SetError(Torrimex.AdvHttpError.Connect,e);
      }
      if(oReq!=null)
        if(!bOk) oReq.oState=Torrimex.AdvHttpState.Aborted;
        else
        {
          oReq.CallClient();
          oReq.ExecNextStep();
        }
    }

    /// <summary>
    /// Gets IP from DNS or from sResolvedIP if it is not empty
    /// </summary>
    /// <returns></returns>
    private bool BeginResolve()
    {
      try
      {
        oState=Torrimex.AdvHttpState.ResolvingDomain;
        if(sResolvedIP=="")
        {

          // EXTREMELY ANNOYING ERRORS WHEN TRY TO RESOLVE IP ADDRESSES!
          if(oUri.HostNameType==UriHostNameType.IPv4)
          {
            // An IPv4 literal host skips DNS and is used as the address directly.
            sResolvedIP=oUri.Host;
          }
          else
          {
            System.Net.Dns.BeginResolve(oUri.Host,new AsyncCallback(EndResolve),this);
            // Returning false leaves further steps to EndResolve, which calls ExecNextStep once
            // the DNS result arrives.
            return false;
          }
        }
      }
      catch(Exception e)
      {
        SetError(Torrimex.AdvHttpError.DNS,e);
      }
      
      oState=Torrimex.AdvHttpState.ResolvedDomain;
      // Returning true lets the caller's loop go on to connect; queuing the step as well would let
      // two threads act on ResolvedDomain and send the request twice.
      return true;
    }

    static private void EndResolve(IAsyncResult oAR)
    {
      AdvHttpWebRequest oReq=null;
      try
      {
        oReq=(AdvHttpWebRequest)oAR.AsyncState;
        oReq.oLastReceive=DateTime.Now;
        System.Net.IPHostEntry oAddr=System.Net.Dns.EndResolve(oAR);

        // Only the first address returned is used; an empty list throws, and the catch records
        // that as a DNS error.
        oReq.sResolvedIP=oAddr.AddressList[0].ToString();
        oReq.oState=Torrimex.AdvHttpState.ResolvedDomain;
        oReq.CallClient();
        oReq.ExecNextStep();
      }
      catch(Exception e)
      {
        oReq.SetError(Torrimex.AdvHttpError.DNS,e);
      }
    }

    private void SetError(Torrimex.AdvHttpError p_oError, Exception oEx)
    {
      oError=p_oError;
      sError=oEx.Message;
      Utils.WriteLine("Error (threadid="+System.Threading.Thread.CurrentThread.GetHashCode().ToString()+": "+oEx.ToString());
      // Aborting also sets bMustClose, so the socket is closed later and not reused for
      // keep-alive.
      PrepareToAbort(); // makes sure it will close connection, etc
      // PrepareToAbort has set the state to Aborted, so this ExecNextStep runs only the Aborted step,
      // which tells the client once.
      this.ExecNextStep(); // we are in sync so won't go anywhere, but will notify clients as needed
    }
    /// <summary>
    /// Returns true if we are currently connected to remote host and connection is open and ready to be reused
    /// (also indicates that connection was just used)
    /// </summary>
    /// <returns></returns>
    public bool IsConnected()
    {
      // WE SHOULD ALSO CHECK PORT/IP TO WHICH WE ARE CONNECTED!
      if(oConn==null) return false;
      return oConn.Connected;
    }
    /// <summary>
    /// Closes connection to remote host
    /// </summary>
    public void CloseConnection()
    {
      try
      {
        if(IsConnected()==true)
          oConn.Shutdown(System.Net.Sockets.SocketShutdown.Both);
      }
      catch(Exception e) { Utils.WriteLine("Could not close connection due to: "+e.ToString()); }
      finally
      {
        // a Shutdown that throws, as after a reset by the peer, still lets the socket close
        if(oConn!=null) oConn.Close();


        oConn=null;
      }
    }

    /// <summary>
    /// Time to abort at least *this* request (though its probably a good time for this instance as a whole)
    /// </summary>
    public void PrepareToAbort()
    {
      bAborted=true;
        bMustClose=true;
      oState=Torrimex.AdvHttpState.Aborted;
    }

    /// <summary>
    /// Immediately aborts current request (and does a full cleanup by closing socket)
    /// </summary>
    public void Abort()
    {
      bAborted=true;
      oState=Torrimex.AdvHttpState.Aborted;
      CloseConnection();
    }
    /// <summary>
    /// Call this function to determine if error was HTTP soft error (like 400, etc)
    /// </summary>
    /// <returns></returns>
    public bool IsSoftProtocolError()
    {
      if(iResponseCode>0)
        if(iResponseCode<200 || iResponseCode>=400) return true; else return false;
      return false;
    }
    /// <summary>
    /// Returns 'true' if this was actually IP address in URL
    /// </summary>
    /// <returns></returns>
    private bool IsIPAddress()
    {
      switch(oUri.HostNameType)
      {
        case UriHostNameType.IPv4: return true;
        default: return false;
      }
    }

    /// <summary>
    /// Release all resources (same as what destructed does) - this should only be called
    /// when AdvHttpRequest is used for keep-alive connections that are no longer needed
    /// </summary>
    public void Close()
    {
      CloseConnection();
      // After Close the buffers are null, so the instance cannot be used again.
      bHeadersBuf=null;
      bMainBuf=null;
      bRequest=null;
    } // EOF Close()

  } // EOF AdvHttpWebRequest class
} // EOF Namespace
