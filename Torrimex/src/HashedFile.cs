using System.Collections;
using System.Text;
using System.Security.Cryptography;

namespace Torrimex
{
	/// <summary>
	/// class that allow you to open file and read line by line. Line is only returned as complete if it
	/// ends in \n or \r\n. Hash is kept with this object based on all lines returned (ending character
	/// not included)
	/// 
	/// Hash can be used to check against stored value to verify validity of file contents
	/// 
	/// This class is very useful for monitoring changes in a text file, such as updating of profiles/filters (e.g. SURBL
	/// block lists often get updated a few times a day, with this method you can detect changes very simply and efficiently).
	/// 
	/// It's also used for verification of various external .s12 files (which are just text files compressed
	/// as GZIPs).
	/// </summary>
	public class HashedFile
	{
		/// <summary>
		/// returns a hash of the file as hex number
		/// </summary>
		public string sHash
		{
			get 
			{
				// Valid only after CloseFile has run TransformFinalBlock. Reading it earlier
				// throws or returns a stale value.
				return Utils.Bin2Hex(oHASH.Hash);
			}
		}

		/// <summary>
		/// Filename on disk
		/// </summary>
		public string sFileName="";

		/// <summary>
		/// Access to the file is performed via this handle. You can open any of the supported files for reading via
		/// OpenFileForReading and then use ReadLine to get data as text. Or OpenFileForWriting and use Write/WriteLine 
		/// to put text data into it.
		/// </summary>
		public FileIO oFileHandle=null;

		/// <summary>
		/// contains actual amount of data read by this object - it excludes actual new-line characters on the end
		/// of each line
		/// </summary>
		public long lDataLength=0;
		
		/// <summary>
		/// contains number of lines read or written
		/// </summary>
		public long lLines=0;

		/// <summary>
		/// various supplementary variables that you can store info in in form of key value pair
		/// </summary>
		public Hashtable oVars=new Hashtable();
		
		// hashing constructs for MD5
		MD5 oHASH=null;

		/// <summary>
		/// constructor
		/// </summary>
		public HashedFile()
		{}

		/// <summary>
		/// constructor with preparing of file (however we can't open file for writing with this constructor)
		/// </summary>
		/// <param name="p_sFileName">file to open for reading</param>
		public HashedFile(string p_sFileName)
		{
			OpenFile(p_sFileName);
		}

		/// <summary>
		/// destructor - try to clean-up and close any structures which are open
		/// </summary>
		~HashedFile()
		{
			CloseFile();
		}

		/// <summary>
		/// opens specified file and resets any internal buffers
		/// </summary>
		/// <param name="p_sFileName">file name</param>
		private void OpenFile(string p_sFileName)
		{
			CloseFile();

			lDataLength=0;
			lLines=0;
			sFileName=p_sFileName;

			// A fresh MD5 is created for every open, so the hash covers only the lines of the
			// current file.
			if (oHASH!=null)
				oHASH=null;

			oHASH=new MD5CryptoServiceProvider();

			oFileHandle=new FileIO();
		}

		/// <summary>
		/// read string into linebuffer, but not including CR/LF/CRLF terminators.
		/// 
		/// NOTE - hash is updated as lines are read, all characters in-between are
		/// used to calculate md5.
		/// </summary>
		public bool ReadLine(ref string sLine)
		{
			if (!oFileHandle.ReadLine(ref sLine))
				return false;

			// Counts characters, not bytes, and excludes the terminators stripped by ReadLine.
			lDataLength+=sLine.Length;
			lLines++;

			// Lines are hashed back to back with no separator, so "ab"+"c" hashes the same as
			// "a"+"bc". All the line's bytes are hashed.
			byte[] bLine=Encoding.Default.GetBytes(sLine);
			oHASH.TransformBlock(bLine,0,bLine.Length,bLine,0);

			return true;
		}

		/// <summary>
		/// write string into file
		/// 
		/// NOTE - hash is calculated only for string data, not actual new-line characters!
		/// </summary>
		public void Write(string sLine)
		{
			oFileHandle.Write(sLine);
			lDataLength+=sLine.Length;
			byte[] bLine=Encoding.Default.GetBytes(sLine);
			oHASH.TransformBlock(bLine,0,bLine.Length,bLine,0);
		}

		/// <summary>
		/// write line with CRLF appended to it
		/// 
		/// NOTE - hash is calculated only for string data, not actual new-line characters!
		/// </summary>
		public void WriteLine(string sLine)
		{
			Write(sLine);
			// The CRLF bypasses the hash and lDataLength, so a written file hashes the same as
			// reading it back.
			oFileHandle.Write(Utils.CRLF);
			lLines++;
		}

		/// <summary>
		/// close open handles and also finalise hashing of data
		/// </summary>
		public void CloseFile()
		{
			if (oFileHandle!=null)
			{
				oFileHandle.CloseFile();
				// Finalises the hash once per open. oFileHandle is then nulled, so a second
				// CloseFile does not finalise again.
				oHASH.TransformFinalBlock(Encoding.Default.GetBytes(""),0,0);
				oFileHandle=null;
			}
		}

		/// <summary>
		/// open file for reading, reset hash, etc
		/// </summary>
		/// <param name="p_sFileName">filename to open</param>
		public bool OpenFileForReading(string p_sFileName)
		{
			OpenFile(p_sFileName);
			// OpenFile has already closed the previous handle and reset the counters and hash
			// before the new file is opened.
			return oFileHandle.OpenFileForReading(p_sFileName);
		}

		/// <summary>
		/// open temp file for writing, reset hash, etc
		/// </summary>
		/// <param name="p_sFileName">filename to open</param>
		public bool OpenFileForWriting(string p_sFileName)
		{
			OpenFile(p_sFileName);
			return oFileHandle.OpenFileForWriting(p_sFileName);
		}	
	}
}
