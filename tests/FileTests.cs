/*
 * Round-trips text through FileIO in plain, gzip, bzip2 and zip forms, chosen by file extension,
 * both on disk and in memory. It also checks the static 7-bit integer helpers, InMemoryCompression
 * and HashedFile. Writing always follows open, WriteLine, then CloseFile, and only after that are
 * the file or memory bytes read back.
 */
using System.IO;
using System.Text;
using Torrimex;
using Xunit;

namespace Tests
{
	public class FileTests
	{
		[Theory]
		[InlineData("data.txt")]
		[InlineData("data.gz")]
		[InlineData("data.bz2")]
		[InlineData("data.zip")]
		public void FileIO_WritesAndReadsBackLinesByExtension(string sName)
		{
			string sFile=Path.Combine(TestFiles.NewDir(),sName);

			FileIO oOut=new FileIO();
			oOut.OpenNewFileForWriting(sFile);
			oOut.WriteLine("first line");
			oOut.WriteLine("second {0}",2);
			oOut.CloseFile();

			// A compressed file must not begin with the plain text, which shows that the extension
			// chose an encoder.
			if (sName!="data.txt")
				Assert.NotEqual("first line",File.ReadAllLines(sFile)[0]);

			FileIO oIn=new FileIO();
			oIn.OpenFileForReading(sFile);
			string sLine="";
			// ReadLine fills the ref string and returns true while lines remain; after the two
			// written lines it returns false.
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal("first line",sLine);
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal("second 2",sLine);
			Assert.False(oIn.ReadLine(ref sLine));
			oIn.CloseFile();

			// another file opened on the same object from a stream is read from its own start
			oIn=new FileIO();
			oIn.OpenFileForReading(sFile);
			oIn.ReadLine(ref sLine);
			// A stream with a null name is read as plain text, even when the file opened before on
			// this object was compressed.
			oIn.OpenFileForReading(new MemoryStream(Encoding.ASCII.GetBytes("other\n")),null);
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal("other",sLine);

			// a compressed file opened again for writing holds the new data only, as a new file would
			if (sName!="data.txt")
			{
				string sNew=Path.Combine(TestFiles.NewDir(),sName);
				// The same single line written over the existing file and to a new path must give
				// equal lengths, so OpenFileForWriting replaces the old compressed data instead of
				// adding to it.
				foreach (string sTo in new string[]{sFile,sNew})
				{
					oOut=new FileIO();
					oOut.OpenFileForWriting(sTo);
					oOut.WriteLine("x");
					oOut.CloseFile();
				}
				Assert.Equal(new FileInfo(sNew).Length,new FileInfo(sFile).Length);
			}
		}

