using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

namespace Torrimex
{
	/// <summary>
	/// General purpose file IO class with support for various compression methods
	/// </summary>
	public class FileIO
	{
		/// <summary>
		/// declare writer
		/// </summary>
		public BinaryWriter oBW;

		/// <summary>
		/// delcare reader
		/// </summary>
		public BinaryReader oBR;

		/// <summary>
		/// Stream of data to read
		/// </summary>
		System.IO.Stream oStream=null;

		/// <summary>
		/// Binary buffer size, use GLOBAL_BUFFER_SIZE to change it
		/// </summary>
		public int BUFFER_SIZE=GLOBAL_BUFFER_SIZE;

		/// <summary>
		/// Maximum amount of characters allowed to read via Read7BitEncodedString
		/// </summary>
		public static int MAX_BINARY_STRING_LENGTH=100000;

		/// <summary>
		/// Default binary buffer size used by new instances of this class
		/// </summary>
		public static int GLOBAL_BUFFER_SIZE=32768;

		System.IO.FileStream oFileStream=null;

		/// <summary>
		/// we use these to point to where files are - both full UNC and original passed to us
		/// </summary>
		public string sFileName;

		/// <summary>
		/// type of file
		/// </summary>
		CompressionType oFileType;

		// various member variables to keep track of what's not flushed and whatnot
		bool bBinaryWriterUsed=false;
		bool bFileStreamUsed=false;
		bool bStreamUsed=false;

		// because reads of the files must be done via streams, we need to keep track 
		// of existing pos in streaming buffers via following vars
		byte[] bReadBuffer=null;
		int iReadBytes=0;
		int iReadPointer=0;

		// various vars to handle ReadLine's performance (must retain values across different method calls)
		static int STRING_BUFFER_SIZE=1024;
		byte[] bStringBuffer=null;

		// size of BZip2 blocks for compressing stream
		static int iBZ2BlockSize=9;

		/// <summary>
		/// true if internal structures are freed and file is correctly closed
		/// </summary>
		public bool bClosed=true;

		/// <summary>
		/// File is written into a MemoryStream instead of being saved when you call CloseFile 
		/// </summary>
		bool bInMemoryMode=false;

		/// <summary>
		/// Memory stream that holds content in memory instead of having it written to the file on disk. Use
		/// CloseFile to save it into file on the disk
		/// </summary>
		MemoryStream oMem=null;

		/// <summary>
		/// true if the file was extracted from an archive and must be deleted when closed
		/// </summary>
		bool bDeleteOnClose=false;

		///<summary>
		/// Concstructor checks us out
		///</summary>
		public FileIO()
		{
		}

		/// <summary>
		/// make sure we don't leave opened files around, etc
		/// </summary>
		~FileIO()
		{
			FreeBuffers();
			CloseFile();
		}

		/// <summary>
		/// returns true if this platform supports RAR uncompression
		/// </summary>
		public bool IsSupportedRAR()
		{
			return true;
		}

