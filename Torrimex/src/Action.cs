/*
 * Builds, encrypts and sends request/response messages to a supernode, and decodes the replies. An
 * Action keeps string key/value pairs plus optional raw bytes; SaveToStream packs these behind a
 * one-byte ActionVersion header, and LoadFromStream reverses that layout. ActionManager serialises
 * an ActionRequest, sends it either over a reused raw TCP socket or as an HTTP POST to the first
 * configured node, and parses the reply into an ActionResponse. Only one direct-socket send runs
 * at a time, which the bDirectInUse flag and the lock in SendAction enforce; other sends fall back
 * to HTTP.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;

namespace Torrimex
{
	/// <summary>
	/// Action version class
	/// </summary>
	internal partial struct ActionVersion
	{
		/// <summary>
		/// The four widths sum to 8 bits, so the whole header fits one byte: bit 0 is the response
		/// flag, bit 1 the binary-data flag, bits 2-4 the major version and bits 5-7 the minor
		/// version.
		/// </summary>
		public static int RESPONSE_BITS = 1;
		public static int BINDATA_BITS = 1;
		public static int MAJ_VER = 3;
		public static int MIN_VER = 3;

		/// <summary>
		/// Each maximum is 2^width-1, for example (1&lt;&lt;3)-1 = 7 for a 3-bit field; it serves
		/// both as the section mask and as the clamp in the setters.
		/// </summary>
		public static int RESPONSE_MAX = (1 << RESPONSE_BITS)-1;
		public static int BINDATA_MAX = (1 << BINDATA_BITS)-1;
		public static int MAJVER_MAX = (1 << MAJ_VER)-1;
		public static int MINVER_MAX = (1 << MIN_VER)-1;

		public bool bResponse
		{
			get   { return ( oBits[oResponse] == 1 ); }
			set   { oBits[oResponse] = (value ? 1 : 0); }
		}

		public bool bBinData
		{
			get   { return ( oBits[oBinData] == 1 ); }
			set   { oBits[oBinData] = (value ? 1 : 0); }
		}

		public int iMajVer
		{
			get   { return oBits[oMajVer]; }

			set 
			{ 
				// Values above 7 are clamped to 7, so an oversized version cannot spill into the
				// minor-version bits.
				oBits[oMajVer] = (value > MAJVER_MAX ? MAJVER_MAX : value); 
			}
		}

		public int iMinVer
		{
			get { return oBits[oMinVer]; }

			set 
			{ 
				oBits[oMinVer] = (value > MINVER_MAX ? MINVER_MAX : value); 
			}
		}

		/// <summary>
		/// All sections lie within the low 8 bits, so casting to byte loses nothing that the
		/// setters can store.
		/// </summary>
		public byte GetData()
		{
			return (byte)oBits.Data;
		}

		/// <summary>
		/// The sections are chained in this order, each starting right after the previous one, and
		/// this order is the wire format. For example, byte 33 (binary 00100001) decodes as
		/// response true, no binary data, major 0, minor 1.
		/// </summary>
		public ActionVersion(byte iData)
		{
			oBits=new BitVector32(iData);
			oResponse=BitVector32.CreateSection((short)RESPONSE_MAX);
			oBinData=BitVector32.CreateSection((short)BINDATA_MAX,oResponse);
			oMajVer=BitVector32.CreateSection((short)MAJVER_MAX,oBinData);
			oMinVer=BitVector32.CreateSection((short)MINVER_MAX,oMajVer);
		}

		private BitVector32 oBits;
		private BitVector32.Section oResponse;
		private BitVector32.Section oBinData;
		private BitVector32.Section oMajVer;
		private BitVector32.Section oMinVer;

	}
  
	/// <summary>
	/// Class encapsulating actions -- note that ALL offsets are in bytes
	/// </summary>
	public class Action
	{
		/// <summary>
		/// These values are stamped into every outgoing header; LoadFromStream rejects any packet
		/// whose major version is not 0.
		/// </summary>
		private byte iMajVer=0;
		private byte iMinVer=1;

		//used internally
		protected bool bResponse=false;
		/// <summary>
		/// Only the low byte of this value goes on the wire, because SaveToStream casts it to byte.
		/// </summary>
		public ActionType iAction=ActionType.None; //action type
		public ActionPriority iPriority=ActionPriority.Normal;

		//calculated for info purposes only
		public int iPacketLength=0; //length of packet

		/// <summary>
		/// Maps string keys to string values. Lookups are case-sensitive. Once Close sets it to
		/// null, every data accessor and both stream methods throw.
		/// </summary>
		private Hashtable oData=new Hashtable(); //data
		//used for encrypted data
		private Random oRand=new Random();
		/// <summary>
		/// When non-empty, these bytes are appended unencrypted after the encrypted block, and the
		/// version's binary-data flag is set.
		/// </summary>
		public MemoryStream oBinData=new MemoryStream();

		/// <summary>
		/// Releases the data tables and the binary stream. The object cannot be used afterwards,
		/// because these fields become null.
		/// </summary>
		public void Close()
		{
			if ( oData != null ) 
			{
				oData.Clear();
				oData=null;
			}

			if ( oBinData != null ) 
			{
				oBinData.Close();
				oBinData=null;
			}

			if ( oKeysForIdx != null ) 
			{
				oKeysForIdx.Clear();
				oKeysForIdx=null;
			}

			if ( oKeysInvIdx != null ) 
			{
				oKeysInvIdx.Clear();
				oKeysInvIdx=null;
			}

			oRand=null;
		}

		/// <summary>
		/// indicates if this action is response
		/// </summary>
		/// <returns>true if so</returns>
		public bool IsResponse(){return bResponse;}

		/// <summary>
		/// indicates if this action is a request
		/// </summary>
		/// <returns>true if so</returns>
		public bool IsRequest(){return !bResponse;}

		/// <summary>
		/// Reset binary information store to empty
		/// </summary>
		public void ResetBinData() 
		{ 
			// Closes the old stream before replacing it, so any buffer a caller still holds from
			// GetBuffer stays readable but is no longer attached to this action.
			if ( oBinData != null ) oBinData.Close();
			oBinData=new MemoryStream(); 
		}
		/// <summary>
		/// Registers the short wire indices: AddKey assigns them in call order, so EmailAddress
		/// becomes "0", Offset becomes "1" and PrefDomains becomes "2". Both ends must register the
		/// same names in the same order.
		/// </summary>
		public Action()
		{
			AddKey("EmailAddress");
			AddKey("Offset");
			AddKey("PrefDomains");
		}

		/// <summary>
		/// The finalizer calls Close so the tables and stream are released even if the caller never
		/// closes the action.
		/// </summary>
		~Action()
		{
			Close();
		}

		/// <summary>
		/// Forward table (name to index) and inverse table (index to name). They are filled
		/// together, so each stays the mirror of the other.
		/// </summary>
		private Hashtable oKeysInvIdx=new Hashtable();
		private Hashtable oKeysForIdx=new Hashtable();
		
		/// <summary>
		/// The index is the table size before insertion, which makes indices consecutive decimal
		/// strings starting at "0".
		/// </summary>
		private void AddKey(string sKey)
		{
			string sIdx=oKeysForIdx.Count.ToString();
            
			oKeysForIdx[sKey]=sIdx;  
            oKeysInvIdx[sIdx]=sKey; 
			
		}

		/// <summary>
		/// Returns "" for an unregistered key, which tells SaveToStream to write the full key name
		/// instead.
		/// </summary>
		private string CheckKey(Object sKey)
		{
			if ( oKeysForIdx.Contains(sKey) )  
				return (string)oKeysForIdx[sKey]; 
			else return "";
		}

		/// <summary>
		/// A key read from the wire that equals a registered index, such as "1", is turned back
		/// into its full name. Data keys spelled as those digit strings would therefore load under
		/// a different name.
		/// </summary>
		private string CheckIdx(string iIdx)
		{
			if ( oKeysInvIdx.Contains(iIdx) )  
				return (string)oKeysInvIdx[iIdx]; 
			else return "";
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one registers no short keys, so every key is
		/// written by its full name and no index is mapped back on load.
		/// </summary>
		public Action(ActionType p_iAction)
		{
			iAction=p_iAction;
		}

		/// <summary>
		/// This shared secret is passed to both Utils.EncryptData and Utils.DecryptData, so sender
		/// and receiver must hold the same value.
		/// </summary>
		private string sCodePassword="CODE_PASSWORD_PLACEHOLDER";

		/// <summary>
		/// Add data by string key and value
		/// </summary>
		/// <param name="sKey">Key to use, has to be alphanum</param>
		/// <param name="sValue">Value</param>
		public void AddData(string sKey,string sValue){oData[sKey]=sValue.ToString();}

		/// <summary>
		/// Get data by key
		/// </summary>
		/// <param name="sKey">Key to use</param>
		/// <returns>Value</returns>
		public string GetData(string sKey,string sDefaultValue)
		{
			// Returns the default both when the key is absent and when it is stored as null.
			if ( oData[sKey]==null ) return sDefaultValue;
			return oData[sKey].ToString();
		}

		/// <summary>
		/// Get data by key
		/// </summary>
		/// <param name="sKey">Key to use</param>
		/// <returns>Value</returns>
		public string GetData(string sKey)
		{
			return GetData(sKey,"");
		}

		/// <summary>
		/// Get data by key
		/// </summary>
		/// <param name="sKey">Key to use</param>
		/// <returns>Value</returns>
		public int GetInt(string sKey,int iDefaultValue)
		{
			// For example, "42" gives 42, while a missing key, "" or "abc" gives the default,
			// because the parse failure is swallowed.
			if ( oData[sKey]==null || oData[sKey].ToString()=="" ) return iDefaultValue;
			try
			{
				int i=int.Parse(oData[sKey].ToString());
				return i;
			}
			catch
			{
			}
	
			return iDefaultValue;
		}

		/// <summary>
		/// Set a data field
		/// </summary>
		/// <param name="sKey">Key to use</param>
		/// <param name="sValue">Value</param>
		public void SetData(string sKey,string sValue){oData[sKey]=sValue;}

		/// <summary>
		/// Set a data field
		/// </summary>
		/// <param name="sKey">Key to use</param>
		/// <param name="sValue">Value</param>
		public void SetData(string sKey,int iValue){oData[sKey]=iValue.ToString();}

		/// <summary>
		/// Save action to a stream
		/// </summary>
		/// <returns>Stream with action inside</returns>
		public MemoryStream SaveToStream()
		{
			// The plaintext is laid out as: a UInt16 salt, an action byte, three 8-byte hashes
			// (requests only), then length-prefixed key/value string pairs ending with an empty
			// key. After encryption, the payload is the version byte, a UInt16 encrypted length
			// (only when binary data is present), the encrypted block, and finally the raw binary
			// bytes.
			MemoryStream oStream=new MemoryStream();
			MemoryStream oData=null;
			MemoryStream oPayLoad=null;

			try
			{
				BinaryWriter oOutput=new BinaryWriter(oStream);
				// The header starts from 0 and only the fields set below are filled in, so any
				// unused bits stay clear.
				ActionVersion oVersion=new ActionVersion(0);
				oVersion.bResponse=IsResponse();
				oVersion.iMajVer=this.iMajVer;
				oVersion.iMinVer=this.iMinVer;
				if ( oBinData!=null && oBinData.Length>0 ) oVersion.bBinData=true;

				// The random salt sits inside the encrypted block, so two identical actions still
				// encrypt differently. Next(0,65535) gives 0 to 65534.
				oOutput.Write((UInt16)oRand.Next(0,65535));
				oOutput.Write((byte)iAction);
				// note that salt is encrypted too!
				if ( IsRequest() )
				{
					// Requests need all three hashes: a null hash fails on its Length check and an
					// empty one throws, so requests should come from CreateAction, which fills
					// them in.
					WriteHash(oOutput,(string)this.oData["EmailAddressHash"]);
					WriteHash(oOutput,(string)this.oData["PasswordHash"]);
					WriteHash(oOutput,(string)this.oData["NodeHash"]);
				}

				// Pairs are written in Hashtable enumeration order; the reader is keyed, so order
				// does not matter. Every value must be non-null, because BinaryWriter rejects null
				// strings.
				foreach(Object oKey in this.oData.Keys)
				{
					// remove authentication info
					if ( IsAuthElement((string)oKey) ) continue;
					
					string sIdx=CheckKey(oKey);

					if ( sIdx!="" ) oOutput.Write(sIdx);
					else oOutput.Write((string)oKey);

					oOutput.Write((string)this.oData[oKey]);
				}
				// The empty string marks the end of the pairs, so an empty key can never be
				// stored.
				oOutput.Write("");

				// now generate encrypted stuff
				oStream.Position=0;
				// The position is rewound first so encryption starts at the salt rather than at
				// the end of the stream.
				oData=Utils.EncryptData(sCodePassword,oStream);

				oPayLoad=new MemoryStream();
				BinaryWriter oFinalOut=new BinaryWriter(oPayLoad);
				// write version
				oFinalOut.Write((byte)oVersion.GetData());

				// Without this prefix the reader assumes the encrypted block fills the rest of the
				// stream. Because it is written as UInt16, the encrypted block must stay below
				// 65536 bytes.
				if ( oVersion.bBinData ) 
					oFinalOut.Write((UInt16)oData.Length);

				oFinalOut.Write(oData.GetBuffer(),0,(int)oData.Length);

				if ( oVersion.bBinData ) 
					oFinalOut.Write(oBinData.GetBuffer(),0,(int)oBinData.Length);

				// The returned stream is left open with its position at the end; callers read it
				// through GetBuffer and Length.
				iPacketLength=(int)oPayLoad.Length;
			}
			catch(Exception oE)
			{
				throw oE;
			}
			finally
			{
				// Only the intermediate plaintext and encrypted streams are closed here; the
				// payload belongs to the caller.
				if ( oStream!=null )
				{
					oStream.Close();
					oStream=null;
				}
				if ( oData!=null )
				{
					oData.Close();
					oData=null;
				}
			}
			return oPayLoad;
		}

		/// <summary>
		/// Converts the hex string to raw bytes so that each hash takes a fixed width on the wire,
		/// which ReadHash depends on.
		/// </summary>
		private void WriteHash(BinaryWriter oBW,string sHash)
		{
			if ( sHash.Length==0 ) throw new Exception("Zero length hash!");

			byte[] oData=Utils.Hex2Bin(sHash);
			oBW.Write(oData,0,oData.Length);
		}

		/// <summary>
		/// Always reads exactly 8 bytes, matching one binary hash as written by WriteHash, and
		/// returns it as hex.
		/// </summary>
		private string ReadHash(BinaryReader oBR)
		{
			byte[] oData=new byte[8];
			oData=oBR.ReadBytes(oData.Length);
			return Utils.Bin2Hex(oData);
		}

		/// <summary>
		/// These three keys travel in fixed slots ahead of the pairs, so they are skipped in the
		/// pair list.
		/// </summary>
		private bool IsAuthElement(string sElement)
		{
			switch(sElement)
			{
				case "EmailAddressHash":
				case "PasswordHash":
				case "NodeHash":
					return true;

			}
			return false;
		}

		/// <summary>
		/// Load action from stream
		/// </summary>
		/// <param name="oStream">Stream</param>
		public void LoadFromStream(MemoryStream oStream)
		{
			// The stream must be positioned at the version byte. Any failure is rethrown as a
			// single exception whose message embeds the original.
			MemoryStream oData=null;
			MemoryStream oEncrypted=null;
			BinaryReader oInput=null;

			if ( oStream.Length==0 ) throw new Exception("No data!");

			iPacketLength=(int)oStream.Length;

			try
			{
				oInput=new BinaryReader(oStream);
				// The version byte is read before anything else, because its flags decide how the
				// rest is framed.
				ActionVersion oVersion=new ActionVersion(oInput.ReadByte());

				if ( this.iMajVer!=oVersion.iMajVer )
					throw new Exception("Incorrect major version "+oVersion.iMajVer.ToString()+
						" when we expect "+iMajVer.ToString());

				// With no binary data, the encrypted block is everything after the version byte;
				// for example, a 101-byte stream gives 100 bytes.
				ushort iDataLen=0;
				if ( oVersion.bBinData ) iDataLen=oInput.ReadUInt16();
				else iDataLen=(ushort)(oStream.Length-1);

				oEncrypted=new MemoryStream();
				Utils.CopyBuffer(oStream,oEncrypted,iDataLen);

				// Decryption runs on a separate copy so that the original stream stays positioned
				// just past the encrypted block, where the binary bytes begin.
				oData=Utils.DecryptData(sCodePassword,oEncrypted);
				oData.Position=0;
				BinaryReader oI=new BinaryReader(oData);
				
				try
				{
					// The salt is read only to step past it; its value is not used.
					UInt16 iRand=oI.ReadUInt16();
					this.iAction=(ActionType)oI.ReadByte();

					// Auth hashes are present only in requests, mirroring SaveToStream.
					if ( !oVersion.bResponse ) //load authentication elements
					{
						this.oData["EmailAddressHash"]=ReadHash(oI);
						this.oData["PasswordHash"]=ReadHash(oI);
						this.oData["NodeHash"]=ReadHash(oI);
					}


					// Reads pairs until the empty-key terminator; a missing terminator ends in an
					// end-of-stream exception.
					while( true )
					{
						string sKey=oI.ReadString();
						if ( sKey=="" ) break;

						string sResult=CheckIdx(sKey);
						if ( sResult!="" ) sKey=sResult;

						this.oData[sKey]=oI.ReadString();
					}

					if ( oVersion.bBinData )
					{
						if ( oBinData==null ) oBinData=new MemoryStream();
						// Binary length is the total minus the encrypted block, the version byte
						// and the 2-byte length field; for example, 110 - 100 - 1 - 2 gives 7
						// bytes.
						Utils.CopyBuffer(oStream,oBinData,(int)(oStream.Length-iDataLen-1-2));
					}
				}
				finally
				{
					if ( oI!=null ) oI.Close();
				}
			}
			catch(Exception e)
			{
				throw new Exception("Failed to load action from stream: "+e.ToString());
			}
			finally
			{
				if ( oData!=null )
				{
					oData.Close();
					oData=null;
				}

				if ( oEncrypted!=null )
				{
					oEncrypted.Close();
					oEncrypted=null;
				}

				oInput=null;
			}
		}
	}
  
	/// <summary>
	/// Action request -- sent to supernodes
	/// </summary>
	public class ActionRequest : Action
	{
		private int iActionID{set{SetData("ActionID",value.ToString());}get{return int.Parse(GetData("ActionID"));}}
		private string sFileName{get{return GetData("FileName");}set{SetData("FileName",value);}}
		private string sCallBack{get{return GetData("CallBack");}set{SetData("CallBack",value);}}

		/// <summary>
		/// Uses the base constructor that registers no short keys, so such requests send every key
		/// by its full name.
		/// </summary>
		public ActionRequest(ActionType p_iAction):base(p_iAction)
		{
		}

		public ActionRequest()
		{
			bResponse=false;
		}
	}

	/// <summary>
	/// Action response - sent from supernodes to us
	/// </summary>
	public class ActionResponse : Action
	{
		/// <summary>
		/// The code is stored as a decimal string; a missing or unparsable value reads as
		/// InternalError.
		/// </summary>
		public ActionResponseCode iResponseCode
		{
			get{return (ActionResponseCode)this.GetInt("ResponseCode",(int)ActionResponseCode.InternalError);}
			set{this.SetData("ResponseCode",((int)value).ToString());}
		}
		public string sErrMsg{get{return GetData("sErrMsg","");}set{SetData("sErrMsg",value.ToString());}}
		/// <summary>
		/// int.Parse throws if a non-numeric WaitTime was received; a missing value reads as 0.
		/// </summary>
		public int iWaitTime{get{return int.Parse(GetData("WaitTime","0"));}set{SetData("WaitTime",value.ToString());}}
		public string sRedirectedToURL{get{return GetData("RedirectedToURL");}set{SetData("RedirectedToURL",value.ToString());}}

		/// <summary>
		/// Runs the base parameterless constructor, so responses map the short indices back to key
		/// names.
		/// </summary>
		public ActionResponse()
		{
			bResponse=true;
		}
	}
  
	/// <summary>
	/// Object managing actions
	/// </summary>
	public class ActionManager
	{
		private class AsyncActionSocket
		{		
			public AsyncActionSocket()
			{
			}
		}



		/// <summary>
		/// Carries one request across a thread boundary for the callback overload of SendAction.
		/// </summary>
		private class AsyncAction
		{
			ActionRequest oAR=null;
			ActionResponseCallback oCallback=null;
			ActionManager oAM=null;

			public AsyncAction(ActionManager p_oAM,ActionRequest p_oAR,ActionResponseCallback p_oCallback)
			{
				oAM=p_oAM;
				oAR=p_oAR;
				oCallback=p_oCallback;
			}

			/// <summary>
			/// Runs on its own background thread and performs a blocking send. The callback is
			/// skipped once ShutDown has been called, but the send itself is still carried out.
			/// </summary>
			public void SendAction()
			{
				Utils.SetThreadAsBackground();
				ActionResponse oARes=oAM.SendAction(oAR);
				if ( !oAM.bShutDown ) oCallback(oARes);
			}
		}

		/// <summary>
		/// Callback for action response
		/// </summary>
		/// <param name="oARes"></param>
		///<remarks>CALLBACK MUST BE THREAD SAFE!</remarks>	
		public delegate void ActionResponseCallback(ActionResponse oARes);

		private const string ACTION_MANAGER_VERSION="v0.5.0";
		private const string ACTION_MANAGER_USERAGENT="MJ12AM/"+ACTION_MANAGER_VERSION+" (http://www.torrimex.example/projects/dsearch/mj12am.php?)";

		/// <summary>
		/// Only the first element is used, through its ToString, as the supernode address URI.
		/// </summary>
		private ArrayList oNodes;
		private string sEmailAddress;
		private string sPassword;
		public string sBindSocketToIP="";

		/// <summary>
		/// Given in seconds; it becomes the HTTP request timeout and the idle limit of the
		/// direct-socket read loop.
		/// </summary>
		public int iTimeOut=5; //timeout in seconds

		public string sHttpUserName="";
		public string sHttpPassword="";

		private string sNodeHash="";
		/// <summary>
		/// The credentials are kept in plain form and hashed again on every CreateAction call.
		/// </summary>
		public ActionManager(ArrayList p_oNodes,ref string p_sEmailAddress,ref string p_sPassword,string p_sNodeHash,int p_iTimeOut)
		{
			oNodes=p_oNodes;
			sEmailAddress=p_sEmailAddress;
			sPassword=p_sPassword;
			sNodeHash=p_sNodeHash;
			iTimeOut=p_iTimeOut;
		}
		
		/// <summary>
		/// Closes the direct connection socket
		/// </summary>
		public void CloseSocket(){DisConnect();}

		/// <summary>
		/// When true, HTTP requests ask for keep-alive and add the custom keep-alive header.
		/// </summary>
		public bool bKeepAlive=false;
	

		/// <summary>
		/// Shuts down ActionManager, closes connections & uninitialises resources
		/// </summary>
		/// <remarks>Calling this method will abort sending actions on background</remarks>
		public void ShutDown()
		{
			// Only sets the flag; threads already sending keep going and just drop their
			// callbacks.
			try
			{
				bShutDown=true;
			}
			catch
			{}
		
		}

		public bool bShutDown=false; //set to true to shut down ActionManager

		/// <summary>
		/// Updates user authentification details if we change password etc.
		/// </summary>
		/// <param name="p_sEmailAddress">Email address</param>
		/// <param name="p_sPassword">Password</param>
		public void UpdateAuthDetails(string p_sEmailAddress,string p_sPassword)
		{
			sEmailAddress=p_sEmailAddress;
			sPassword=p_sPassword;
		}

		/// <summary>
		/// The web proxy to use to send requests.
		/// </summary>
		/// <param name="p_oProxy">The proxy to use.</param>
		public void SetProxy(System.Net.WebProxy p_oProxy)
		{
			oProxy = p_oProxy;
		}

		/// <summary>
		/// Add actio to execute in order of descending priority
		/// </summary>
		/// <param name="oAction">Action</param>
		/// <returns>True if action was added</returns>
		public bool AddAction(ActionRequest oAR)
		{
			if ( oAR.iPriority<=ActionPriority.Low )
			{
			}

			return true;
		}

		/// <summary>
		/// Get email address hash, ALWAYS use method instead of oAC.EmailAddressHash as we host a copies of both hashes
		/// </summary>
		/// <returns></returns>
		public string GetEmailAddressHash()
		{
			// The address is trimmed and lower-cased before hashing, so case and surrounding
			// spaces do not change the hash.
			return Hashes.GetCRC64Hash(sEmailAddress.ToLower().Trim());
		}

		/// <summary>
		/// Get password hash, ALWAYS use method instead of oAC.PasswordHash as we host a copies of both hashes
		/// </summary>
		/// <returns></returns>
		public string GetPassWordHash()
		{
			// The password is also lower-cased, so passwords that differ only in letter case
			// produce the same hash.
			return Hashes.GetCRC64Hash(sPassword.ToLower().Trim());
		}

		/// <summary>
		/// Get node hash after automatic registration
		/// </summary>
		/// <returns></returns>
		public string GetNodeHash()
		{
			return sNodeHash;
		}

		//sends action and dictates action results when done
		public void SendAction(ActionRequest oAR,ActionResponseCallback oCallback)
		{
			// Returns at once; the response arrives on a new thread, so the callback must be
			// thread-safe.
			AsyncAction oAAC=new AsyncAction(this,oAR,oCallback);
			
			Thread oThread=new Thread(new ThreadStart(oAAC.SendAction));
			oThread.Start();	
		}

		/// <summary>
		/// Generate a response structure for our action
		/// </summary>
		/// <returns>Return prepopulated action structure</returns>
		public ActionRequest CreateAction(ActionType oActionType)
		{
			// Pre-fills the three auth hashes that SaveToStream requires for every request.
			ActionRequest oAC=new ActionRequest(oActionType);
			oAC.SetData("EmailAddressHash",GetEmailAddressHash());
			oAC.SetData("PasswordHash",GetPassWordHash());
			oAC.SetData("NodeHash",GetNodeHash());
            
			return oAC;

		}

		/// <summary>
		/// A connected socket is reused only if it was last used less than this many seconds ago;
		/// otherwise it is closed and reopened.
		/// </summary>
		static int DIRECT_CONNECTION_EXPIRY_TIME=10; //no of seconds we will wait for new connection
		private void ConnectTo(string sHost,int iPort)
		{
			// oLastConnect is refreshed after every send, so expiry is measured from the last use,
			// not from when the socket was first opened.
			if ( oSocket != null && oSocket.Connected)
			{
				//we can just use existing one
				if ( DateTime.Compare(DateTime.Now,oLastConnect.AddSeconds(DIRECT_CONNECTION_EXPIRY_TIME))<0 )
					return;
				else 
					DisConnect();
			}

			if ( oSocket == null ) 
				oSocket =new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

			// Binding to port 0 lets the system choose the local port. A bind failure is logged
			// and the connect goes ahead from the default address.
			if ( sBindSocketToIP!="" )
			{
				try
				{
					System.Net.IPEndPoint oEP=new System.Net.IPEndPoint(System.Net.IPAddress.Parse(sBindSocketToIP),0);
					oSocket.Bind(oEP);
				}
				catch(Exception e)
				{
					Utils.WriteLine("Could not bind to IP={0} due to {1}",sBindSocketToIP,e.ToString());
				}
			}
			


			System.Net.IPEndPoint oRemoteEndPoint=new System.Net.IPEndPoint(GetSuperPeerIP(sHost), iPort);

			oSocket.Blocking=true;
			oSocket.Connect(oRemoteEndPoint);
		}

		Hashtable oDNScache=new Hashtable();

		private System.Net.IPAddress GetSuperPeerIP(string sHost)
		{
			// The first address resolved for each host is cached for the lifetime of the manager
			// and never refreshed.
			if ( oDNScache.Contains(sHost) ) return (System.Net.IPAddress)oDNScache[sHost];
			IPHostEntry oHost=Dns.Resolve(sHost);

			oDNScache[sHost]=(System.Net.IPAddress)oHost.AddressList[0];
			return (System.Net.IPAddress)oDNScache[sHost];
		}

		/// <summary>
		/// Errors are logged, not thrown, so this can run inside catch blocks. oSocket is set to
		/// null so the next ConnectTo creates a fresh socket.
		/// </summary>
		private void DisConnect()
		{
			try
			{
				if ( oSocket != null )
				{
					if ( oSocket.Connected ) oSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
					oSocket.Close();
					oSocket=null;
				}
			}
			catch(Exception oE)
			{
				Utils.WriteLine("Failed to shutdown socket due to: "+oE.ToString());
			}
		}

		/// <summary>
		/// Tells if direct connection can be used (no HTTP overhead)
		/// </summary>
		public bool bUseDirectConnection=true;

		/// <summary>
		/// Determines if we use async sockets (about 20 times faster than otherwise)
		/// </summary>
		public bool bUseAsyncSockets=true;


		/// <summary>
		/// Claimed under the lock in SendAction and cleared at the end of
		/// SendActionViaDirectConnect, so only one direct send runs at a time.
		/// </summary>
		private bool bDirectInUse=false;


		private DateTime oLastConnect=DateTime.Now; //time when we last connected to something

		System.Net.Sockets.Socket oSocket=null;
		private ActionResponse SendActionViaDirectConnect(ActionRequest oAR)
		{
			// Every failure is turned into a response code instead of an exception.
			ActionResponse oActionResponse=new ActionResponse();
			MemoryStream oReply=new MemoryStream();
			bDirectInUse=true;
			try
			{
				MemoryStream oFinal=oAR.SaveToStream();
				
				Uri oPeerURI=new Uri(GetSuperPeerAddress());
				ConnectTo(oPeerURI.Host,oPeerURI.Port);
				oLastConnect=DateTime.Now;

				MemoryStream oH=new MemoryStream();
				BinaryWriter oBW=new BinaryWriter(oH);
				// Byte 255 followed by the UInt32 payload length frames the request on the raw
				// connection.
				oBW.Write((byte)255); //direct connection signifier
				oBW.Write((UInt32)(oFinal.Length)); //length

				oSocket.Send(oH.GetBuffer(),(int)oH.Length,System.Net.Sockets.SocketFlags.None);
				oSocket.Send(oFinal.GetBuffer(),(int)oFinal.Length,System.Net.Sockets.SocketFlags.None);
				
				byte[] oBuf=new byte[1024];
				// Polls every 5 ms. iWaited resets whenever data arrives, so the timeout limits
				// idle time, not total time; with iTimeOut of 5 that means about 5000 ms without
				// data.
				int iNap=5; //freq. of reads in milisecs
				int iTimeOut=this.iTimeOut*1000; //how long we can wait in total
				int iWaited=0;

				int iDataLength=-1;

				while(true)
				{
					if ( oSocket.Available>0 )
					{
						int iRead=oSocket.Receive(oBuf,System.Net.Sockets.SocketFlags.None);
						if ( iRead>0 ) 
						{
							iWaited=0;
											
							oReply.Write(oBuf,0,iRead);
							// The reply starts with a 4-byte length read with BitConverter, so the
							// body is complete once the buffer holds that length plus 4.
							if ( iDataLength==-1 && oReply.Length>=4) 
								iDataLength=BitConverter.ToInt32(oReply.GetBuffer(),0);

							// For example, a prefix of 120 ends the loop once 124 bytes have
							// arrived.
							if ( oReply.Length>=iDataLength+4 ) //have we got all?
							{
								break;
							}
						}
						else 
						{
							// Receive returns 0 when the peer closes the connection; the loop then
							// ends with whatever data has arrived.
							break;
						}
					}
					
					if ( iWaited>iTimeOut ) 
						throw new Exception("Socket timeout -- did not receive answer from node within "+(iTimeOut/1000).ToString()+" secs");

					Thread.Sleep(iNap);
					iWaited+=iNap;
				}
				oBuf=null; //free memory
				
				try
				{
					//skip the lenght
					oReply.Position=4;
					oActionResponse.LoadFromStream(oReply);
				}
				catch(Exception e)
				{
					// The socket is dropped so that leftover reply bytes cannot be read as part of
					// the next reply. sErrMsg is left empty in this case.
					DisConnect();
					oActionResponse.iResponseCode=ActionResponseCode.BadResponse;
					Utils.WriteLine("Bad response from superpeer (bytes sent: "+
						oFinal.Length.ToString()+", bytes received: "+oReply.Length.ToString()+"), error: "+e.ToString());
				}

			}
			catch(SocketException e)
			{
				// A socket error closes the connection so the next send opens a fresh one.
				DisConnect();
				oActionResponse.iResponseCode=ActionResponseCode.ConnectivityProblem;
				oActionResponse.sErrMsg=e.ToString();
				Utils.WriteLine("Could not execute action "+oAR.iAction.ToString()+" - "+e.ToString());
			}
			catch(Exception e)
			{
				// a reply that comes after the timeout must not be read as the next one's
				DisConnect();
				oActionResponse.iResponseCode=ActionResponseCode.InternalError;
				oActionResponse.sErrMsg=e.ToString();
				Utils.WriteLine("Could not execute action "+oAR.iAction.ToString()+" - "+e.ToString());
			}
			// This is reached after every caught failure, so the direct path is always released.
			bDirectInUse=false;

			return oActionResponse;
		}

		private string GetSuperPeerAddress()
		{
			// Always the first node; an empty list throws, and the send methods report that as
			// InternalError.
			return oNodes[0].ToString();
		}

		System.Net.WebProxy oProxy = null;

		/// <summary>
		/// Posts the serialised request and reads the whole reply body into memory before decoding
		/// it.
		/// </summary>
		private ActionResponse SendActionViaHTTP(ActionRequest oAR)
		{
			ActionResponse oActionResponse=new ActionResponse();

			Stream oStream=null;
			BinaryReader oInput=null;
			MemoryStream oResult=null;
			Stream oReqStream=null;
			HttpWebResponse oWebResponse=null;
			System.Net.WebProxy oP = null;
			MemoryStream oTStream=null;
			System.Net.HttpWebRequest oRequest=null;
			string sAddress="";
			try
			{ 

				oTStream=oAR.SaveToStream();
				string sPeerAddress=GetSuperPeerAddress();
				sAddress=sPeerAddress;
				// The fixed script path is appended to the node URI, so the configured address
				// must not end with a slash.
				sAddress+="/cgi-bin/act.cgi";

				Uri oURI=new Uri(sAddress);
				oRequest = (HttpWebRequest)HttpWebRequest.Create(oURI);

				oRequest.Method="POST";
				oRequest.ContentType="application/octet-stream";

				// Basic authentication is added only when a user name is set, and any user name
				// also disables direct sends in IsDirectConnect.
				if ( sHttpUserName!="" )
					oRequest.Headers.Add("Authorization","Basic "+Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes( sHttpUserName+":"+sHttpPassword )));

				oRequest.UserAgent=ACTION_MANAGER_USERAGENT;
				oRequest.ProtocolVersion = System.Net.HttpVersion.Version11;
				oRequest.Timeout=iTimeOut*1000;

				oRequest.KeepAlive=bKeepAlive;

				if ( oRequest.KeepAlive ) oRequest.Headers.Add("EVSARIA-Keep-Alive","true");


				// A proxy given through SetProxy takes priority; otherwise whatever Utils.GetProxy
				// returns is used.
				if ( oProxy!=null )
					oRequest.Proxy=oProxy;
				else
				{
					oP = Utils.GetProxy();
					if ( oP!=null ) oRequest.Proxy = oP;
				}

				// ContentLength must be set before GetRequestStream, and it must equal the exact
				// number of bytes written.
				oRequest.ContentLength=oTStream.Length;
				oReqStream=oRequest.GetRequestStream();
				oReqStream.Write(oTStream.GetBuffer(),0,(int)oTStream.Length);

				oWebResponse = (HttpWebResponse)oRequest.GetResponse();
				oStream=oWebResponse.GetResponseStream();
				oInput=new BinaryReader(oStream);
				oResult=new MemoryStream();

				byte[] oBuf=new byte[1024];
				// Reads until Read returns 0, meaning the server has closed the body.
				while(true)
				{
					int iRead=oInput.Read(oBuf,0,oBuf.Length);
					if ( iRead>0 ) oResult.Write(oBuf,0,iRead);
					else 
					{
						break;
					}
				}
				oBuf=null;

				try
				{
					oResult.Position=0;
					oActionResponse.LoadFromStream(oResult);
				}
				catch(Exception e)
				{
					oActionResponse.iResponseCode=ActionResponseCode.BadResponse;
					Utils.WriteLine("Bad response from superpeer (bytes sent: "+
						oTStream.Length.ToString()+", bytes received: "+oResult.Length.ToString()+"), error: "+e.ToString());
				}
			}
			catch(WebException e)
			{
				// Network-level failures are reported as ConnectivityProblem with the short
				// exception message, not the full trace.
				oActionResponse.iResponseCode=ActionResponseCode.ConnectivityProblem;
				oActionResponse.sErrMsg=e.Message;
				Logger.Error("Could not execute action "+oAR.iAction.ToString()+" - "+e.ToString());
			}
			catch(Exception e)
			{
				oActionResponse.iResponseCode=ActionResponseCode.InternalError;
				oActionResponse.sErrMsg=e.ToString();
				Logger.Error("Could not execute action "+oAR.iAction.ToString()+" - "+e.ToString());
			}
			finally
			{
				// Each resource is closed independently, so whichever were created get released
				// even after a partial failure.
				if ( oResult!=null )
				{
					oResult.Close();
					oResult=null;
				}

				if ( oInput!=null )
				{
					oInput.Close();
					oInput=null;
				}

				if ( oStream!=null )
				{
					oStream.Close();
					oStream=null;
				}

				if ( oWebResponse!=null )
				{
					oWebResponse.Close();
					oWebResponse=null;
				}
				if ( oRequest!=null ) oRequest=null;
				if ( oReqStream!=null )
				{
					oReqStream.Close();
					oReqStream=null;
				}
				if ( oP!=null ) oP=null;
				if ( oTStream!=null )
				{
					oTStream.Close();
					oTStream=null;
				}
			}
			return oActionResponse;
		}

		/// <summary>
		/// The finalizer calls Close so an open direct socket is shut down even if the caller never
		/// closes the manager.
		/// </summary>
		~ActionManager()
		{
			Close();
		}

		/// <summary>
		/// Does the same socket teardown as DisConnect and may be called repeatedly, since oSocket
		/// becomes null.
		/// </summary>
		public void Close()
		{
			try
			{
				if ( oSocket!=null )
				{
					if ( oSocket.Connected ) oSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
					oSocket.Close();
					oSocket=null;
				}
			}
			catch(Exception oE)
			{
				Utils.WriteLine("Could not shut down socket due to "+oE.ToString());
			}
		}

		/// <summary>
		/// Send action and get action response sychronously NOTE THAT THIS IS POSSIBLE 
		/// IN BACKGROUND AND CALLER MUST BE THREAD SAFE
		/// </summary>
		/// <param name="oAR">Action request</param>
		/// <returns>Action request</returns>
		public ActionResponse SendAction(ActionRequest oAR){ return SendAction(oAR,true);}

		//determines if we use direct connections
		bool IsDirectConnect(ActionRequest oAR,bool bDirectUpload){
			// bAD is always false here, so only UploadDataBarrel actions qualify, and only when
			// there is no HTTP user, direct mode is on, no proxy is set and the socket is free.
			bool bAD=false; //allow downloads
			if ( bDirectUpload &&
				(!bDirectInUse) && 
				sHttpUserName=="" && 
				bUseDirectConnection && 
				!Utils.IsProxySet() )  //uploads can be direct only when no proxy
				if ( oAR.iAction==ActionType.UploadDataBarrel || bAD ) return true;

			return false;
		}
		
		public ActionResponse SendAction(ActionRequest oAR,bool bDirectUpload)
		{
			// the in-use check and taking the socket are one step, so two threads never share it
			bool bDirect=false;
			lock(this)
				if ( IsDirectConnect(oAR,bDirectUpload) )
					bDirect=bDirectInUse=true;
			if ( bDirect )
				return SendActionViaDirectConnect(oAR);
			
			// Any action that does not qualify for the direct path, or finds it busy, goes over
			// HTTP.
			return SendActionViaHTTP(oAR);
		}

		public string GetResponseDescription(ActionResponse oAR)
		{
			// Maps each response code to user-facing text; codes not listed fall through to an
			// unknown-error message that includes sErrMsg.
			if ( oAR.iResponseCode==ActionResponseCode.AllDone )
				return "Operation was successful!";

			if ( oAR.iResponseCode==ActionResponseCode.BusyTryLater )
				return "Server is too busy - try later!";

			if ( oAR.iResponseCode==ActionResponseCode.FileSubmissionOK )
				return "File submission was successful!";

			if ( oAR.iResponseCode==ActionResponseCode.NotAuthorised )
				return "Attempt was rejected as user is not authorised - check if you spelled your email and password correctly!";

			if ( oAR.iResponseCode==ActionResponseCode.NotRegistered )
				return "Attempt was rejected as user is not registered - check if you spelled your email correctly!";

			if ( oAR.iResponseCode==ActionResponseCode.BadResponse )
				return "Bad response: "+oAR.sErrMsg;
			
			if ( oAR.iResponseCode==ActionResponseCode.BadRequest )
				return "Bad request: "+oAR.sErrMsg;
						
			if ( oAR.iResponseCode==ActionResponseCode.InCorrectVersion )
				return "Incorrect version - check for upgrades to your software!";
			
			if ( oAR.iResponseCode==ActionResponseCode.NotSupportedAction )
				return "This action was not supported - check for upgrades to your software!";
						
			if ( oAR.iResponseCode==ActionResponseCode.InternalError )
				return "Internal error on server - notify admin if it persists!";
						
			if ( oAR.iResponseCode==ActionResponseCode.NoMoreURLsAvailable )
				return "No more URLs available or won't be issued to you until you start returning back the data!";
						
			if ( oAR.iResponseCode==ActionResponseCode.AlreadyRegistered )
				return "A user already registered with this email! If you want\n to update user settings, then use update, not new registration!";
						
			if ( oAR.iResponseCode==ActionResponseCode.ConnectivityProblem )
				return "Could not connect to supernode - connection down or your proxy not setup?";
						
			if ( oAR.iResponseCode==ActionResponseCode.PasswordTooWeak )
				return "The password you have chosen is too weak - it must be at least 6 chars long!";
						
			 return "Unknown error: "+oAR.sErrMsg;
		}
	}
  
	/// <summary>Class returned from web query</summary>
	public class PeerActionRequest
	{
		/// <summary>
		/// Bundles a request, its response and two query results so they can be released together.
		/// </summary>
		public ActionRequest oAR;
		public ActionResponse oARes;
		/// <summary>
		/// The constructor never sets this field, so it stays null unless assigned directly.
		/// </summary>
		public object oWebSer;
		public QueryResult oMemberInfo=null;
		public QueryResult oPeerInfo=null;

		public PeerActionRequest(ActionRequest p_oAR,ActionResponse p_oARes,QueryResult p_oMemberInfo,QueryResult p_oPeerInfo)
		{
			oAR=p_oAR; oARes=p_oARes;
			oMemberInfo=p_oMemberInfo;
			oPeerInfo=p_oPeerInfo;
		}

		~PeerActionRequest()
		{
			Close();
		}

		/// <summary>
		/// Closes and clears each member that is still set, so a second call or the finalizer does
		/// nothing more.
		/// </summary>
		public void Close()
		{
			if (oAR != null)
			{
				oAR.Close();
				oAR = null;
			}
			if (oARes != null)
			{
				oARes.Close();
				oARes = null;
			}
			if (oMemberInfo != null)
			{
				oMemberInfo.Close();
				oMemberInfo = null;
			}
			if (oPeerInfo != null)
			{
				oPeerInfo.Close();
				oPeerInfo = null;
			}
		}
	}
}
