/*
 * Runs tests that change process-wide state one at a time. One builds a one-file RAR archive in
 * memory and reads it through FileIO, which extracts it with an executable found under
 * Utils.STARTUP_DIRECTORY. The other captures the console output of ProgressIndicator. Both
 * restore the shared state in finally blocks, so later tests see it unchanged.
 */
using System;
using System.IO;
using System.Text;
using Torrimex;
using Xunit;

namespace Tests
{
	/// <summary>
	/// DisableParallelization keeps this collection from running alongside any other test
	/// collection.
	/// </summary>
	[CollectionDefinition("Serial",DisableParallelization=true)]
	public class SerialCollection
	{
	}

	/// <summary>
	/// Tests that change what the whole process shares (the console, the startup folder), run alone
	/// </summary>
	[Collection("Serial")]
	public class SerialTests
	{
		/// <summary>
		/// A RAR 4 archive holding one file stored uncompressed
		/// </summary>
		static byte[] MakeRar(string sName,byte[] bData)
		{
			// The archive is a fixed marker, a main header block, a file header block followed by
			// the raw data, and a fixed end block. WriteBlock puts a CRC in front of each header.
			MemoryStream oMS=new MemoryStream();
			BinaryWriter oBW=new BinaryWriter(oMS);
			oBW.Write(new byte[]{0x52,0x61,0x72,0x21,0x1A,0x07,0x00});

			MemoryStream oMain=new MemoryStream();
			BinaryWriter oM=new BinaryWriter(oMain);
			oM.Write((byte)0x73);
			oM.Write((ushort)0);
			oM.Write((ushort)13);
			oM.Write((ushort)0);
			oM.Write((uint)0);
			WriteBlock(oBW,oMain.ToArray());

			byte[] bName=Encoding.ASCII.GetBytes(sName);
			MemoryStream oFile=new MemoryStream();
			BinaryWriter oF=new BinaryWriter(oFile);
			oF.Write((byte)0x74);
			oF.Write((ushort)0x8000);
			// The header size is the 32 bytes of fixed fields, counting the leading CRC, plus the
			// name.
			oF.Write((ushort)(32+bName.Length));
			// Packed and unpacked sizes are both the data length, matching the uncompressed bytes
			// written after the header.
			oF.Write((uint)bData.Length);
			oF.Write((uint)bData.Length);
			oF.Write((byte)2);
			oF.Write((uint)Crc(bData));
			oF.Write((uint)0x5A8F6000);
			oF.Write((byte)20);
			oF.Write((byte)0x30);
			oF.Write((ushort)bName.Length);
			oF.Write((uint)0x20);
			oF.Write(bName);
			WriteBlock(oBW,oFile.ToArray());
			oBW.Write(bData);

			oBW.Write(new byte[]{0xC4,0x3D,0x7B,0x00,0x40,0x07,0x00});
			return oMS.ToArray();
		}

		static void WriteBlock(BinaryWriter oBW,byte[] bHeader)
		{
			// Only the low 16 bits of the CRC-32 of the header bytes are kept, written ahead of
			// them.
			oBW.Write((ushort)(Crc(bHeader)&0xFFFF));
			oBW.Write(bHeader);
		}

		static long Crc(byte[] bData)
		{
			ICSharpCode.SharpZipLib.Checksum.Crc32 oCrc=new ICSharpCode.SharpZipLib.Checksum.Crc32();
			oCrc.Update(bData);
			return oCrc.Value;
		}

		[Fact]
		public void FileIO_ReadsRarThroughRarExe()
		{
			string sDir=TestFiles.NewDir();
			string sArchive=Path.Combine(sDir,"lines.rar");
			File.WriteAllBytes(sArchive,MakeRar("lines.txt",Encoding.ASCII.GetBytes("first\r\nsecond\n")));

			string sOldStartUp=Utils.STARTUP_DIRECTORY;
			try
			{
				// the stand-in rar.exe as the solution builds it, with the DLLs beside it
				string sTestDir=Path.GetDirectoryName(new Uri(typeof(SerialTests).Assembly.CodeBase).LocalPath);
				// The path climbs from the test output folder and names the same configuration
				// folder the tests were built in.
				Utils.STARTUP_DIRECTORY=Path.GetFullPath(Path.Combine(sTestDir,"..","..","..","..","stubs","Rar","bin",
					Path.GetFileName(Path.GetDirectoryName(sTestDir)),"net48"));

				FileIO oIn=new FileIO();
				Assert.True(oIn.OpenFileForReading(sArchive));
				// sFileName now names the extracted copy, not the archive; CloseFile deletes that
				// copy and leaves the archive.
				string sExtracted=oIn.sFileName;
				Assert.NotEqual(sArchive,sExtracted);
				Assert.True(File.Exists(sExtracted));
				string sLine="";
				Assert.True(oIn.ReadLine(ref sLine));
				Assert.Equal("first",sLine);
				Assert.True(oIn.ReadLine(ref sLine));
				Assert.Equal("second",sLine);
				Assert.False(oIn.ReadLine(ref sLine));
				oIn.CloseFile();
				Assert.False(File.Exists(sExtracted));
				Assert.True(File.Exists(sArchive));

				// the stream overload reads the archive that the name gives
				oIn=new FileIO();
				// The empty stream is not read; the .rar name makes FileIO extract from the file
				// on disk.
				oIn.OpenFileForReading(new MemoryStream(),sArchive);
				Assert.True(oIn.ReadLine(ref sLine));
				Assert.Equal("first",sLine);
				oIn.CloseFile();

				// A folder without rar.exe makes opening fail, with a message naming the path that
				// was expected.
				Utils.STARTUP_DIRECTORY=sDir;
				Exception oE=Assert.Throws<Exception>(() => new FileIO().OpenFileForReading(sArchive));
				Assert.StartsWith("Can't see RAR executable in "+Path.Combine(sDir,"rar.exe"),oE.Message);
			}
			finally
			{
				Utils.STARTUP_DIRECTORY=sOldStartUp;
			}
		}

		[Fact]
		public void ProgressIndicator_MarksEveryTenthAndHundredth()
		{
			StringWriter oOut=new StringWriter();
			TextWriter oOld=Console.Out;
			Console.SetOut(oOut);
			try
			{
				// A dot is printed every 10 counts, and at each 100 the number follows the dot and
				// CountOne returns true. Counts 100 and 200 give two big marks.
				ProgressIndicator oPI=new ProgressIndicator(10);
				int iBigMarks=0;
				for (int i=0;i<250;i++)
					if (oPI.CountOne())
						iBigMarks++;
				Assert.Equal(2,iBigMarks);
				// Count adds several at once; going from 250 to 255 passes no hundred, so it
				// returns false.
				Assert.False(oPI.Count(5));
				Assert.Equal(255,oPI.lCounter);
				oPI.Reset();
				Assert.Equal(0,oPI.lCounter);
			}
			finally
			{
				Console.SetOut(oOld);
			}
			// Ten dots, 100, ten more dots, 200, then five dots for counts 210 to 250.
			Assert.Equal(".........."+"100"+"..........200.....",oOut.ToString());
		}
	}
}