		[Fact]
		public void FileIO_InMemoryFileResourceAndSevenBitInts()
		{
			FileIO oOut=new FileIO();
			// The name only selects the format, here gzip; GetMemory returns the written bytes
			// after CloseFile.
			oOut.OpenNewFileForWritingInMemory("memory.gz");
			oOut.WriteLine("in memory");
			oOut.CloseFile();
			byte[] bData=oOut.GetMemory().ToArray();

			FileIO oIn=new FileIO();
			oIn.OpenFileForReading(new MemoryStream(bData),"memory.gz");
			string sLine="";
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal("in memory",sLine);
			// Read, with no ReadLine before it
			oIn=new FileIO();
			oIn.OpenFileForReading(new MemoryStream(bData),"memory.gz");
			byte[] bRead=new byte[20];
			// WriteLine ends lines with CRLF, so 9 characters plus 2 bytes make 11.
			Assert.Equal(11,oIn.Read(bRead,0,bRead.Length));
			Assert.Equal("in memory\r\n",Encoding.ASCII.GetString(bRead,0,11));

			// a plain file in memory, read back from a stream with no name
			oOut=new FileIO();
			oOut.OpenNewFileForWritingInMemory("list.txt");
			oOut.WriteLine("a");
			oOut.CloseFile();
			oIn=new FileIO();
			oIn.OpenFileForReading(new MemoryStream(oOut.GetMemory().ToArray()),null);
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal("a",sLine);
			Assert.False(oIn.ReadLine(ref sLine));

			// a line longer than the string buffer, with a multi-byte char across its edge
			string sLong=new string('x',1023)+"é"+new string('y',2000);
			oIn=new FileIO();
			oIn.OpenFileForReading(new MemoryStream(Encoding.UTF8.GetBytes(sLong+"\n")),null);
			Assert.True(oIn.ReadLine(ref sLine));
			Assert.Equal(sLong,sLine);

			// '@' names a resource embedded in the library
			FileIO oRes=new FileIO();
			oRes.OpenFileForReading("@hkomdict.txt");
			Assert.True(oRes.ReadLine(ref sLine));
			Assert.Equal("[OpenTag]",sLine);
			oRes.CloseFile();

			MemoryStream oMS=new MemoryStream();
			BinaryWriter oBW=new BinaryWriter(oMS);
			// In the usual 7-bit encoding, 127 fits in one byte, 128 and 300 need two, and
			// int.MaxValue and -1 need five. Mixing the three readers shows that they share one
			// format.
			foreach (int i in new int[]{0,127,128,300,int.MaxValue,-1})
				FileIO.Write7BitEncodedInt(i,oBW);
			oMS.Position=0;
			BinaryReader oBR=new BinaryReader(oMS);
			Assert.Equal(0,FileIO.Read7BitEncodedInt(oBR));
			Assert.Equal(127,FileIO.SafeRead7BitEncodedInt(oBR));
			Assert.Equal(128,FileIO.FastRead7BitEncodedInt(oBR));
			Assert.Equal(300,FileIO.Read7BitEncodedInt(oBR));
			Assert.Equal(int.MaxValue,FileIO.SafeRead7BitEncodedInt(oBR));
			Assert.Equal(-1,FileIO.Read7BitEncodedInt(oBR));

			// a run of continuation bytes is caught by the safe reader
			BinaryReader oBad=new BinaryReader(new MemoryStream(new byte[]{255,255,255,255,255,255,255,255,255,255,255,255,1}));
			// Twelve bytes with the high bit set run past the five that a 32-bit value can use, so
			// this reader throws instead of reading on.
			Assert.Throws<System.Exception>(() => FileIO.SafeRead7BitEncodedInt(oBad));
		}

		[Theory]
		[InlineData("gzip")]
		[InlineData("bz2")]
		[InlineData("zip")]
		public void InMemoryCompression_RoundTrip(string sType)
		{
			// 5000 copies of one letter compress well, so the packed size must come out smaller.
			byte[] bText=Encoding.UTF8.GetBytes(new string('a',5000)+"tail");

			InMemoryCompression oC=new InMemoryCompression(sType);
			oC.PrepareToCompress();
			oC.Write(bText);
			byte[] bPacked=oC.GetData();
			oC.Close();
			Assert.True(bPacked.Length<bText.Length);

			InMemoryCompression oD=new InMemoryCompression(sType);
			// Offset and length let decompression start inside a larger buffer; here they cover
			// all of it.
			oD.PrepareToDeCompress(bPacked,0,bPacked.Length);
			Assert.Equal(bText,oD.ReadAll());
			oD.Close();
		}

		[Fact]
		public void HashedFile_SameHashWrittenAndReadBack()
		{
			string sFile=Path.Combine(TestFiles.NewDir(),"hashed.gz");

			HashedFile oOut=new HashedFile();
			oOut.OpenFileForWriting(sFile);
			oOut.WriteLine("alpha");
			oOut.WriteLine("beta");
			// Non-ASCII characters check that length and hash follow characters, not encoded
			// bytes.
			oOut.WriteLine("café üüü");
			oOut.CloseFile();

			HashedFile oIn=new HashedFile();
			oIn.OpenFileForReading(sFile);
			string sLine="";
			while (oIn.ReadLine(ref sLine)) {}
			oIn.CloseFile();

			// lDataLength counts characters without line ends: 5 + 4 + 8 = 17. The hash covers the
			// lines joined with no separator.
			Assert.Equal(3,oIn.lLines);
			Assert.Equal(17,oIn.lDataLength);
			Assert.Equal(Utils.GetMD5Hash("alphabetacafé üüü"),oIn.sHash);
			Assert.Equal(oOut.sHash,oIn.sHash);
		}
	}
}
