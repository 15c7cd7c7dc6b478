using System;
using System.IO;

namespace Torrimex
{
	///<summary>
	/// in-memory compression utility
	///</summary>
	public class InMemoryCompression
	{
		/// <summary>
		/// Amount of data to uncompress each time we ask source to fill our buffer
		/// </summary>
		public int BUFFER_SIZE=4096;

		/// <summary>
		/// memory we're working with
		/// </summary>
		public MemoryStream oMS=null;

		// used to read/write data
		private byte[] bBuffer;

		///<summary>
		/// Active compression stream
		///</summary>
		Stream oStream=null;

		private CompressionType oType;

		// true once the active stream has been flushed and closed
		private bool bFinalised=false;

		/// <summary>
		/// destructor attempts to clean up resources
		/// </summary>
		~InMemoryCompression()
		{
			Close();
		}

		/// <summary>
		/// we need to call close once we are done to clean up internal structures
		/// </summary>
		public void Close()
		{
			try 
			{
				if (bBuffer!=null)
					bBuffer=null;

				if (oStream!=null)
				{
					// After Finalise the stream is already closed, so it is not closed a second
					// time.
					if (!bFinalised)
						oStream.Close();
					oStream=null;
				}

				if (oMS!=null)
				{
					oMS.Close();
					oMS=null;
				}
			} catch (Exception e)
			{Utils.WriteLine(e.ToString(),new object[0]);}
		}

		/// <summary>
		/// object contructor with 'come and get me' compression type - especially useful if you're doing 
		/// request for all 3 on a regular basis. Call Close when done to clean up.
		/// </summary>
		public InMemoryCompression(CompressionType p_oType)
		{
			Init(p_oType);
		}

		/// <summary>
		/// constructor takes type of decompression
		/// </summary>
		public InMemoryCompression(string sType)
		{
			Init(DetermineType(sType));
		}

		private void Init(CompressionType p_oType)
		{
			oType=p_oType;
			bBuffer=new byte[BUFFER_SIZE];
		}

		///<summary>
		/// set in-memory object up for compression
		///</summary>
		public void PrepareToCompress()
		{
			bFinalised=false;

			// Every call allocates a new output buffer. The previous oMS and oStream are simply
			// replaced, not closed.
			oMS=new MemoryStream();

			switch(oType)
			{
				case CompressionType.GZIP:
					oStream=new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(oMS);
					break;
				
				case CompressionType.BZIP2:
					oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream(oMS);
					break;

				case CompressionType.ZIP:
					oStream=new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(oMS);
					((ICSharpCode.SharpZipLib.Zip.ZipOutputStream)oStream).PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("data"));
					break;
				default:
					throw new Exception("Unsupported compression type: "+oType.ToString());
			}
		}

		/// <summary>
		/// determines compression/decompression type based on passed in string - gzip, bz2, deflate, inflate, zip 
		/// all supported, anything else means no compression.
		/// 
		/// Can be used in ServerConfig.s12 files.
		/// </summary>
		public CompressionType DetermineType(string sType)
		{
			// Unknown names give Plain, and Prepare methods throw for Plain. A null sType throws.
			switch(sType.ToLower().Trim())
			{
				case "gzip":
					return CompressionType.GZIP;
				
				case "deflate":
				case "inflate":
				case "zip":
					return CompressionType.ZIP;

				case "bz2":
					return CompressionType.BZIP2;

				default:
					return CompressionType.Plain;
			}
		}
		
		///<summary>
		/// prepares to decompress and provides access to memory stream that'll contain the original data. NOTE -
		/// the memory stream interface is undefined when you CALL GetData
		///</summary>
		public void PrepareToDeCompress(byte []bBuffer,int iOffset,int iCount)
		{
			bFinalised=false;

			oMS=new MemoryStream();

			switch(oType)
			{
				case CompressionType.GZIP:
					// Wraps the caller's array without copying, so bBuffer must stay unchanged
					// until reading is done.
					oStream=new ICSharpCode.SharpZipLib.GZip.GZipInputStream(new MemoryStream(bBuffer,iOffset,iCount));
					break;
				
				case CompressionType.BZIP2:
					oStream=new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(new MemoryStream(bBuffer,iOffset,iCount));
					break;
				
				case CompressionType.ZIP:
					oStream=new ICSharpCode.SharpZipLib.Zip.ZipInputStream(new MemoryStream(bBuffer,iOffset,iCount));
					((ICSharpCode.SharpZipLib.Zip.ZipInputStream)oStream).GetNextEntry();
					break;

				default:
					throw new Exception("Unsupported decompression type: "+oType.ToString());
			}
		}

		/// <summary>
		/// Accumulates across both writes and reads and is never reset, so a reused instance keeps
		/// adding to it.
		/// </summary>
		int iBytes=0;

		/// <summary>
		/// Write specified data into stream - YOU MUST FIRST CALL PrepareToCompress
		/// </summary>
		public void Write(byte []p_bBuffer,int iOffset,int iCount)
		{
			oStream.Write(p_bBuffer,iOffset,iCount);
			iBytes+=iCount;
		}

		/// <summary>
		/// Write specified data into stream - YOU MUST FIRST CALL PrepareToCompress
		/// </summary>
		public void Write(byte []p_bBuffer)
		{
			oStream.Write(p_bBuffer,0,p_bBuffer.Length);
			iBytes+=p_bBuffer.Length;
		}

		/// <summary>
		/// tries to fill internal buffer by pulling data from oStream and converts it to decompressed
		/// form - if returns 0 it's the end of data - FIRST YOU HAVE TO CALL PrepareToDecompress,
		/// BUT! ONLY DO THIS READ ON COMPRESSED INFO!!!! IF ITS UNCOMPRESSED YOU WILL CORRUPT THE STREAM!
		/// </summary>
		public int Read()
		{
			int iRead=oStream.Read(bBuffer,0,BUFFER_SIZE);

			if (iRead==0)
				return 0;
			
			// Decompressed output is appended to oMS, so ReadAll gathers the whole result there.
			oMS.Write(bBuffer,0,iRead);

			iBytes+=iRead;

			return iRead;
		}

		/// <summary>
		/// Keep 'Read'ing from compressed stream until its end, and return all in a single BLOB
		/// </summary>
		public byte[] ReadAll()
		{
			while (true)
			{
				int iAmount=Read();
				if (iAmount<=0) break;
			}
			return GetData();
		}

		/// <summary>
		/// Finalise compression/decompression of the stream
		/// </summary>
		public void Finalise()
		{
			if (!bFinalised)
			{
				// For compression, closing writes the format trailer; GetData without this step
				// would return incomplete output.
				oStream.Flush();
				oStream.Close();
				bFinalised=true;
			}
		}

		/// <summary>
		/// get data from memory structure
		/// </summary>
		public byte[] GetData()
		{
			Finalise();
			// ToArray still works after the MemoryStream is closed, if the compression stream's
			// close closed oMS too.
			return oMS.ToArray();
		}
	}
}