		/// <summary>
		/// unpack RAR archive into temporary directory using external RAR executable and return name of extracted file
		/// </summary>
		private string UnpackRAR(string sArchive)
		{
			// The executable must sit in the startup directory; there is no search of PATH, so a
			// missing file fails here before anything is extracted.
			string sExe="rar.exe";
			string sExePath=Path.Combine(Utils.STARTUP_DIRECTORY,sExe);

			if (!File.Exists(sExePath))
				throw new Exception("Can't see RAR executable in "+sExePath+" Can't unpack RAR archive: "+sArchive);

			string sTempDir=Utils.ResolveDirectory("tmp");
			Utils.CheckCreatePath(sTempDir);

			// each thread gets its own directory to extract into
			sTempDir=Path.Combine(sTempDir,Thread.CurrentThread.GetHashCode().ToString());
			Utils.CheckCreatePath(sTempDir);

			// Leftover files must be removed first, because the one-file check below counts
			// everything in the directory.
			foreach (string sOldFile in Directory.GetFiles(sTempDir,"*.*"))
				File.Delete(sOldFile);

			ProcessStartInfo oInfo=new ProcessStartInfo(sExePath);
			oInfo.WindowStyle=ProcessWindowStyle.Normal;
			// The archive and target paths are wrapped in quotes so that names containing spaces
			// reach the tool as single arguments.
			string sArgs="e \""+sArchive+"\" \""+sTempDir+"\"";
			oInfo.Arguments=sArgs;

			Process oProcess=Process.Start(oInfo);
			oProcess.PriorityClass=ProcessPriorityClass.Idle;
			// This blocks until the tool exits. The exit code is only meaningful after the wait.
			oProcess.WaitForExit();

			// the process is closed before a bad exit code is thrown
			int iExitCode=oProcess.ExitCode;
			oProcess.Close();

			if (iExitCode!=0)
				throw new Exception("Exit code of RAR process was not good: "+iExitCode.ToString());

			// Exactly one extracted file is accepted; zero or several throw, so archives holding
			// more than one entry cannot be opened.
			string[] sFiles=Directory.GetFiles(sTempDir,"*.*");

			if (sFiles.Length==0)
				throw new Exception("Extracted file not found!");

			if (sFiles.Length>1)
				throw new Exception("More than one file was extracted, don't know which one to open!");

			Utils.WriteLine("Returning extracted from RAR filename: "+sFiles[0],new object[0]);

			return sFiles[0];
		}

		/// <summary>
		/// returns underlying stream that BinaryReader is operating on
		/// </summary>
		public System.IO.Stream GetStream()
		{
			return oBR.BaseStream;
		}

		// check specified assembly for resource, if it exists return it with full path, else return ""
		string CheckAssemblyForResource(Assembly oAsm,string p_sResName)
		{
			string sTmp="";

			foreach (string sName in oAsm.GetManifestResourceNames())
				if (sName.IndexOf(p_sResName)!=-1)
				{
					sTmp=sName;
					break;
				}
			return sTmp;
		}

		/// <summary>
		/// Sets maximum level of zlib compression - smaller the value of iLevel, smaller 
		/// the speed of compression. Should be between 1-9 only (no change if value is
		/// outside of this range)
		/// </summary>
		public static void SetCompressionLevel(int iNewLevel)
		{
			try 
			{
				// Values outside 1-9 are ignored silently. The value is used as the BZip2 block
				// size for files opened for writing after this call.
				if (iNewLevel>=1 && iNewLevel<=9)
					iBZ2BlockSize=iNewLevel;
			} 
				catch (Exception e)
			{Utils.WriteLine("Could not set compression level of "+iNewLevel+" due to: "+e.ToString(),new object[0]);}
		}

		/// <summary>
		/// general purpose routine that opens files for reading in (basically just a 2-in1-function)
		/// </summary>
		public bool OpenFileForReading(string p_sFileName)
		{
			return IntOpenFileForReading(p_sFileName,false);
		}

		/// <summary>
		/// open file for reading in binary format - you should only worry about it if you
		/// want to read 7-bit encoded integers/string via ReadXX methods
		/// </summary>
		public bool OpenFileForBinaryReading(string p_sFileName)
		{
			return IntOpenFileForReading(p_sFileName,true);
		}

		/// <summary>
		/// open a stream that could be compressed as readable.
		/// set p_sFileName to be name of file we want to read for identifying compression type of data in the stream
		/// or null to force no-compression
		/// </summary>
		public bool OpenFileForReading(Stream oStream,string p_sFileName)
		{
			// a file opened earlier is closed, and its buffered bytes dropped, as IntOpenFileForReading does
			CleanUp();
			AllocBuffers();

			bDeleteOnClose=false;
			bClosed=false;
			// A null or extension-less name gives Plain, so the stream is read as-is with no
			// decompression.
			SetFileType(p_sFileName);

			switch(oFileType)
			{
				case CompressionType.GZIP:
					oStream=new ICSharpCode.SharpZipLib.GZip.GZipInputStream(oStream);
					break;

				case CompressionType.ZIP:
					oStream=new ICSharpCode.SharpZipLib.Zip.ZipInputStream(oStream);
					((ICSharpCode.SharpZipLib.Zip.ZipInputStream)oStream).GetNextEntry();
					break;

				case CompressionType.BZIP2:
					oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(oStream);
					break;

				// For RAR the passed stream is closed and ignored; p_sFileName must be a real
				// archive path on disk.
				case CompressionType.RAR: // this is handled via internallly created file read stream
					if (oStream!=null)
					{
						oStream.Close();
						oStream=null;
					}
					if (oFileStream!=null)
					{
						oFileStream.Close();
						oFileStream=null;
					}
					oFileStream=GetStreamToRARedFile(p_sFileName);
					break;
			}
			
			// For RAR the stream was just set to null, and the extracted file is read from oFileStream.
			oBR=new BinaryReader(oStream!=null?oStream:oFileStream);
			bClosed=false;

			return true;
		}

