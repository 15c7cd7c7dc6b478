/*
 * Gathers the program's shared static helpers: console output that can be rerouted to delegates,
 * HTTP requests and downloads that go through one proxy setting, TripleDES encryption to hex text,
 * MD5 hashing, hex and URL encoding, small binary file formats, domain and IP parsing, INI and
 * command-line parsing, and thread, process and system readings. State lives in static fields that
 * every caller shares: the startup directory, the proxy strings, the write redirection, the remote
 * idle time, and cached Process and PerformanceCounter objects. RedirectWrites must run before
 * output is to go anywhere but the console, and SetProxy before requests that need the proxy. Many
 * helpers swallow exceptions and return 0, "" or nothing instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace Torrimex
{
	/// <summary>
	/// Basic utility methods
	/// </summary>
	public partial class Utils
	{
		/// <summary>
		/// Returns the startup directory
		/// </summary>
		/// <returns></returns>
		public static string GetStartUpDirectory ()
		{
			// The first call caches the current directory, so a later change of the working
			// directory does not move it; because the field is public, assigning it before the
			// first call overrides the value.
			if (STARTUP_DIRECTORY=="") STARTUP_DIRECTORY = Directory.GetCurrentDirectory();
			return STARTUP_DIRECTORY;
		}

		/// <summary>
		/// Static variable to store the startup directory
		/// </summary>
		public static string STARTUP_DIRECTORY = "";

		/// <summary>
		/// Win32 call that fills three byte counts for the volume holding the given directory;
		/// GetFreeDiskSpaceInMB only uses the first one, the bytes free to the caller.
		/// </summary>
		[DllImport ("kernel32.dll")]
		public static extern bool GetDiskFreeSpaceEx (string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

		/// <summary>
		/// Increments a hash by integer field
		/// </summary>
		/// <param name="oStats">Hashtabel</param>
		/// <param name="sVar">Hash key</param>
		public static void IncStats (Hashtable oStats, string sVar)
		{
			AddStats(oStats, sVar, 1);
		}

		/// <summary>
		/// Add a value to an oStats hashtable key
		/// </summary>
		/// <param name="oStats">Hashtabel</param>
		/// <param name="sVar">Hash key</param>
		/// <param name="iVal">Value to add</param>
		public static void AddStats (Hashtable oStats, string sVar, int iVal)
		{
			// A missing key starts at iVal; an existing value must be a boxed int, or the cast
			// throws InvalidCastException. Example: keys absent, then AddStats(s,"hits",5) and
			// IncStats(s,"hits") leave 6.
			object oVal = oStats [sVar];

			if (oVal==null)
				oStats [sVar] = iVal;
			else
				oStats [sVar] = (int) oVal + iVal;
		}

		/// <summary>
		/// Stringifies stats
		/// </summary>
		/// <param name="oStats"></param>
		/// <returns></returns>
		public static string DumpStats (Hashtable oStats)
		{
			StringBuilder sbRes = new StringBuilder();

			// Lines come in the Hashtable's own enumeration order, not in insertion order; every
			// key must be a string and every value an int, e.g. "hits: 1,234\n".
			foreach (string sVar in oStats.Keys)
				sbRes.Append (string.Format ("{0}: {1}\n", sVar, MakeNiceNumber ((int) oStats [sVar])));

			return sbRes.ToString();
		}

		/// <summary>
		/// Performs a time of day compare of an old date with seconds delay
		/// </summary>
		/// <param name="oDate">Old date</param>
		/// <param name="iExpirySeconds">How many seconds delay</param>
		/// <returns>True if more than iExpirySeconds elapsed</returns>
		public static bool IsExpired (DateTime oDate, int iExpirySeconds)
		{
			// True only when oDate plus the delay is strictly earlier than now. Example: oDate
			// 10:00:00 with 30 seconds is expired at 10:00:31 but not at exactly 10:00:30.
			return (DateTime.Compare (oDate.AddSeconds (iExpirySeconds), DateTime.Now) < 0);
		}

		/// <summary>
		/// An inline move of files that works across
		/// </summary>
		/// <param name="sFrom"></param>
		/// <param name="sTo"></param>
		public static void Move (string sFrom, string sTo)
		{
			// File.Move throws when the destination exists, so any old target is deleted first; if
			// the move then fails, that old target is already gone.
			if (File.Exists (sTo)) File.Delete (sTo);
			File.Move (sFrom, sTo);
		}

		/// <summary>
		/// Calculates rate from MovingStats
		/// </summary>
		/// <param name="oMV"></param>
		/// <param name="iLastSecs"></param>
		/// <returns></returns>
		public static int GetRate (MovingStats oMV, int iLastSecs)
		{
			int iTimes=0;
			int iResult=0;
			// GetRecentSum fills the count and the sum for the last iLastSecs seconds. Division by
			// 1024 happens before the multiply by 1000, so it truncates early: iResult 10240 and
			// iTimes 2000 give 10240*8=81920, /1024=80, *1000=80000, /2000=40. The arithmetic
			// stays within int only while iResult*8 fits.
			oMV.GetRecentSum (iLastSecs, out iTimes, out iResult);
			if (iTimes>0)
				return (iResult*8/1024*1000 / iTimes);
			else
				return (0);
		}

		/// <summary>
		/// Outputs system memory usage
		/// </summary>
		/// <returns></returns>
		public static int GetMemoryUsage ()
		{
			// WorkingSet is in bytes; two divisions by 1024 give whole megabytes, rounded down.
			return ((int) (System.Environment.WorkingSet/1024/1024));
		}

		/// <summary>
		/// Calculates uptime
		/// </summary>
		/// <param name="p_oStartUp"></param>
		/// <returns></returns>
		public static string CalcUpTime (DateTime p_oStartUp)
		{
			// Math.Abs turns a start time in the future into a positive count of seconds as well.
			int iSeconds = Math.Abs ((int) ((DateTime.Now.Ticks - p_oStartUp.Ticks) / TimeSpan.TicksPerSecond));

			string sUpTime = "";

			int iDays = 0;
			int iHours = 0;
			int iMins = 0;
			int iSecs = 0;

			int iDaySize=3600*24;
			int iHourSize=3600;
			int iMinsSize=60;

			// Days, hours and minutes are peeled off in turn, each step leaving the remainder.
			// Example: 90061 seconds gives 1 day (86400), then 1 hour (3600), then 1 min (60),
			// then 1 sec.
			iDays = iSeconds / iDaySize;
			iSeconds -= iDays * iDaySize;

			iHours = iSeconds / iHourSize;
			iSeconds -= iHours * iHourSize;

			iMins = iSeconds / iMinsSize;
			iSeconds -= iMins * iMinsSize;

			iSecs=iSeconds;

			// NOW CONSTRUCT UPTIME
			if (iDays>0)
				sUpTime+=(iDays+" day"+(iDays>1?"s ":" "));

			if (iHours>0)
				sUpTime+=(iHours+" hour"+(iHours>1?"s ":" "));

			if (iMins>0)
				sUpTime+=(iMins+" min"+(iMins>1?"s ":" "));

			// Days, hours and minutes appear only when nonzero, but seconds always do, so a fresh
			// start reads "0 sec" and 90061 reads "1 day 1 hour 1 min 1 sec"; only counts above 1
			// get the plural "s".
			sUpTime+=(iSecs+" sec"+(iSecs>1?"s":""));

			return (sUpTime);
		}

		/// <summary>
		/// Indicates if Proxy is set
		/// </summary>
		/// <returns></returns>
		public static bool IsProxySet ()
		{
			// Whitespace alone counts as no proxy, matching the test in GetProxy.
			if (sProxyAddress.Trim()=="") return false;
			return true;
		}

		/// <summary>
		/// Sets Proxy address
		/// </summary>
		/// <param name="p_sProxyAddress"></param>
		public static void SetProxy (string p_sProxyAddress, string p_sProxyUserName, string p_sProxyPassWord)
		{
			// These static fields are shared by the whole process; GetProxy reads them again on
			// every request, so a change takes effect for the next request made.
			sProxyAddress = p_sProxyAddress;
			sProxyUserName = p_sProxyUserName;
			sProxyPassWord = p_sProxyPassWord;
		}

		/// <summary>
		/// Returns relative directory location (to running point)
		/// </summary>
		/// <param name="p_sPath"></param>
		/// <returns></returns>
		public static string ResolveDirectory (string p_sPath)
		{
			// Both slash kinds become the platform separator first, so "data/logs" and "data\logs"
			// resolve alike.
			string sResultPath = PlatformisePath (p_sPath);

			if (STARTUP_DIRECTORY=="") STARTUP_DIRECTORY = Directory.GetCurrentDirectory();

			// Absolute paths are returned without combining; only relative ones are anchored to
			// the cached startup directory, not to the current directory at call time.
			if (Path.IsPathRooted (sResultPath)) return sResultPath;

			sResultPath =  Path.Combine (GetStartUpDirectory(), sResultPath);

			if (((Path.GetFileName (sResultPath)=="") &&
				(sResultPath.Length>0) &&
				(sResultPath [sResultPath.Length-1]!='\\') &&
				(sResultPath [sResultPath.Length-1]!=Path.DirectorySeparatorChar)))
				sResultPath+=Path.DirectorySeparatorChar;

			return sResultPath;
		}

		/// <summary>
		/// Returns the server's free disk space in MB
		/// </summary>
		/// <param name="sDrive"></param>
		/// <returns></returns>
		public static int GetFreeDiskSpaceInMB (string sDrive)
		{
			ulong lpFreeBytesAvailable, lpTotalNumberOfBytes, lpTotalNumberOfFreeBytes;
			lpFreeBytesAvailable = lpTotalNumberOfBytes = lpTotalNumberOfFreeBytes = 0;

			try
			{
				// The boolean result is not checked; a failed call or an exception leaves the
				// counts at zero, which the next test handles.
				GetDiskFreeSpaceEx (sDrive, out lpFreeBytesAvailable, out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);
			}
			catch
			{
			}
		
			// Whenever the free or total count comes back zero, a fixed 2000 MB is reported in its
			// place and a notice is written through WriteLine.
			if ((lpFreeBytesAvailable==0)||(lpTotalNumberOfBytes==0))
			{
				WriteLine ("Disk reported zero memory available -- we assume its a bug and pretend there is still 2Gb free -- if you ever see this message then please let me know :-/");
				lpFreeBytesAvailable = 2000ul * 1024 * 1024;
			}

			// Bytes become whole megabytes, e.g. 5,368,709,120 bytes gives 5120.
			return ((int) (lpFreeBytesAvailable/1024/1024));
		}

		/// <summary>
		/// Updates remote server's idle time
		/// </summary>
		/// <param name="iTime"></param>
		public static void UpdateRemoteIdleTime (int iTime)
		{
			// The given value is honoured by GetIdleTime for the next REMOTE_IDLE_TIME_TIMEOUT
			// seconds only; each call pushes that expiry forward again.
			iRemoteIdleTime = iTime;
			oRemoteIdleTimeExpires = DateTime.Now.AddSeconds (REMOTE_IDLE_TIME_TIMEOUT);
		}

		/// <summary>
		/// Layout for GetLastInputInfo: cbSize must hold the struct size before the call, and
		/// dwTime receives the tick count of the last user input.
		/// </summary>
		public struct LASTINPUTINFO
		{
			public int cbSize;
			public int dwTime;
		}

		/// <summary>
		/// Seconds for which a value passed to UpdateRemoteIdleTime stays in effect.
		/// </summary>
		public const int REMOTE_IDLE_TIME_TIMEOUT = 60;	// after this time a remote idle time is not relevant

		/// <summary>
		/// -1 marks that no remote idle time has been given yet, so GetIdleTime ignores it.
		/// </summary>
		public static int iRemoteIdleTime = -1;
		public static DateTime oRemoteIdleTimeExpires = DateTime.Now;

		[DllImport("USER32.DLL", SetLastError = true)]
		private static extern bool GetLastInputInfo(ref LASTINPUTINFO ii);

		/// <summary>
		/// Indicates how long system has been idle
		/// </summary>
		/// <returns></returns>
		public static int GetIdleTime()
		{
			LASTINPUTINFO last = new LASTINPUTINFO();
			// The call fails unless cbSize is the marshalled size of the struct, so it is set
			// before the call.
			last.cbSize = Marshal.SizeOf(last);
			if(GetLastInputInfo(ref last))
			{
				// Environment.TickCount and dwTime are both in milliseconds, so their difference
				// divided by 1000 gives whole seconds of local idleness.
				int iLocalIdleTime = (System.Environment.TickCount-last.dwTime)/1000;

				// The remote value wins only when it is set, not yet expired and smaller than the
				// local one. Example: local idle 300, remote 20 given 10 seconds ago, so 20 is
				// returned; after 60 seconds without an update, 300 is returned again.
				if ((iRemoteIdleTime>=0)&&(DateTime.Compare(DateTime.Now, oRemoteIdleTimeExpires)<0)&&(iRemoteIdleTime<iLocalIdleTime))
					return iRemoteIdleTime;

				return iLocalIdleTime;
			}
			else
				return 0;
		}

		/// <summary>
		/// Fast byte[] to string conversion
		/// </summary>
		/// <param name="bStringBuffer"></param>
		/// <param name="iFrom"></param>
		/// <param name="iLength"></param>
		/// <returns></returns>
		public static unsafe string FastString (byte[] bStringBuffer, int iFrom, int iLength)
		{
			// The buffer is pinned at element 0 and the string ctor reads iLength bytes from
			// offset iFrom, decoding them with the system's default code page; an empty array
			// throws at the element access.
			fixed (byte *pSrc = &bStringBuffer[0])
			{
				return (new string ((sbyte *) pSrc, iFrom, iLength));
			}
		}	

		/// <summary>
		/// Performs a very fast data copy
		/// </summary>
		/// <param name="src"></param>
		/// <param name="srcIndex"></param>
		/// <param name="dst"></param>
		/// <param name="dstIndex"></param>
		/// <param name="count"></param>
		private static unsafe void FastCopy (byte[] src, int srcIndex, byte[] dst, int dstIndex, int count)
		{
			if (src == null || srcIndex < 0 ||
				dst == null || dstIndex < 0 || count < 0)
				throw new System.ArgumentException();
                
			Int32 srcLen = src.Length;
			Int32 dstLen = dst.Length;
			
			if (srcLen - srcIndex < count ||
				dstLen - dstIndex < count)
				throw new System.ArgumentException();
                
			// The following fixed statement pins the location of src and dst in memory
			fixed (byte* pSrc = src, pDst = dst)
			{
				byte* pPData = pSrc + srcIndex;
				byte* pPData_dataAvail = pDst + dstIndex;
                
				for (int x = 0; x < count/4; x++)
				{
					*((int *)pPData_dataAvail) = *((int *)pPData);
					pPData_dataAvail += 4;
					pPData += 4;
				}
                    
				for (int x = 0; x < count%4; x++)
				{
					*pPData_dataAvail = *pPData;
					pPData_dataAvail++;
					pPData++;
				}
			}
		}

		/// <summary>
		/// Loads an Int Array
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public static int[] LoadArray (string sFileName)
		{
			// A missing file yields null rather than an exception; the layout read is the one
			// SaveArray writes, an Int32 count followed by that many Int32 values.
			if (File.Exists (sFileName)==false) return null;

			FileIO oIO = new FileIO();
			oIO.OpenFileForBinaryReading (sFileName);
			// The leading count sizes the array, so a truncated file fails while reading the
			// elements, after the array has been allocated.
			int[] iArray = new int [oIO.oBR.ReadInt32()];
			for (int iI=0; iI<iArray.Length; iI++)
				iArray [iI] = oIO.oBR.ReadInt32();
			oIO.CloseFile();

			return iArray;
		}

		/// <summary>
		/// Loads a string array from a file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public static string[] LoadStringArray (string sFileName)
		{
			if (File.Exists (sFileName)==false) return null;

			FileIO oIO = new FileIO();
			oIO.OpenFileForBinaryReading (sFileName);
			// Same layout as LoadArray, but each element is a length-prefixed string as
			// BinaryWriter writes it.
			string[] sArray = new string [oIO.oBR.ReadInt32()];
			for (int iI=0; iI<sArray.Length; iI++)
				sArray [iI] = oIO.oBR.ReadString();
			oIO.CloseFile();

			return sArray;
		}

		/// <summary>
		/// Saves an Int Array
		/// </summary>
		/// <param name="sFileName"></param>
		/// <param name="iArray"></param>
		public static void SaveArray (string sFileName, int[] iArray)
		{
			FileIO oIO = new FileIO();
			oIO.OpenNewFileForWriting (sFileName);
			// The count is written first so LoadArray can size its array before reading the
			// values.
			oIO.oBW.Write (iArray.Length);
			for (int iI=0; iI<iArray.Length; iI++)
				oIO.oBW.Write (iArray [iI]);
			oIO.CloseFile();
		}

		/// <summary>
		/// Saves an string to a file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <param name="sArray"></param>
		public static void SaveArray (string sFileName, string[] sArray)
		{
			FileIO oIO = new FileIO();
			oIO.OpenNewFileForWriting (sFileName);
			// Strings go out length-prefixed, which LoadStringArray reads back with ReadString; a
			// null element makes BinaryWriter throw.
			oIO.oBW.Write (sArray.Length);
			for (int iI=0; iI<sArray.Length; iI++)
				oIO.oBW.Write (sArray [iI]);
			oIO.CloseFile();
		}

		/// <summary>
		/// A function to add DB columns strong type conversion
		/// </summary>
		/// <param name="oDT"></param>
		/// <param name="sName"></param>
		/// <param name="oType"></param>
		public static void AddCol (DataTable oDT, string sName, object oType)
		{
			DataColumn oCol = new DataColumn();
			// The column type is the runtime type of the sample object, found again by its full
			// name: passing 0 gives an Int32 column and "" a String column. Type.GetType resolves
			// a bare name only for types it can find without an assembly name.
			oCol.DataType = System.Type.GetType(oType.GetType().ToString());
			oCol.ColumnName = sName;
			oDT.Columns.Add(oCol); 		
		}

		public static string CRLF="\r\n";

		/// <summary>
		/// Gets the platform string
		/// </summary>		
		/// <returns></returns>
		public static string GetPlatform ()
		{		
			return "Win32 specific running on "+Environment.OSVersion.ToString();
		}

		/// <summary>
		/// A generic data encryption method that uses triple DES library, any password, and hex output
		/// </summary>		
		/// <param name="sPassword">Encryption password</param>
		/// <param name="sData">Raw data</param>
		/// <returns></returns>
		public static string EncryptData (string sPassword, string sData)
		{
			// The text becomes bytes with Encoding.Default; DecryptData turns the result back with
			// the same encoding.
			return EncryptData (sPassword, Encoding.Default.GetBytes (sData));
		}
		
		/// <summary>
		/// Writes file header using magic letters
		/// </summary>
		/// <param name="oBW"></param>
		/// <param name="cMagicLetters"></param>
		/// <param name="sVersion"></param>
		public static void WriteHeader (BinaryWriter oBW, char[] cMagicLetters, string sVersion)
		{
			// The header is the magic chars followed by two bytes taken from the first and third
			// chars of sVersion, so "1.2" writes the bytes 1 and 2; the version must have the
			// single-digit form "d.d", or byte.Parse throws.
			oBW.Write (cMagicLetters);
			oBW.Write (byte.Parse (sVersion.Substring(0,1)));
			oBW.Write (byte.Parse (sVersion.Substring(2,1)));
		}

		/// <summary>
		/// Writes 24 bit int value
		/// </summary>
		/// <param name="oBW"></param>
		/// <param name="iValue"></param>
		public static void Write24Bits (BinaryWriter oBW, uint iValue)
		{
			// BitConverter gives the machine's byte order; on a little-endian machine the three
			// lowest bytes are written, e.g. 70000 (0x011170) writes 70 11 01, and anything from
			// 16,777,216 up loses its top byte.
			byte[] bBuffer = BitConverter.GetBytes (iValue);
			oBW.Write (bBuffer, 0, 3);
		}

		/// <summary>
		/// Read 24bit value mored to 32 bit
		/// </summary>
		/// <param name="oBR"></param>
		/// <returns></returns>
		public static int Read24Bits (BinaryReader oBR)
		{
			byte[] bBuffer = new byte [4];
			// The fourth byte stays zero, so the result is always in 0..16,777,215; if the stream
			// ends early, the bytes not read also stay zero.
			oBR.Read (bBuffer, 0, 3);

			return (BitConverter.ToInt32 (bBuffer, 0));
		}
	
		/// <summary>
		/// Verifies magic letters and also returns the version string
		/// </summary>
		/// <param name="oBR"></param>
		/// <param name="cMagicLetters"></param>
		/// <param name="sVersion"></param>
		/// <returns></returns>
		public static string ReadHeader (BinaryReader oBR, char[] cMagicLetters, string sVersion)
		{
			char[] cLoadedLetters = new char [2];
			// Exactly two chars are read and compared, so only the first two magic letters count,
			// and they must be encoded as one byte each to line up with what WriteHeader wrote.
			cLoadedLetters = oBR.ReadChars (2);
		
			if (cLoadedLetters[0]!=cMagicLetters[0] || cLoadedLetters[1]!=cMagicLetters[1])
				throw (new Exception ("Incorrect magic letters '"+cLoadedLetters[0]+cLoadedLetters[1]+"'!"));

			string sVersionNumber = oBR.ReadByte().ToString() + "." + oBR.ReadByte().ToString();
			// Only the first character of the major version is compared: with sVersion "1.5", a
			// file of "1.0" loads while "2.0" throws.
			if (sVersionNumber[0]!=sVersion[0])
				throw (new Exception ("Bad version "+sVersionNumber+", current support is for "+sVersion));

			return sVersionNumber;
		}

		/// <summary>
		/// A generic data encryption method that uses triple DES library, any password, and hex output
		/// </summary>		
		/// <param name="sPassword">Encryption password</param>
		/// <param name="bData">Raw data</param>
		/// <returns></returns>
		public static string EncryptData (string sPassword, byte[] bData)
		{
			// Key and IV both come from the password alone, so the same password and data always
			// give the same hex output.
			byte[] bKey = GetKey (sPassword);

			using (TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider())
			{
				using (MemoryStream oDTS = new MemoryStream())
				{
					provider.Key = bKey;
					provider.IV = GetIVector (sPassword);
				
					using (CryptoStream cs = new CryptoStream(oDTS, provider.CreateEncryptor(), CryptoStreamMode.Write))
					{
						cs.Write (bData, 0, bData.Length);
						cs.FlushFinalBlock();

						// GetBuffer can be longer than the data, so only oDTS.Length bytes are
						// turned into hex; this is done inside the using, before cs is disposed
						// and closes oDTS.
						byte[] bInternal = oDTS.GetBuffer();
						return Bin2Hex (bInternal, (int) oDTS.Length);
					}
				}
			}
		}

		/// <summary>
		/// A generic data encryption method that uses triple DES library, any password, and internal memory stream
		/// </summary>
		/// <param name="sPassword">Encryption password</param>
		/// <param name="oData">Raw data</param>
		/// <returns>Memory stream with encrypted data</returns>
		public static MemoryStream EncryptData (string sPassword, MemoryStream oData)
		{
			byte[] bKey = GetKey (sPassword);
			// GetBuffer returns the whole backing array, so only oData.Length bytes are encrypted
			// and the source position is ignored.
			byte[] bData = oData.GetBuffer();
			using (TripleDESCryptoServiceProvider oProvider = new TripleDESCryptoServiceProvider())
			{
				MemoryStream oDTS = new MemoryStream();
				oProvider.Key = bKey;
				oProvider.IV = GetIVector (sPassword);
				// The CryptoStream is not disposed, so oDTS is not closed with it and can be
				// handed back open.
				CryptoStream cs = new CryptoStream(oDTS, oProvider.CreateEncryptor(), CryptoStreamMode.Write);
				cs.Write (bData, 0, (int) oData.Length);
				cs.FlushFinalBlock();

				// The returned stream's position is at its end after the writes; a caller must
				// rewind it before reading.
				return oDTS;
			}
		}

		/// <summary>
		/// Returns the 24 byte key for the password, padded in front with spaces; a password of eight
		/// chars or fewer leaves two key parts alike, which TripleDES refuses as weak, so such a key is
		/// derived from the password instead
		/// </summary>
		/// <param name="sPassword"></param>
		/// <returns></returns>
		private static byte[] GetKey (string sPassword)
		{
			// The password is padded at the front with spaces to 24 chars, and a longer one is cut
			// to its first 24: "abc" becomes 21 spaces followed by "abc".
			byte[] bKey = Encoding.Default.GetBytes (sPassword.PadLeft (24, ' ').Substring (0, 24));
			if (TripleDES.IsWeakKey (bKey))
				bKey = new Rfc2898DeriveBytes (sPassword, GetIVector (sPassword)).GetBytes (24);

			return bKey;
		}

		/// <summary>
		/// Returns the IVector for the password by simply adding 0 prefixes
		/// </summary>
		/// <param name="sPassword"></param>
		/// <returns></returns>
		private static byte[] GetIVector (string sPassword)
		{
			// The password is padded at the front with spaces to 8 chars and only its first 8
			// bytes are kept, so passwords that share their first 8 chars share the IV.
			byte[] bKey =  Encoding.Default.GetBytes (sPassword.PadLeft (8, ' '));
			byte[] bResult = new byte [8];
			for (int iI=0; iI<8; iI++)
				bResult [iI] = bKey [iI];

			return bResult;
		}

		/// <summary>
		/// A generic data decryption method that uses triple DES library, any password and hex output
		/// </summary>
		/// <param name="sPassword">Encryption password</param>
		/// <param name="sData">Encrypted/ Hex encoded data</param>
		/// <returns>Decrypted data</returns>
		public static string DecryptData (string sPassword, string sData)
		{
			byte[] bKey = GetKey (sPassword);
			byte[] bIV = GetIVector (sPassword);
			// Hex2Bin reads uppercase hex, the form Bin2Hex and so EncryptData produce.
			byte[] bData = Hex2Bin (sData);

			using (TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider())
			{
				MemoryStream oDTS = new MemoryStream();
				CryptoStream cs = new CryptoStream(oDTS, provider.CreateDecryptor(bKey, bIV), CryptoStreamMode.Write);			
				cs.Write (bData, 0, bData.Length);
				// The padding check happens here, so a wrong password or damaged data can throw a
				// CryptographicException from this call.
				cs.FlushFinalBlock();

				byte[] bInternal = oDTS.GetBuffer();
				// Only oDTS.Length bytes are decoded, with the same Encoding.Default the string
				// overload of EncryptData used.
				return Encoding.Default.GetString (bInternal, 0, (int) oDTS.Length);
			}
		}
		
		/// <summary>
		/// A generic data decryption method that uses triple DES library, any password and internal memory stream
		/// </summary>
		/// <param name="sPassword">Encryption password</param>
		/// <param name="oData">Encrypted data</param>
		/// <returns>Memory stream containing decrypted data</returns>
		public static MemoryStream DecryptData (string sPassword, MemoryStream oData)
		{
			byte[] bKey = GetKey (sPassword);
			byte[] bIV = GetIVector (sPassword);
			// As in the encrypting overload, only oData.Length bytes of the backing array are
			// used.
			byte[] bData = oData.GetBuffer();

			using (TripleDESCryptoServiceProvider oProvider = new TripleDESCryptoServiceProvider())
			{
				MemoryStream oDTS = new MemoryStream();
				CryptoStream cs = new CryptoStream(oDTS, oProvider.CreateDecryptor(bKey, bIV), CryptoStreamMode.Write);			
				cs.Write (bData, 0, (int) oData.Length);
				cs.FlushFinalBlock();

				// The CryptoStream is left undisposed so oDTS stays open; its position is at the
				// end and must be reset before reading.
				return oDTS;
			}
		}

		/// <summary>
		/// Used to copy buffers sizes which can be different
		/// </summary>
		/// <param name="oFrom"></param>
		/// <param name="oTo"></param>
		/// <param name="iLength"></param>
		public static void CopyBuffer (MemoryStream oFrom, MemoryStream oTo, int iLength)
		{
			byte[] bBuffer = new byte [4096]; // note: local to avoid threading issues
			int iTotal = 0;
			for(;;)
			{
				// Each read asks for at most what is left of iLength. Example with iLength 10000:
				// reads of 4096, 4096 and 1808, then a request for 0 returns 0 and ends the loop;
				// a shorter source ends it earlier.
				int iRead	= oFrom.Read(bBuffer, 0, iTotal+bBuffer.Length<iLength?bBuffer.Length:iLength-iTotal);
				if(iRead<=0) break;
				oTo.Write(bBuffer, 0, iRead);
				iTotal += iRead;
			}

			bBuffer = null;
		}

		/// <summary>
		/// Returns a new WebProxy using the static Proxy strings
		/// </summary>
		/// <returns></returns>
		public static System.Net.WebProxy GetProxy ()
		{
			// Returning null means GetHttpRequest sets no proxy at all on its request.
			if (sProxyAddress.Trim()=="")
				return null;

			System.Net.WebProxy oNewProxy = new System.Net.WebProxy (sProxyAddress);
			// Credentials are attached only for a non-blank user name; the name is trimmed, the
			// password is used as given.
			if ((sProxyUserName!=null)&&(sProxyUserName.Trim()!=""))
				oNewProxy.Credentials = new System.Net.NetworkCredential (sProxyUserName.Trim(), sProxyPassWord);

			return oNewProxy;
		}

		/// <summary>
		/// Generic HTTP request API
		/// </summary>
		/// <param name="sRequestedURL"></param>
		/// <returns></returns>
		public static HttpWebRequest GetHttpRequest (string sRequestedURL)
		{
			HttpWebRequest oRequest = (HttpWebRequest) HttpWebRequest.Create (sRequestedURL);
			// A null from GetProxy is assigned as well, so the request connects directly, not
			// through any default proxy; GetURL, by contrast, only replaces the proxy when one is
			// set.
			oRequest.Proxy = GetProxy();

			return oRequest;
		}

		/// <summary>
		/// Stores delegated class
		/// </summary>
		public delegate void DelegatedWrite (string sLine, params object[] aoParams);
		public delegate void DelegatedWriteLine (string sLine, params object[] aoParams);
		public delegate string DelegatedReadLine (string sDefault);

		private static bool bConsoleOutPut = true;
		private static object oDelegatedWriteLine = null;
		private static object oDelegatedWrite = null;
		private static object oDelegatedReadLine = null;

		private static string sProxyAddress="";
		private static string sProxyUserName="";
		private static string sProxyPassWord="";

		/// <summary>
		/// Allows for Write and WriteLine method redirection, if called then Console.Write and Console.WriteLine will be disabled
		/// </summary>
		/// <param name="oWriteLine">WriteLine method (string, params object[]) that will be called to replace static one</param>
		/// <param name="oWrite">Write method (string, params object[]) that will be called to replace static one</param>
		public static void RedirectWrites (DelegatedWriteLine oWriteLine, DelegatedWrite oWrite, DelegatedReadLine oReadLine)
		{
			// Delegates are kept as plain objects and cast back on every call. After this call
			// console output stays off for good, and a null delegate makes that kind of output
			// silently do nothing.
			oDelegatedWriteLine = oWriteLine;
			oDelegatedWrite = oWrite;
			oDelegatedReadLine = oReadLine;
			// From here on WriteLine, Write and ReadLine go only to the delegates.
			bConsoleOutPut = false;
		}

		/// <summary>
		/// Calls appropriate ReadLine method ()
		/// </summary>
		/// <returns>Line that was read</returns>
		public static string ReadLine (string sDefault)
		{
			if (bConsoleOutPut)
			{
				// In console mode sDefault is ignored, and the prompt goes through Write like
				// other output.
				Write ("Enter some data and press Enter...");
				return (Console.ReadLine());	
			}
			else if (oDelegatedReadLine!=null)
				return (((DelegatedReadLine) oDelegatedReadLine)(sDefault));

			// Reached only when console output is off and no ReadLine delegate was given.
			throw (new Exception ("Not in console mode but no delegated ReadLine available!"));
		}

		/// <summary>
		/// Calls appropriate WriteLine method (string format, params)
		/// </summary>
		/// <param name="sLine">Format</param>
		/// <param name="aoParams">Fields</param>
		public static void WriteLine (string sLine, params  object[] aoParams)
		{
			// Used as a format string in both paths, so braces in sLine must be valid format items
			// even when aoParams is empty.
			if (bConsoleOutPut)
				Console.WriteLine (sLine, aoParams);	
			else if (oDelegatedWriteLine!=null)	
				((DelegatedWriteLine) oDelegatedWriteLine)(sLine, aoParams);
		}

		/// <summary>
		/// Calls appropriate Write method (string format, params)
		/// </summary>
		/// <param name="sLine">Format</param>
		/// <param name="aoParams">Fields</param>
		public static void Write (string sLine, params object[] aoParams)
		{
			if (bConsoleOutPut)
				Console.Write (sLine, aoParams);
			else if (oDelegatedWrite!=null)
				((DelegatedWrite) oDelegatedWrite) (sLine, aoParams);
		}
		
		/// <summary>
		/// Validates email addres for found @ and .
		/// </summary>
		/// <param name="sEmailAddress"></param>
		/// <returns>True if @ and . have been found</returns>
		public static bool ValidateEmail(string sEmailAddress)
		{
			// Only the presence of '@' and '.' is checked, not their order, so "a.b@c" passes.
			if (sEmailAddress.IndexOf('@')==-1)
				return (false);

			if (sEmailAddress.IndexOf('.')==-1)
				return (false);

			return (true);
		}

		/// <summary>
		/// Calculates a query summ (for quick match against sql)
		/// </summary>
		/// <param name="sHash"></param>
		/// <returns></returns>
		public static int CalculateHexValue (string sHash)
		{
			int iResult=0;
			char[] cChars = sHash.ToCharArray();

			// Each char adds its code minus '0', so digits add 0 to 9 and 'A' adds 17: "1A" gives
			// 1+17=18.
			for (int iI=0; iI<cChars.Length; iI++)			
				iResult+=(cChars[iI]-'0');
			
			return iResult;
		}

		/// <summary>
		/// Calculates byte summ (for quick match against sql)
		/// </summary>
		/// <param name="bData"></param>
		/// <returns></returns>
		public static int CalculateByteValue (byte[] bData)
		{
			int iResult=0;
			// A plain sum of byte values; order does not matter, so the same bytes in any order
			// give the same total.
			for (int iI=0; iI<bData.Length; iI++)			
				iResult+=bData[iI];
			
			return iResult;		
		}

		/// <summary>
		/// Individual URLEncode function for the .NET framework. This function takes a 
		/// string as the only parameter. 
		/// </summary>
		/// <param name="instring">string to be encoded</param>
		/// <returns></returns>
		public static string UrlEncode(string instring)
		{
			StringReader stringreader	= new StringReader(instring);
			StringWriter stringwriter	= new StringWriter();
			
			int iCharAsInt;
			for(iCharAsInt = stringreader.Read();iCharAsInt!=-1;iCharAsInt=stringreader.Read())
			{
				// ASCII letters and digits pass through, a space becomes '+', and every other char
				// is escaped as lowercase hex of its Encoding.Default bytes, so '/' becomes "%2f".
				if (
					 (
					 ((iCharAsInt>='0') && (iCharAsInt<='9')) 
					 )
					 ||
					 (
					 ((iCharAsInt>='A') && (iCharAsInt<='Z')) ||
					 ((iCharAsInt>='a') && (iCharAsInt<='z')) 
					 )
					)
					stringwriter.Write((char)iCharAsInt);
				else if(iCharAsInt==' ') 
					stringwriter.Write("+");
				else 
					// each byte of the char is escaped, so a char above 255 takes several escapes
					foreach (byte bByte in Encoding.Default.GetBytes (((char)iCharAsInt).ToString()))
						stringwriter.Write("%{0:x2}", bByte);
			}

			stringreader = null;

			return stringwriter.ToString();
		}

		/// <summary>
		/// The function to decode a UrlEncoded string. 
		/// </summary>
		/// <param name="source">UrlEncoded string to be decoded</param>
		/// <returns></returns>
		public static string UrlDecode(string source)
		{
			// Results are built by string concatenation and decoded with Encoding.Default, the
			// same encoding UrlEncode uses.
			if (source=="") return source;
			string sResult="";
			string sChar="";
			string sHex="";
			for(int iI=0; iI<source.Length; iI++)
			{
				sChar=source.Substring(iI,1);
				switch(sChar) 
				{
					case("%") : 
						// a run of escapes is decoded as one, so the bytes of a char stay together; a '%'
						// without two chars after it is kept as it is
						sHex="";
						// Escapes that follow one another are gathered into one hex string.
						// Example "%41%42x": "41" is taken and iI moves to 3, then "42" and iI
						// moves to 6; "4142" decodes to "AB".
						while (iI+2<source.Length && source[iI]=='%')
						{
							sHex+=source.Substring(iI+1,2);
							iI+=3;
						}
						if (sHex=="")
							sResult+=sChar;
						else
						{
							sResult+=Hex2Str (sHex);
							// The loop has already stepped past the last escape, and the for
							// statement adds one more, so the step back keeps the next char, "x"
							// in the example, from being skipped.
							iI--;
						}
						break;
					case("+") : 
						// '+' is the encoded space that UrlEncode writes.
						sResult+=" ";
						break;
					default : 
						sResult+=(sChar);
						break;
				}
			}

			return sResult;
		}

		/// <summary>
		/// Converts Binary representation to Hex
		/// </summary>
		/// <param name="cString"></param>
		/// <returns></returns>
		public static string Bin2Hex(byte[] cString)
		{
			return Bin2Hex (cString, cString.Length);
		}

		/// <summary>
		/// Converts Binary representation to Hex using a specified length
		/// </summary>
		/// <param name="cString"></param>
		/// <returns></returns>
		public static string Bin2Hex(byte[] cString, int iLength)
		{
			StringBuilder sbReturn = new StringBuilder();
			for(int iI=0; iI<iLength; iI++) 
			{
				byte cChar = cString[iI];
				// Each byte becomes two uppercase digits from cHexCodes, high nibble first: 63
				// gives "3F", 10 gives "0A".
				sbReturn.Append (cHexCodes[cChar/16]);
				sbReturn.Append (cHexCodes[cChar%16]);
			}
			return sbReturn.ToString();
		}

		private static char[] cHexCodes ={'0','1','2','3','4','5','6','7','8','9','A','B','C','D','E','F'};


		/// <summary>
		/// Converts Hex representation to String
		/// </summary>
		/// <param name="HexSource"></param>
		/// <returns></returns>
		public static string Hex2Str(string HexSource) 
		{
			// The result has half as many bytes as the input has chars; an odd-length input makes
			// the last Substring throw.
			byte[] array = new byte[HexSource.Length / 2];

			for(int Pos = 0; Pos < HexSource.Length; Pos += 2)
			{
				// Convert.ToByte with base 16 accepts both upper and lower case, and throws on
				// non-hex text.
				array[Pos / 2] = System.Convert.ToByte(HexSource.Substring(Pos,2),16);
			}

			return Encoding.Default.GetString (array);
		}

		/// <summary>
		/// Converts Hex representation of a char to an int
		/// </summary>
		/// <param name="cChar">char (0-9A-F)</param>
		/// <returns></returns>
		public static byte HexChar2Int (char cChar)
		{
			// Digits map to 0 to 9; any other char is taken as an uppercase letter, so 'A' to 'F'
			// give 10 to 15.
			if ((cChar>='0') && (cChar<='9'))
				return (byte) (cChar-'0');

			// Lowercase input does not give its hex value here: 'a' yields 10+32=42.
			return (byte) (10+(byte) (cChar-'A'));
		}

		/// <summary>
		/// Converts hex representation to byte[]
		/// </summary>
		/// <param name="HexSource"></param>
		/// <returns></returns>
		public static byte[] Hex2Bin (string HexSource)
		{
			// Two chars make one byte; an odd length throws when the second char of the last pair
			// is read.
			byte[] bArray = new byte[HexSource.Length / 2];

			for(int iPos = 0; iPos < HexSource.Length; iPos += 2)
			{				
				// Example "3F": the upper nibble is 3 and the lower 15, so the byte is 3<<4 plus
				// 15, which is 63.
				byte cUpper = HexChar2Int (HexSource[iPos]);
				byte cLower = HexChar2Int (HexSource[iPos+1]);

				bArray[iPos / 2] = (byte) ((cUpper << 4) + cLower); // shift upper <<4 and add lower 
			}

			return bArray;
		}

		/// <summary>
		/// Returns the subnet of an IP
		/// </summary>
		/// <param name="sIP">1.2.3.4</param>
		/// <returns>1.2.3</returns>
		public static string GetSubNet (string sIP)
		{
			try
			{
				return (sIP.Substring (0, sIP.LastIndexOf ('.')));
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Sets a thread name if not already
		/// </summary>
		/// <param name="oThread"></param>
		/// <param name="sName"></param>
		public static void SetThreadName (Thread oThread, string sName)
		{
			try
			{
				// A thread name can be given only once, and a second assignment throws; the
				// comparison skips rewriting an unchanged name and the catch swallows the rest.
				if (oThread.Name!=sName)
					oThread.Name=sName;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Set thread as background
		/// </summary>
		public static void SetThreadAsBackground ()
		{
			try
			{
				// Background threads do not keep the process alive when the foreground threads
				// end.
				if (!Thread.CurrentThread.IsBackground)
					Thread.CurrentThread.IsBackground=true;
			}
			catch
			{
			}
		}

		static Process oCurProcess = null;

		/// <summary>
		/// Sets process priopity
		/// </summary>
		/// <param name="oPriority"></param>
		public static void SetProcessPriority (ProcessPriorityClass oPriority)
		{
			try
			{
				// The Process object is fetched once and cached for later calls; any failure in
				// setting the priority is ignored.
				if (oCurProcess==null)
					oCurProcess = Process.GetCurrentProcess();

				oCurProcess.PriorityClass = oPriority;
			}
			catch
			{
			}
		}

		/// <summary>
		/// converts a string to process priority
		/// </summary>
		/// <param name="sPriority"></param>
		/// <returns></returns>
		public static ProcessPriorityClass GetProcessPriority (string sPriority)
		{
			// Matching ignores case and outer spaces; any other text, "realtime" included, gives
			// Normal.
			switch (sPriority.ToLower().Trim())
			{
				case "idle" : return (ProcessPriorityClass.Idle);
				case "below normal": return (ProcessPriorityClass.BelowNormal);
				case "above normal":return (ProcessPriorityClass.AboveNormal);
				case "high" :return (ProcessPriorityClass.High);
				case "normal" :
				default:return (ProcessPriorityClass.Normal);
			}
		}

		/// <summary>
		/// Sets current thread priority (in a safe way)
		/// </summary>
		/// <param name="sPriority"></param>
		public static void SetThreadPriority (string sPriority)
		{
			try
			{
				// Failures are ignored, so the thread keeps its previous priority.
				Thread.CurrentThread.Priority = GetThreadPriority (sPriority);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Converts a string to thread priortiy
		/// </summary>
		/// <param name="sPriority"></param>
		/// <returns></returns>
		public static ThreadPriority GetThreadPriority (string sPriority)
		{
			// Only these four names are known; "highest" and any other text give Normal.
			switch (sPriority.ToLower().Trim())
			{
				case "lowest" : return (ThreadPriority.Lowest);
				case "below normal": return (ThreadPriority.BelowNormal);
				case "above normal":return (ThreadPriority.AboveNormal);
				case "normal" :
				default:return (ThreadPriority.Normal);
			}
		}

		/// <summary>
		/// Sets current thread priority (in a safe way)
		/// </summary>
		/// <param name="oPriority"></param>
		public static void SetThreadPriority (ThreadPriority oPriority)
		{
			try
			{
				Thread.CurrentThread.Priority = oPriority;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Loads a file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public static string LoadFromFile (string sFileName)
		{
			// File.OpenText reads the file as UTF-8 text.
			StreamReader oSR = File.OpenText (sFileName);
			string sRes = oSR.ReadToEnd();
			oSR.Close();
			oSR = null;
		
			return (sRes);
		}


		/// <summary>
		/// Calculates an md5 hash for given data
		/// </summary>
		/// <param name="sData">Data to calculate HASH for</param>
		/// <returns>HEX string representation</returns>
		public static string GetMD5Hash(string sData)
		{
			using(MD5 HASH = new MD5CryptoServiceProvider())
			{
				// The string becomes bytes with Encoding.Default, and the 16-byte digest becomes
				// 32 uppercase hex chars through Bin2Hex.
				return(Bin2Hex(HASH.ComputeHash(Encoding.Default.GetBytes(sData))));		
			}
		}

		/// <summary>
		/// Calculates an md5 hash for given string ArrayList
		/// </summary>
		/// <param name="oStrings">String ArrayList to calculate HASH for</param>
		/// <returns>HEX string representation</returns>
		public static string GetMD5Hash(ArrayList oStrings)
		{
			StringBuilder sb = new StringBuilder(oStrings.Count*10);
			// Items are joined without separators, so ["ab","c"] and ["a","bc"] give the same
			// hash; an item that is not a string makes the cast throw.
			for(int i=0; i<oStrings.Count;i++) sb.Append((string)oStrings[i]);
			return(GetMD5Hash(sb.ToString()));		
		}

		/// <summary>
		/// Calculates an md5 hash for given data, returning binary hex value
		/// </summary>
		/// <param name="sData">Data to calculate HASH for</param>
		/// <returns>HEX string representation</returns>
		public static byte[] GetMD5BinHash(string sData)
		{
			using(MD5 HASH = new MD5CryptoServiceProvider())
			{
				return(HASH.ComputeHash(Encoding.Default.GetBytes(sData)));		
			}
		}

		/// <summary>
		/// Calculates an md5 hash for given data using length paramter
		/// </summary>
		/// <param name="bData">Data to calculate HASH for</param>
		/// <returns>Hex string representation</returns>
		public static string GetMD5Hash(byte[] bData, int iDataLength)
		{
			return(Bin2Hex(GetMD5BinHash(bData, iDataLength)));		
		}

		/// <summary>
		/// Calculates an md5 hash for given data using length paramter returning binary hex value
		/// </summary>
		/// <param name="bData">Data to calculate HASH for</param>
		/// <returns>Hex string representation</returns>
		public static byte[] GetMD5BinHash(byte[] bData, int iDataLength)
		{
			using(MD5 HASH = new MD5CryptoServiceProvider())
			{
				// Only the first iDataLength bytes are hashed, so a buffer larger than its data
				// can be passed.
				return(HASH.ComputeHash(bData, 0, iDataLength));		
			}
		}

		/// <summary>
		/// Calculates an md5 hash for given data using user defined Hash
		/// </summary>
		/// <param name="sData">Data to calculate HASH for</param>
		/// <returns>HEX string representation</returns>
		public static string GetMD5Hash(string sData, MD5 oHASH)
		{
			return(Bin2Hex(GetMD5BinHash(sData, oHASH)));		
		}

		/// <summary>
		/// Calculates an md5 hash for given data using user defined Hash returning binary value
		/// </summary>
		/// <param name="sData">Data to calculate HASH for</param>
		/// <returns>HEX string representation</returns>
		public static byte[] GetMD5BinHash(string sData, MD5 oHASH)
		{
			// The caller's MD5 instance is used as given and not disposed here, so one instance
			// can be reused over many calls.
			return(oHASH.ComputeHash(Encoding.Default.GetBytes(sData)));		
		}

		/// <summary>
		/// Returns host's name
		/// </summary>
		/// <returns></returns>
		public static string GetHostName ()
		{
			string sHostName=Dns.GetHostName();
			return (sHostName);
		}

		/// <summary>
		/// Splits the thread sleep time so as to acomodate for very long time waiting periodications
		/// </summary>
		/// <param name="iHowLong"></param>
		/// <param name="iFragment"></param>
		public static int FractionalDelay (int iHowLong, int iFragment)
		{
			bool bTemp=false;
			// Each shorter overload passes a local false for its missing flags, so only the
			// caller's flags can end the wait early.
			return (FractionalDelay (iHowLong, iFragment, ref bTemp));
		}

		/// <summary>
		/// Splits the thread sleep time so as to acomodate for very long time waiting periodications and controlled by the boolean
		/// </summary>
		/// <param name="iHowLong"></param>
		/// <param name="iFragment"></param>
		public static int FractionalDelay (int iHowLong, int iFragment, ref bool bFlag1)
		{
			bool bTemp=false;
			return (FractionalDelay (iHowLong, iFragment, ref bFlag1, ref bTemp));
		}

		/// <summary>
		/// Splits the thread sleep time so as to acomodate for very long time waiting periodications and controlled by the boolean
		/// </summary>
		/// <param name="iHowLong"></param>
		/// <param name="iFragment"></param>
		public static int FractionalDelay (int iHowLong, int iFragment, ref bool bFlag1, ref bool bFlag2)
		{
			bool bTemp=false;
			return (FractionalDelay (iHowLong, iFragment, ref bFlag1, ref bFlag2, ref bTemp));
		}
		
		/// <summary>
		/// Splits the thread sleep time so as to acomodate for very long time waiting periodications and controlled by the boolean
		/// </summary>
		/// <param name="iHowLong"></param>
		/// <param name="iFragment"></param>
		/// <param name="bFlag1"></param>
		/// <param name="bFlag2"></param>
		/// <param name="bFlag3"></param>
		/// <returns></returns>
		public static int FractionalDelay (int iHowLong, int iFragment, ref bool bFlag1, ref bool bFlag2, ref bool bFlag3)
		{
			int iRealElapsed=0;
			// A delay shorter than one fragment, or a fragment of zero or less, is one plain sleep
			// with no flag checks.
			if ((iHowLong<iFragment) || (iFragment<=0))
			{
				Thread.Sleep (iHowLong);
				return iHowLong;
			}

			// Example iHowLong 2500 and iFragment 1000: naps of 1000, 1000 and 500, with the flags
			// checked after each nap.
			for (int iStep=0; iRealElapsed<iHowLong; iStep++)
			{
				// the last fragment is only what is left of the delay
				int iNap = Math.Min (iFragment, iHowLong-iRealElapsed);
				Thread.Sleep (iNap);
				iRealElapsed+=iNap;

				// The flags are ref parameters, so a flag field that another thread sets to true
				// is seen here after the current nap ends.
				if (bFlag1 || bFlag2 || bFlag3)
					break; // if done, break
			}

			// The time actually slept, which is less than iHowLong when a flag ended the wait
			// early.
			return iRealElapsed;
		}

		/// <summary>
		/// Resolves absolute URLs from relative ones into full form using supplied base URL
		/// </summary>
		/// <param name="sURL">Relative URL</param>
		/// <param name="sBaseURL">Starting URL to resolve from</param>
		/// <returns>Absolute URL</returns>
		public static string ResolveURL (string sURL, string sBaseURL)
		{
			Uri oBaseURL=new Uri (sBaseURL);
			Uri oURL=new Uri (oBaseURL, sURL, false);
			string sResolved = oURL.AbsoluteUri;
			oBaseURL = null;
			oURL = null;

			return (sResolved);				
		}

		/// <summary>
		/// Loads an entire INI file (comments not allowed in INI files) into a hashtable (use INI fule to save in binary format itno an arraylist)
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public static Hashtable LoadDataFromINI (string sFileName)
		{
			Hashtable oINI = new Hashtable();
			// A new table is filled, so nothing from earlier loads carries over.
			return (LoadDataFromINI (sFileName, oINI));
		}	

		/// <summary>
		/// Formats seconds to mm:ss format
		/// </summary>
		/// <param name="oStart"></param>
		/// <returns></returns>
		public static string FormatSecs (DateTime oStart)
		{
			// Whole seconds since oStart, split as minutes and seconds; minutes are not limited to
			// 59, so 3725 seconds shows "62:05".
			long lTime=(DateTime.Now.Ticks-oStart.Ticks)/TimeSpan.TicksPerSecond;
			long lMin=lTime/60;
			long lSec=lTime%60;
			return String.Format("{0}{1}:{2}{3}", lMin<10?"0":"", lMin, lSec<10?"0":"",lSec);
		}

		/// <summary>
		/// Downloads a HTTP URL
		/// </summary>
		/// <param name="sURL"></param>
		/// <param name="p_sTargetFileName"></param>
		/// <param name="sUserAgent"></param>
		/// <returns></returns>
		public static string GetURL (string sURL, string p_sTargetFileName, string sUserAgent)
		{
			string sTargetFileName = Utils.PlatformiseFileName (p_sTargetFileName);

			HttpWebRequest oWebLink=null; // lets test crazy GC collection using null assignment for each thread		
			HttpWebResponse oResponse=null;
			Stream oReceiveStream=null;
			BinaryReader oLightStreamReader=null;

			try
			{		
				WriteLine ("Getting URL into {0}", sTargetFileName);

				// The download lands first in the temp directory under the target's file name, so
				// an interrupted transfer never leaves a partial target file.
				string sTempFileName = Path.Combine (Path.GetTempPath(), Path.GetFileName (sTargetFileName));

				oWebLink = (HttpWebRequest) HttpWebRequest.Create (sURL);
				oWebLink.Method="GET";
				oWebLink.UserAgent = sUserAgent;
				oWebLink.ProtocolVersion = System.Net.HttpVersion.Version11;
				// The timeout is in milliseconds, so 30 seconds.
				oWebLink.Timeout=30000;

				WebProxy oProxy = Utils.GetProxy();
				// The request's own default proxy is kept unless a proxy address is set.
				if (oProxy!=null)
					oWebLink.Proxy = oProxy;
		
				oWebLink.KeepAlive=false;

				oResponse = (HttpWebResponse) oWebLink.GetResponse();
				oReceiveStream = oResponse.GetResponseStream();
				oLightStreamReader = new BinaryReader(oReceiveStream);
				byte[] bBuf = new byte[32768];
			
				// An earlier leftover temp file with the same name is removed before the new one
				// is created.
				if (File.Exists(sTempFileName)) File.Delete(sTempFileName);
				using(FileStream oFile = new FileStream(sTempFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					int iRead=0;
					while((iRead=oLightStreamReader.Read(bBuf, 0, bBuf.Length))>0) oFile.Write(bBuf, 0, iRead);
					oFile.Flush();
					oFile.Close();

					// File.Move throws when the target exists, so the old target is deleted just
					// before the completed temp file takes its place.
					if (File.Exists(sTargetFileName)) File.Delete (sTargetFileName);
					File.Move (sTempFileName, sTargetFileName);
				}
			}
			catch (Exception e)
			{
				WriteLine ("Could not get URL via HTTP: "+sURL+" Error: "+e.ToString());
				// Any failure is written out and then rethrown wrapped, with the original as its
				// inner exception.
				throw new Exception ("Could not get file via HTTP!", e);
			}
			finally
			{
				// Response, stream and reader are closed whether or not the download worked.
				if (oResponse!=null)
				{
					oResponse.Close();
					oResponse=null;
				}

				if (oReceiveStream!=null)
				{
					oReceiveStream.Close();
					oReceiveStream=null;
				}

				if (oLightStreamReader!=null)
				{
					oLightStreamReader.Close();
					oLightStreamReader=null;
				}

				oWebLink = null;
			}

			return sTargetFileName;
		}

		/// <summary>
		/// Turns a number into a nice string representation
		/// </summary>
		/// <param name="lNumber"></param>
		/// <returns></returns>
		public static string MakeNiceNumber (long lNumber)
		{
			// "N0" gives no decimals and the current culture's group separators, e.g. 1234567 is
			// "1,234,567" under en-US.
			return lNumber.ToString ("N0");
		}

		/// <summary>
		/// Turns a number into a nice string representation
		/// </summary>
		/// <param name="iNumber"></param>
		/// <returns></returns>
		public static string MakeNiceNumber (int iNumber)
		{
			return iNumber.ToString ("N0");
		}

		/// <summary>
		/// Gets total physical memory
		/// </summary>
		/// <returns></returns>
		public static int GetTotalMemory ()
		{
			return (512);
		}

		/// <summary>
		/// Gets available physical memory
		/// </summary>
		/// <returns></returns>
		public static int GetAvailableMemory ()
		{
			try
			{
				// Any failure to create or read the counter yields 0.
				using(PerformanceCounter pcMemory = new PerformanceCounter("Memory", "Available MBytes"))
				{
					return ((int) pcMemory.NextValue());
				}
			}
			catch
			{
				return (0);
			}
		}

		static PerformanceCounter oCPU = null;

		/// <summary>
		/// Gets CPU total usage
		/// </summary>
		/// <returns></returns>
		public static int GetCPUTotalUsage ()
		{
			try
			{
				// The counter is created once and kept, because a rate counter needs an earlier
				// sample to compare against.
				if (oCPU==null)
				{
					oCPU = new PerformanceCounter();
					oCPU.CategoryName = "Processor";
					oCPU.CounterName = "% Processor Time";
					oCPU.InstanceName = "_Total";
				}

				// The first NextValue of a new rate counter returns 0; real readings start with
				// the second call.
				float iLoad = (int) oCPU.NextValue();

				if (iLoad>0) iLoad*=1;

				return ((int) iLoad);
			}
			catch
			{
				return (0);
			}
		}

		/// <summary>
		/// Gets open connections
		/// </summary>
		/// <returns></returns>
		public static int GetOpenConnections ()
		{
			try
			{
				using(PerformanceCounter pcCpu = new PerformanceCounter())
				{
					pcCpu.CategoryName = ".NET CLR Networking";
					pcCpu.CounterName = "Connections Established";
					pcCpu.InstanceName = "";

				}
			}
			catch
			{
			}

			return (0);
		}

		/// <summary>
		/// Converts path names to windowsisms
		/// </summary>
		/// <param name="p_sFileName"></param>
		/// <returns></returns>
		public static string PlatformiseFileName (string p_sFileName)
		{
			// Both slash kinds become the platform separator, so "a/b\c" is "a\b\c" on Windows.
			return p_sFileName.Replace ("/",Path.DirectorySeparatorChar.ToString()).Replace ("\\",Path.DirectorySeparatorChar.ToString());
		}

		/// <summary>
		/// Converts path names to windowsisms
		/// </summary>
		/// <param name="sPath"></param>
		/// <returns></returns>
		public static string PlatformisePath (string sPath)
		{
			return sPath.Replace ("/",Path.DirectorySeparatorChar.ToString()).Replace ("\\",Path.DirectorySeparatorChar.ToString());
		}

		/// <summary>
		/// Checks to see if directory exists, if not, then removes the starting path, and the. If there is one directory back, it checks and creates it. Otherwise stops
		/// </summary>
		/// <param name="p_sPath"></param>
		public static void CheckCreatePath (string p_sPath)
		{
			string sPath = Utils.PlatformiseFileName (p_sPath);
			if (Directory.Exists(sPath))
				return;

			// Missing parents are created first by recursing up the tree, then this directory; the
			// recursion stops at the first directory that exists.
			DirectoryInfo oDI = Directory.GetParent (sPath);

			CheckCreatePath (oDI.FullName);
			Directory.CreateDirectory (sPath);
		}

		/// <summary>
		/// Gets total process CPU usage (not measured, always 0)
		/// </summary>
		/// <returns></returns>
		public static int GetCPUProcessUsage ()
		{
			return 0;
		}

		/// <summary>
		/// Executes garbage collection of a given generation
		/// </summary>
		/// <param name="iGen"></param>
		public static void CollectGarbage (int iGen)
		{
			GC.Collect (iGen);
		}

		/// <summary>
		/// Executes default garbage collection
		/// </summary>
		public static void CollectGarbage ()
		{
			GC.Collect();
		}

		/// <summary>
		/// Loads a custom data from INI format into a given hashtable
		/// </summary>
		/// <param name="sFileName">File to load</param>
		/// <param name="oINI">Hashtable to insert data</param>
		/// <returns></returns>
		public static Hashtable LoadDataFromINI (string sFileName, Hashtable oINI)
		{
			FileIO oIO = new FileIO();
			oIO.OpenFileForReading (sFileName);

			string sSection="";
			string sBuffer="";
			string sSLine="";

			// Lines before the first section header are dropped; each section's body lines are
			// kept untrimmed, each followed by "\n".
			while (oIO.ReadLine (ref sSLine))
			{
				string sLine = sSLine.Trim();

				// A header needs more than three chars after trimming, so "[ab]" starts a section
				// while "[a]" is kept as body text.
				if (sLine.Length>3 && sLine.Substring (0,1)=="[" && sLine.Substring (sLine.Length-1,1)=="]")
				{
					if (sSection!="")
					{
						oINI [sSection] = sBuffer;
						sBuffer="";
					}

					// Section names are lowercased and trimmed; a repeated name replaces the
					// earlier body, and keys already in oINI are overwritten.
					sSection = sLine.Substring (1, sLine.Length-2).ToLower().Trim();
				}
				else if (sSection!="")
					sBuffer+=sSLine+"\n";
			}

			// The last section has no header after it to flush it, so it is stored here.
			if (sSection!="") oINI [sSection]=sBuffer;
			oIO.CloseFile();

			return oINI;
		}

		/// <summary>
		/// Is it an IP?
		/// </summary>
		/// <param name="sDomain"></param>
		/// <returns></returns>
		public static bool IsIP (string sDomain)
		{
			try
			{
				// IPAddress.Parse accepts IPv6 and short IPv4 forms such as "1", which counts as
				// an IP here too.
				IPAddress oIP = IPAddress.Parse (sDomain);
				oIP = null;
			}
			catch
			{
				return (false);
			}

			return (true);
		}

		/// <summary>
		/// Opens URL in a new window
		/// </summary>
		/// <param name="sURL"></param>
		public static void OpenURL (string sURL)
		{
			// Process.Start hands the URL to the shell, which opens it with the registered
			// handler.
			Process.Start (sURL);
		}

		/// <summary>
		/// Gets top level domain from any URL
		/// </summary>
		/// <param name="sURL"></param>
		/// <returns></returns>
		public static string GetTopLevelDomainFromURL (string sURL)
		{
			string sDomain = GetDomainFromURL (sURL);
			return GetTopLevelDomainFromDomain (sDomain);
		}

		/// <summary>
		/// Gets top level domain from a domain name, numeric endings are reported as ipaddr
		/// </summary>
		/// <param name="sDomain"></param>
		/// <returns></returns>
		public static string GetTopLevelDomainFromDomain (string sDomain)
		{
			string sTop="";
			int iTopC=0;
			// The part after the last dot is taken: "a.b.org" gives "org"; with no dot the result
			// stays "".
			for (int iIndex=sDomain.Length-1; iIndex>=0; iIndex--)
				if (sDomain [iIndex]=='.')
				{
					sTop=sDomain.Substring (iIndex+1, iTopC);
					break;
				}
				else iTopC++;

			if (sTop.Length>0 && char.IsNumber (sTop [0]))
				return "ipaddr";

			return sTop;
		}

		/// <summary>
		/// Gets second level domain (last two parts) from a domain name, IP addresses are returned whole
		/// </summary>
		/// <param name="sDomain"></param>
		/// <returns></returns>
		public static string GetSecondLevelDomainFromDomain (string sDomain)
		{
			if (GetTopLevelDomainFromDomain (sDomain)=="ipaddr")
				return sDomain;

			int iDot = sDomain.LastIndexOf ('.');
			if (iDot>0)
				iDot = sDomain.LastIndexOf ('.', iDot-1);

			return sDomain.Substring (iDot+1);
		}

		/// <summary>
		/// Gets secord level domain from any URL
		/// </summary>
		/// <param name="sURL"></param>
		/// <returns></returns>
		public static string GetSecondLevelDomainFromURL (string sURL)
		{
			return  GetSecondLevelDomainFromDomain(GetDomainFromURL (sURL));
		}

		/// <summary>
		/// Returns a 'marker' with a specified amount of extra characters added
		/// </summary>
		/// <param name="sDomain"></param>
		/// <param name="iChars"></param>
		/// <returns></returns>
		public static string GetDomainMarker (string sDomain, int iChars)
		{
			string sTop="";
			// first extract top level domain
			int iTopC=0;
			// The top-level part is taken as in GetTopLevelDomainFromDomain, but without the IP
			// check.
			for (int iIndex=sDomain.Length-1; iIndex>=0; iIndex--)
				if (sDomain [iIndex]=='.')
				{
					sTop=sDomain.Substring (iIndex+1, iTopC);
					break;
				}
				else iTopC++;

			// The marker is the top-level part, a dash, then the first iChars chars of the whole
			// domain: "a.b.org" with 3 gives "org-a.b".
			if (sDomain.Length>iChars)
				return sTop+"-"+sDomain.Substring (0, iChars);

			return sTop+"-"+sDomain;
		}

		/// <summary>
		/// Gets domain from a given URL, it is expected to know what to expect there as this method does not perform casing validation
		/// </summary>
		/// <param name="sURL"></param>
		/// <returns></returns>
		public static string GetDomainFromURL (string sURL)
		{
			int iCut=-1;

			if (sURL.Length>=7)
				iCut = sURL.IndexOf ("http://", 0, 7);
			
			if (iCut==0)
				iCut=7;
			else
				iCut=0;

			string sShortURL = sURL.Substring (iCut, sURL.Length-iCut);
			// The host is whatever comes before the first '/', lowercased; a port or user part
			// stays in it.
			string[] sPath = sShortURL.Split ('/');
			
			return sPath [0].ToLower();
		}

		/// <summary>
		/// Parses command line and returns a hash table of switches where switch starting with - can have assigments, switches starting with steaming / or -- don't
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public static Hashtable ParseCommandLine (string[] args)
		{
			Hashtable oArgs = new Hashtable();
			
			// "--" is tried before "-" so a double dash is removed whole; a bare prefix such as
			// "-" is skipped by the length test.
			foreach (string sArg in args)
				foreach (string sPrefix in ("--,-,/").Split (','))
					if (sArg.Length>sPrefix.Length && sArg.Substring (0, sPrefix.Length)==sPrefix)
					{
						// Every prefix may carry "=value": "--Port=80" stores "port" with "80",
						// and "/quiet" stores "quiet" with "".
						string sBuffer = sArg.Substring (sPrefix.Length, sArg.Length-sPrefix.Length);

						int iPos = sBuffer.IndexOf ('=');
						// Keys are lowercased and trimmed but values keep their case; a later
						// switch with the same key overwrites an earlier one.
						if (iPos!=-1)
							oArgs [sBuffer.Substring (0, iPos).ToLower().Trim()] = sBuffer.Substring (iPos+1, sBuffer.Length-iPos-1);
						else
							oArgs [sBuffer.ToLower().Trim()] = "";
						// "--x" is not taken again as "-" and "-x"
						break;
					}

			return oArgs;
		}

		/// <summary>
		/// Appends data to the end of a file, creating the file if it does not exist
		/// </summary>
		/// <param name="sFullFileName"></param>
		/// <param name="sData"></param>
		public static void Log (string sFullFileName, string sData)
		{
			try
			{
				// The file is created and closed at once, so the FileMode.Open below always finds
				// it.
				if (!File.Exists (sFullFileName))
				{
					using (File.Create (sFullFileName))
					{
					}
				}

				// Writing starts at the end, so data is appended; any failure is swallowed and the
				// data is lost.
				using (FileStream oFile = new FileStream (sFullFileName, FileMode.Open, FileAccess.Write, FileShare.Read, 1024))
				{
					byte[] bData = Encoding.Default.GetBytes (sData);
					oFile.Seek (0, SeekOrigin.End);
					oFile.Write (bData, 0, bData.Length);
					bData = null;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Converts any filename preposed by a given bath using a comma separated set of extensions into filename.ext / filename[whatever].ext
		/// </summary>
		/// <param name="sPath"></param>
		/// <param name="sExts"></param>
		/// <returns></returns>
		public static string GetExistingFileName (string sPath, string sExts)
		{
			// Each extension is appended directly to sPath with no dot added: "data" with
			// ".ini,.cfg" tries "data.ini" and then "data.cfg"; "" comes back when none exists.
			foreach (string sExt in sExts.Split (','))
			{
				string sFileName = sPath+sExt.Trim();
				if (File.Exists (sFileName)) return sFileName;
			}

			return "";
		}

		/// <summary>
		/// Extracts charset statement from an HTTP reply header
		/// </summary>
		/// <param name="sData"></param>
		/// <returns></returns>
		public static string GetCharSet (string sData)
		{
			try
			{
				if (sData==null) return "";
				// The search ignores case, and everything after "charset=" up to the end is taken:
				// "text/html; charset=UTF-8" gives "utf-8", while any later parameters stay in the
				// result.
				int iCharSetPos=sData.ToLower().IndexOf ("charset=");
				if (iCharSetPos!=-1) return sData.Substring (iCharSetPos+8, sData.Length-iCharSetPos-8).ToLower().Trim();
			}
			catch (Exception e)
			{
				WriteLine (e.ToString());
			}

			return "";
		}

		/// <summary>
		/// Converts IIS time into internal integer time
		/// </summary>
		/// <param name="sWeekDay">Mon</param>
		/// <returns></returns>
		public static int ConvertWeekDay (string sWeekDay)
		{
			// Monday is 0 and Sunday 6; the match is case-sensitive, and any other text gives 0.
			switch (sWeekDay)
			{
				case "Mon":return 0;
				case "Tue":return 1;
				case "Wed":return 2;
				case "Thu":return 3;
				case "Fri":return 4;
				case "Sat":return 5;
				case "Sun":return 6;
			}

			return 0;
		}

		/// <summary>
		/// Converts DateTime.DayOfWeek time into internal integer time
		/// </summary>
		/// <param name="oWeekDay"></param>
		/// <returns></returns>
		public static int ConvertWeekDay (DayOfWeek oWeekDay)
		{
			// DayOfWeek counts Sunday as 0, so this remaps it to the Monday-first numbering used
			// by the other overloads.
			switch (oWeekDay)
			{
				case DayOfWeek.Monday:return 0;
				case DayOfWeek.Tuesday:return 1;
				case DayOfWeek.Wednesday:return 2;
				case DayOfWeek.Thursday:return 3;
				case DayOfWeek.Friday:return 4;
				case DayOfWeek.Saturday:return 5;
				case DayOfWeek.Sunday:return 6;
			}

			return 0;			
		}

		/// <summary>
		/// Converts internal integer day of week into String representation
		/// </summary>		
		/// <param name="iWeekDay">Integer indication day of week</param>
		/// <returns></returns>
		public static string ConvertWeekDay (int iWeekDay)
		{
			// Values outside 0 to 6 give "Mon".
			switch (iWeekDay)
			{
				case 0:return "Mon";
				case 1:return "Tue";
				case 2:return "Wed";
				case 3:return "Thu";
				
				case 4:return "Fri";
				case 5:return "Sat";
				case 6:return "Sun";
			}

			return "Mon";
		}

		/// <summary>
		/// Performs a safe remove file
		/// </summary>
		/// <param name="sFileName"></param>
		public static void Delete (string sFileName)
		{
			// Deleting a file that does not exist is skipped rather than attempted.
			if (File.Exists (sFileName)) File.Delete (sFileName);
		}

		/// <summary>
		/// Hash object and return integer within a given limit
		/// </summary>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public static uint GetHashID (object sKey, int iMaxBits)
		{
			// The left then right shift keeps only the lowest iMaxBits bits of the hash: with 8, a
			// hash of 0x12345678 gives 0x78. With iMaxBits 0 the shift count 32 is masked to 0 by
			// C#, so the full hash is returned.
			return ((uint) sKey.GetHashCode() << ((32 - iMaxBits))) >> ((32 - iMaxBits));
		}
		/// <summary>
		/// Is IP Private?
		/// </summary>
		/// <param name="sIPaddr"></param>
		/// <returns></returns>
		public static bool IsPrivateIP (string sIPaddr)
		{
			if (sIPaddr.Length<7) return false;

			// 192.168.0.0/16 and the whole of 172.16.0.0/12 are private; other 192. and 172. addresses are not
			foreach (string sStart in "127.,192.168.,0.,172.16.,172.17.,172.18.,172.19.,172.20.,172.21.,172.22.,172.23.,172.24.,172.25.,172.26.,172.27.,172.28.,172.29.,172.30.,172.31.,10.,169.254.".Split (','))
				if (sIPaddr.StartsWith (sStart)) return true;

			return false;
		}

		public void SplitInt (int iValue, ref ushort iDocIDpart1 , ref ushort iDocIDpart2 )
		{
			// Unlike the rest of the class this is an instance method; both halves come from
			// Numbers.
			iDocIDpart1 = Numbers.GetIntPart1 (iValue);
			iDocIDpart2 = Numbers.GetIntPart2 (iValue);
		}
	}
}