		private void FreeBuffers()
		{
			bStringBuffer=null;
			bReadBuffer=null;
		}

		private void AllocBuffers()
		{
			iReadBytes=0;
			iReadPointer=0;

			if (bReadBuffer==null)
				bReadBuffer=new byte[BUFFER_SIZE];
			if (bStringBuffer==null)
				bStringBuffer=new byte[STRING_BUFFER_SIZE+1];
		}

		/// <summary>
		/// the actual logic behind opening files
		/// </summary>
		private bool IntOpenFileForReading(string p_sFileName,bool bBinary)
		{
			// Closes anything opened earlier, including deleting a previously extracted RAR file,
			// before the per-file state is reset.
			CleanUp();

			bDeleteOnClose=false;
			bClosed=false;

			string sUNC=Utils.PlatformiseFileName(p_sFileName);

			string sFileName=Path.GetFileName(sUNC);

			// Binary mode skips the line buffers. ReadLine and Read allocate them when they are
			// missing.
			if (!bBinary)
				AllocBuffers();

			bool bResourceStream=false;
			// A leading '@' marks an embedded resource name, not a disk path. The check looks at
			// the first character only, and an empty name makes IndexOf throw.
			if (sFileName.IndexOf('@',0,1)!=-1)
			{
				// resource based filename
				sFileName=sFileName.Substring(1,sFileName.Length-1);
				bResourceStream=true;
			}
			else sFileName=sUNC;

			// For a resource the compression type comes from the resource name with the '@'
			// stripped. For a file it comes from the full platform path.
			SetFileType(sFileName);

			System.IO.Stream oResStream=null;

			oFileStream=null;
			
			if (bResourceStream)
			{
				// look into assemblies
				Assembly oAsm=Assembly.GetCallingAssembly();

				// The lookup is a substring match, so the first manifest name containing sFileName
				// wins, even if a longer name only contains it.
				string sName=CheckAssemblyForResource(oAsm,sFileName);

				if (sName=="")
				{
					// look at referenced assemblies, but only NON-system ones
					foreach (AssemblyName oName in Assembly.GetEntryAssembly().GetReferencedAssemblies())
					{
						try
						{
							// Any referenced assembly whose full name contains "System" or
							// "mscorlib" is skipped. A load failure is logged and the search moves
							// on to the next one.
							if (oName.FullName.IndexOf("System")!=-1 || oName.FullName.IndexOf("mscorlib")!=-1)
								continue;
							oAsm=Assembly.Load(oName.FullName);
							sName=CheckAssemblyForResource(oAsm,sFileName);
							if (sName!="")
								break;
						}	
							catch (Exception e)
						{Utils.WriteLine(e.ToString(),new object[0]);}
					}
				}
				
				if (sName!="")
					oResStream=oAsm.GetManifestResourceStream(sName);

				if (oResStream==null || sName=="")
					throw new Exception("Could not find internal resource - "+sUNC);
			}
			else
				oFileStream=new FileStream(sFileName,FileMode.Open,FileAccess.Read,FileShare.Read);

			oBR=null;

			switch(oFileType)
			{
				case CompressionType.GZIP:
					oStream=new ICSharpCode.SharpZipLib.GZip.GZipInputStream(bResourceStream?oResStream:oFileStream);
					break;

				case CompressionType.ZIP:
					oStream=new ICSharpCode.SharpZipLib.Zip.ZipInputStream(bResourceStream?oResStream:oFileStream);
					((ICSharpCode.SharpZipLib.Zip.ZipInputStream)oStream).GetNextEntry();
					break;

				case CompressionType.BZIP2:
					oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(bResourceStream?oResStream:oFileStream);
					break;

				case CompressionType.RAR: // this is handled via internallly created file read stream
					if (oStream!=null)
					{
						oStream.Close();
						oStream=null;
					}
					if (oFileStream!=null)
					{
						oFileStream.Close();
						oFileStream=null;
					}
					oFileStream=GetStreamToRARedFile(p_sFileName);
					break;
			}
			
			// Priority: a resource stream, then the decompressing wrapper, then the raw file. For
			// a compressed resource this picks the raw resource, and ReadBinary still reads
			// through oStream because oStream takes precedence.
			oBR=new BinaryReader(bResourceStream?oResStream:oStream!=null?oStream:oFileStream);
			bClosed=false;

			return true;
		}

		/// <summary>
		/// unpack file and return file stream to it
		/// </summary>
		private FileStream GetStreamToRARedFile(string sArchive)
		{
			string sTarget = UnpackRAR(sArchive);
			
			// create file stream
			FileStream oFileStream=new FileStream(sTarget,FileMode.Open,FileAccess.Read,FileShare.Read);

			// because we extracted RAR archive it should be deleted
			bDeleteOnClose=true;
			// sFileName now names the temporary extracted file, so CloseFile deletes that file and
			// not the archive.
			sFileName=sTarget;

			return oFileStream;
		}

		/// <summary>
		/// general function should be used to open files for writing - also resest in-memory compression
		/// file stream, i.e. write contents to file for GZIP, BZIP2 and ZIP files
		/// </summary>
		public bool OpenNewFileForWriting(string p_sFileName)
		{
			string sUNC=Utils.PlatformiseFileName(p_sFileName);

			// Deleting first makes OpenFileForWriting take its create branch, so plain files start
			// empty instead of being appended to.
			if (File.Exists(sUNC))
				File.Delete(sUNC);

			return OpenFileForWriting(sUNC);
		}

		/// <summary>
		/// Open new in-memory empty file for writing, write it into data on closefile.
		/// To get to the memory stream that holds new virtual file, use GetMemory method
		/// </summary>
		public bool OpenNewFileForWritingInMemory(string sFileName)
		{
			SetInMemoryMode();
			return OpenFileForWriting(sFileName);
		}

		/// <summary>
		/// tell class that all writes should be done to internal memory stream
		/// </summary>
		public void SetInMemoryMode()
		{
			bInMemoryMode=true;
		}

		/// <summary>
		/// if bInMemoryMode was set to true via SetInMemoryMode() or 
		/// OpenNewFileForWritingInMemory, we can use GetMemory to extract memory stream we
		/// used. NOTE - the first time you call GetMemory internal memory structure
		/// is Closed(by calling CloseFile), so you have to open new file for it to
		/// become usable again
		/// </summary>
		public MemoryStream GetMemory()
		{
			if (!bInMemoryMode)
				throw new Exception("Not in memory mode!");
			
			return oMem;
		}

		private string GetCallersID()
		{
			string sRes="";

			try
			{
				StackFrame oStack=new StackFrame(2,true);

				string sMethod=oStack.GetMethod().ToString();
				string sFile=oStack.GetFileName();
				int iLine=oStack.GetFileLineNumber();
				
				sRes=Path.GetFileName(sFile)+" line "+iLine.ToString()+": "+sMethod;
			}
				catch (Exception e)
			{
				sRes="(Unknown code location due to "+e.Message+")";
			}

			return sRes;
		}

		/// <summary>
		/// general function should be used to open files for writing - will create
		/// file if it doesn't exist already, or new IF bInMemoryHome is set via SetInMemoryMode()
		/// </summary>
		public bool OpenFileForWriting(string p_sFileName)
		{
			// Closing first means any in-memory buffer from an earlier open is flushed before oMem
			// is replaced below.
			CleanUp();

			string sUNC=Utils.PlatformiseFileName(p_sFileName);

			SetFileType(sUNC);

			bool bNewFile=false;

			if (!bInMemoryMode)
			{
				// write to disk - normal operation

				if (!File.Exists(sUNC))
				{
					// create new file
					oFileStream=new FileStream(sUNC,FileMode.Create,FileAccess.Write,FileShare.Read,BUFFER_SIZE);
					bNewFile=true;
				}
				// an existing plain file is appended to; a compressed one is written anew, as compressed
				// data written over longer old data would leave the old tail behind
				else oFileStream=new FileStream(sUNC,oFileType==CompressionType.Plain?FileMode.Open:FileMode.Truncate,FileAccess.Write,FileShare.Read,BUFFER_SIZE);
			}
			else
			{
				// write to in-memory stream
				oFileStream=null;
				if (oMem!=null)
				{
					oMem.Close();
					oMem=null;
				}
				oMem=new MemoryStream();
			}

			// create writers
			switch(oFileType)
			{
				case CompressionType.GZIP:
					if (bInMemoryMode)
						oStream=new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(oMem);
					else oStream=new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(oFileStream);
					oBW=new BinaryWriter(oStream);
					break;

				case CompressionType.ZIP:
					if (bInMemoryMode)
						oStream=new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(oMem);
					else oStream=new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(oFileStream);
					// the data goes into the archive's one entry, which reading opens again
					((ICSharpCode.SharpZipLib.Zip.ZipOutputStream)oStream).PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileNameWithoutExtension(sUNC)));
					oBW=new BinaryWriter(oStream);
					break;

				case CompressionType.BZIP2:
					if (bInMemoryMode)
						oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream(oMem,iBZ2BlockSize);
					else oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream(oFileStream,iBZ2BlockSize);
					oBW=new BinaryWriter(oStream);
					break;

				case CompressionType.RAR:
					throw new Exception("RAR compression is NOT supported on this platform, in fact compression is not supported by the library at all and you will have to use external archiver to do the job!");
						
				default:
					if (!bInMemoryMode)
					{
						// New files are already empty, so the seek is only needed to append to
						// existing plain files.
						if (oFileStream.CanSeek && !bNewFile)
							oFileStream.Seek(0,SeekOrigin.End);
						oBW=new BinaryWriter(oFileStream);
					} else oBW=new BinaryWriter(oMem);
					break;
			}

			bClosed=false;

			return true;
		}

		private void CleanUp()
		{
			CloseFile();

			bFileStreamUsed=false;
		}

		///<summary>
		/// determine type of file based on extension
		///</summary>
		public CompressionType SetFileType(string p_sFileName)
		{
			sFileName=p_sFileName;
			oFileType=GetFileType(p_sFileName);
			return oFileType;
		}

		///<summary>
		/// determine type of file based on extension
		///</summary>
		public CompressionType GetFileType(string p_sFileName)
		{
			// a null name forces no compression
			if (p_sFileName==null)
				return CompressionType.Plain;

			switch(Path.GetExtension(p_sFileName).ToLower())
			{
				case ".zip":
					return CompressionType.ZIP;

				case ".rar":
					return CompressionType.RAR;

				case ".bz2":
				case ".bz":
					return CompressionType.BZIP2;

				case ".gz":
					return CompressionType.GZIP;
			
				default:
					return CompressionType.Plain;
			} 
		}

		/// <summary>
		/// closes in-memory streams and opened files/connections
		/// </summary>
		public bool CloseFile()
		{
			// Idempotent: a second call, or the finalizer after an explicit close, does nothing.
			if (bClosed) return true;

			switch(oFileType)
			{
				case CompressionType.GZIP:
				case CompressionType.ZIP:
				case CompressionType.BZIP2:
					if (oStream!=null)
					{
						// In memory mode the writer is always flushed, because the compressed
						// stream is finished rather than closed and the data must reach oMem.
						if (bBinaryWriterUsed || bInMemoryMode)
							oBW.Flush();
						if (bStreamUsed || bInMemoryMode)
							oStream.Flush();
						
						if (!bInMemoryMode)
						{
							oStream.Close();
							oStream=null;
						} else
						{
							// in memory binary reader availability is based on whether oStream exists or not,
							// so need to null it out only when we CompleteAdd() added it into archive
							switch(oFileType) 
							{
								case CompressionType.GZIP:
									((ICSharpCode.SharpZipLib.GZip.GZipOutputStream)oStream).Finish();
									break;

								case CompressionType.BZIP2:
									// closing ends the compressed data but leaves oMem open for GetMemory
									((ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream)oStream).IsStreamOwner=false;
									((ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream)oStream).Close();
									break;

								case CompressionType.ZIP:
									((ICSharpCode.SharpZipLib.Zip.ZipOutputStream)oStream).Finish();
									break;
							}
						}
					}
					if (oFileStream!=null)
					{
						if (bFileStreamUsed)
							oFileStream.Flush();
						oFileStream.Close();
						oFileStream=null;
					}
					break;

				default:
					if (oFileStream!=null)
					{
						try
						{
							if (bFileStreamUsed)
								oFileStream.Flush();
							oFileStream.Close();
							oFileStream=null;
						}
							catch (Exception e)
						{Utils.WriteLine("Could not close file "+sFileName+": "+e.ToString(),new object[0]);}
					}
					// The writer is only dropped here, never closed. Its data has already reached
					// oFileStream, which was flushed and closed above.
					if (oBW!=null)
					{
						try
						{
							oBW=null;
						}
							catch (Exception e)
						{Utils.WriteLine("Could not close file: "+e.ToString(),new object[0]);}
					}
					break;
			}
	
			// Only files extracted from RAR set this flag, so ordinary input files are never
			// deleted.
			if (bDeleteOnClose)
			{
				// if we extracted on-the-fly RAR file we need to cleanup
				if (File.Exists(sFileName))
				{
					File.Delete(sFileName);
					bDeleteOnClose=false;
				}
			}

			oFileStream=null;
			oStream=null;

			bClosed=true;
			return true;
		}

		/// <summary>
		/// read line from opened UNC as string - LF/CRLF are treated as line terminators, CRs are dropped!
		/// </summary>
		unsafe public bool ReadLine(ref string p_sLine)
		{
			int iPos=0;
			string sLine="";
			bool bEOL=false;
			// keeps a char cut at the end of a full string buffer for the next part of the line
			Decoder oDecoder=Encoding.Default.GetDecoder();

			if (bReadBuffer==null)
				AllocBuffers();

			while (true)
			{
				// refill buffer if empty
				if (iReadPointer>=iReadBytes || iReadBytes==0)
				{
					iReadPointer=0;
					iReadBytes=ReadBinary(bReadBuffer,0,bReadBuffer.Length);

					if (iReadBytes==0)
						break;
				}

				for (;iReadPointer<iReadBytes;iReadPointer++)
				{
					byte bTmp=bReadBuffer[iReadPointer];

					// test for EOL
					if (bTmp==0x0d) // CR
					{
						continue; // do nothing with CRs
					}
					else
						if (bTmp==0x0a) // LF
					{
						// Skips past the LF so the next call starts after the terminator.
						iReadPointer++;
						bEOL=true;
						break;
					}
			
					// store byte
					if (iPos<STRING_BUFFER_SIZE)
						bStringBuffer[iPos++]=bTmp;
					else
					{
						// eek - overflow
						if (sLine.Length>0) // line already started to read, append
							sLine+=DecodeStringBuffer(oDecoder,iPos,false);
						else
						{
							sLine=DecodeStringBuffer(oDecoder,iPos,false);
						}

						// reset pointer to reset buffer
						iPos=0;
						bStringBuffer[iPos++]=bTmp;
					}
				} // for()

				if (bEOL)
					break;
			} // while forever

			// assign result
			if (sLine.Length>0)
				if (iPos>0)
					p_sLine=sLine+DecodeStringBuffer(oDecoder,iPos,true);
				else p_sLine=sLine;
			else
				if (iPos>0)
			{
				// A short line is built from the bytes as signed chars using the system code page,
				// avoiding a call to Encoding.GetString.
				fixed (byte *pPointer=&bStringBuffer[0])
					p_sLine=new string((sbyte*)pPointer,0,iPos);
			}
			else p_sLine="";

			// return whether actually read anything
			if (p_sLine.Length==0 && iReadBytes==0)
				return false;
			else return true;
		}

		/// <summary>
		/// decodes iBytes of the string buffer; without bFlush a char cut at their end waits in oDecoder
		/// </summary>
		private string DecodeStringBuffer(Decoder oDecoder,int iBytes,bool bFlush)
		{
			char[] acChars=new char[oDecoder.GetCharCount(bStringBuffer,0,iBytes,bFlush)];
			oDecoder.GetChars(bStringBuffer,0,iBytes,acChars,0,bFlush);
			return new string(acChars);
		}

		/// <summary>
		/// Write string and a newline to a file
		/// </summary>
		/// <param name="p_sLine">Line to write</param>
		/// <param name="aoParams">Format parameters</param>
		/// <returns>true if write was done</returns>
		public bool WriteLine(string p_sLine,params object[] aoParams)
		{
			return WriteLine(String.Format(p_sLine,aoParams));
		}

		/// <summary>
		/// Just write string and a newline to a file
		/// </summary>
		/// <param name="p_sLine">Line to write</param>
		/// <returns>true if write was done</returns>
		public bool WriteLine(string p_sLine)
		{
			Write(p_sLine);
			Write(Utils.CRLF);
			return true;
		}

		/// <summary>
		/// writes string
		/// </summary>
		public bool Write(string p_sLine)
		{
			byte[] bLine=Encoding.Default.GetBytes(p_sLine);
			Write(bLine,0,bLine.Length);
			return true;
		}

		/// <summary>
		/// writes contents of specified stream
		/// </summary>
		public bool Write(Stream p_oStream)
		{
			byte[] bTemp=new byte[8192]; // 8 KB
			// Always rewinds the source, so p_oStream must be seekable and is copied in full
			// regardless of its current position.
			p_oStream.Seek(0,SeekOrigin.Begin);
			while(true)
			{
				int iCount=p_oStream.Read(bTemp,0,bTemp.Length);
				if (iCount>0)
					Write(bTemp,0,iCount);
				else
					break;
			}

			bTemp=null;

			return true;
		}

		/// <summary>
		/// set flag to indicate we use stream to write data
		/// </summary>
		public void SetStreamUsed()
		{
			bStreamUsed=true;
		}

		/// <summary>
		/// internal binary buffer write routine
		/// </summary>
		public bool Write(byte []bBuffer,int iOffset,int iBytes)
		{
			// write data
			switch(oFileType)
			{
					// write data
				case CompressionType.GZIP:
				case CompressionType.ZIP:
				case CompressionType.BZIP2:
					// For compressed types oFileStream is wrapped by oStream and must not be
					// written to directly, or the raw bytes would bypass compression.
					oStream.Write(bBuffer,iOffset,iBytes);
					bStreamUsed=true;
					break;

				default:
					// in memory mode plain data goes to oMem
					(bInMemoryMode?oMem:(Stream)oFileStream).Write(bBuffer,iOffset,iBytes);
					bFileStreamUsed=true;
					break;
			}
			
			// return results
			return true;
		}

		///<summary>
		/// using .NET method to read and write 7-bit encoded strings
		///</summary>
		public static int Read7BitEncodedInt(BinaryReader oBR)
		{
			byte b;

			b=oBR.ReadByte();
			if (b<128)
			{
				// if value is smaller than 128 it means there's only one 7-bit value to read
				return b;
			} else
			{

				// we need to read multiple 7-bit int's
				int shift=7;
				// Little-endian base-128: each byte gives 7 bits, and a set high bit means more
				// follow. For example, 0xAC 0x02 decodes to 44 + (2<<7) = 300.
				int result=b & 127;
				do
				{
					b=oBR.ReadByte();
					result|=(b & 127) << shift;
					shift+=7;
				}	while ((b & 128)!=0);
			
				return result;
			}
		}

		///<summary>
		/// read '7-bit' encoded int - safe and slow
		///</summary>
		public static int SafeRead7BitEncodedInt(BinaryReader oBR)
		{
			int result=0;
			int shift=0;
			byte b;
			int loops=0;
			do
			{	
				// Caps the loop at 12 bytes so a stream of bytes that all have the high bit set
				// throws instead of shifting forever.
				if (loops++>10)
					throw new Exception("7 bit encoding of an integer appears to be corrupted!");
				b=oBR.ReadByte();
				result|=(b & 127) << shift;
				shift+=7;
			}	while ((b & 128)!=0);
			return result;
		}

		///<summary>
		/// read '7-bit' encoded int - fast and without exceptions - but if stream is corrupted can crash 
		/// program brutally!
		///</summary>
		public static int FastRead7BitEncodedInt(BinaryReader oBR)
		{
			byte b;

			b=oBR.ReadByte();
			if (b<128)
			{
				// if value is smaller than 128 it means there's only one 7-bit value to read
				return (int)b;
			} else
			{

				// we need to read multiple 7-bit int's
				int shift=7;
				int result=(byte)(b & 127);
				do
				{
					b=oBR.ReadByte();
					result|=(b & 127) << shift;
					shift+=7;
				}	while ((b & 128)!=0);
			
				return result;
			}
		}

		///<summary>
		/// write int into '7-bit' encoded sequence for accurate storage
		///</summary>
		public static void Write7BitEncodedInt(int value,BinaryWriter oBW) 
		{
			uint num=(uint) value;
			while (num >= 128)
			{
				// Emits the low 7 bits with the continuation bit set. For example, 300 is written
				// as 0xAC then 0x02; negative values take 5 bytes because of the uint cast.
				oBW.Write((byte) (num | 128));
				num=num >> 7;
			}
			oBW.Write((byte) num);
		}

		/// <summary>
		/// read as many bytes as we can into buffer
		/// </summary>
		/// <param name="bBuffer">buffer to fill</param>
		/// <param name="iOffset">offset in buffer to start writing at</param>
		/// <param name="iBytes">maximum number of bytes to read</param>
		/// <returns>amount of data read</returns>
		public int Read(byte []bBuffer,int iOffset,int iBytes)
		{
			int iRead=0;
			int iDestOffset=iOffset;
			int iCount=0;
			int iToRead=0;

			if (bReadBuffer==null)
				AllocBuffers();

			while (true)
			{
				// refill buffer if empty
				if (iReadPointer>=iReadBytes || iReadBytes==0)
				{
					iReadPointer=0;
					iReadBytes=ReadBinary(bReadBuffer,0,bReadBuffer.Length);

					if (iReadBytes==0)
						return iRead;
				}

				iToRead=iReadBytes;
				// Limits the copy to what the caller still wants. For example, 4000 buffered, 100
				// consumed and 500 wanted gives iToRead=600 and copies 500.
				if (((iReadBytes-iReadPointer)>(iBytes-iRead)))
					iToRead=iReadPointer+(iBytes-iRead);

				iCount=iToRead-iReadPointer;
				Array.Copy(bReadBuffer,iReadPointer,bBuffer,iDestOffset,iCount);

				// update counters
				iDestOffset+=iCount;
				iRead+=iCount;
				iReadPointer+=iCount;

				// check if we filled old buffer so we can get out

				if (iRead>=iBytes)
					break;
			} // while(true)

			// return amount of data read
			return iRead;
		}

		/// <summary>
		/// call appropriate read binary method depending on whether oBR or oStream is created
		/// 
		/// oStream has precedence!
		/// </summary>
		private int ReadBinary(byte []bBuffer,int iOffset,int iBytes)
		{
			// When opened over a plain disk file, oStream is null and reads go through oBR; for
			// decompressing wrappers they go through oStream.
			if (oStream!=null)
				return oStream.Read(bBuffer,iOffset,iBytes);
			else 
				return oBR.Read(bBuffer,iOffset,iBytes);
		}

		/// <summary>
		/// returns size of data stored on disk - without uncompressing it
		/// </summary>
		public long GetFileSize()
		{
			long lSize=0;

			switch (oFileType)
			{
				// Compressed and RAR files report 0; only Plain files return their length on disk.
				case CompressionType.GZIP:
					break;

				case CompressionType.Plain:
					FileInfo oFI=new FileInfo(sFileName);
					lSize=oFI.Length;
					break;
			}

			return lSize;
		}

	}



}
