/*
 * Checks the crawl data barrel and its HKom compressed form. Two awkward HTML pages and one binary
 * image are written to a text barrel. That barrel is compressed plainly, globalised while
 * compressing, globalised from a compressed file, globalised from a list of raw files, and written
 * item by item in HKom mode. Every result must decompress to items with the same URL, content
 * type, header keys, length and parser chunk sequence. Chunks turns a page into one line per
 * parser chunk, so a page rebuilt from its compressed form counts as equal when it parses the
 * same, even if its bytes differ. Further checks cover saving, loading and resetting an HKomDict,
 * and the text barrel's record format.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Torrimex;
using Xunit;

namespace Tests
{
	public class BarrelTests
	{
		/// <summary>
		/// The pages mix non-ASCII text, script holding '&lt;' and '&gt;', comments holding tags,
		/// an entity-encoded '&amp;', unquoted and mixed-quote attribute values, bare attributes
		/// and stray close tags. All of these must pass through compression intact.
		/// </summary>
		static string[] asPages=new string[]
		{
			"<!DOCTYPE html>\n<html><head><title>Grüße aus Köln – 日本</title>\n<meta name=\"description\" content=\"a page\">"+
			"<script type=\"text/javascript\">if (a < b && c > d) { x = \"<p>\"; }</script></head>\n"+
			"<body class=\"main\"><!-- a comment <b> --><p align=\"center\">Shared footer text here</p><a href=\"/x?a=1&amp;b=2\" target=\"_blank\">link</a><br>\n"+
			"<img src=\"pic.png\" alt=\"Ünïcode\" width=\"10\"><input type=\"checkbox\" checked></body></html>",

			"<HTML><BODY BGCOLOR=white><P Class='x'>Shared footer text here</P><div title='say \"hi\"'>Ünïcode again</div>"+
			"<style>p { color: red }</style><br/>text < more<span title=a'b\"c>q</span x></ span></BODY></HTML>",
		};

		static byte[] bImage=MakeImage();

		static byte[] MakeImage()
		{
			// Each byte is i*7 truncated to a byte, so the image is not text. Bytes 10 and 11 are
			// then set to CR and LF, putting a line break inside binary data.
			byte[] b=new byte[300];
			for (int i=0;i<b.Length;i++)
				b[i]=(byte)(i*7);
			b[10]=13;
			b[11]=10;
			return b;
		}

		/// <summary>
		/// Writes a text barrel of the HTML pages and one image
		/// </summary>
		public static string WriteTextBarrel(string sDir)
		{
			string sFile=Path.Combine(sDir,"barrel.txt");
			URLDataBarrel oOut=new URLDataBarrel();
			oOut.OpenNewFileForWriting(sFile);
			// The pages go in as UTF-8 bytes, in order, and the image follows them.
			for (int i=0;i<asPages.Length;i++)
				Append(oOut,"http://example.com/page"+i,"text/html; charset=utf-8",Encoding.UTF8.GetBytes(asPages[i]));
			Append(oOut,"http://example.com/pic.png","image/png",bImage);
			oOut.CloseFile();
			return sFile;
		}

		/// <summary>
		/// The headers are added in this order, which AssertDecompressesToSameItems expects back,
		/// after WebCrawler_OriginalURL.
		/// </summary>
		static void Append(URLDataBarrel oOut,string sURL,string sType,byte[] bData)
		{
			ArrayList oHeaders=new ArrayList();
			oHeaders.Add("Content-Type: "+sType);
			oHeaders.Add("WebCrawler_ResultCode: 0");
			oHeaders.Add("WebCrawler_ActualLength: "+bData.Length);
			oOut.AppendData(sURL,oHeaders,bData,bData.Length);
		}

		/// <summary>
		/// Chunks of a page as the parser sees them, one a line
		/// </summary>
		static string Chunks(byte[] bHTML)
		{
			HTMLparser oParser=new HTMLparser();
			oParser.Init(bHTML);
			StringBuilder oSB=new StringBuilder();
			// bScript is passed to ParseNext. It becomes true on an opening script or style tag
			// and false on the next chunk of that name that is not an open tag.
			bool bScript=false;
			HTMLchunk oChunk;
			while ((oChunk=oParser.ParseNext(bScript))!=null)
			{
				oChunk.Finalise();
				oSB.Append(oChunk.oType+" "+oChunk.sTag);
				for (int i=0;i<oChunk.iParams;i++)
					oSB.Append(" "+oChunk.sParams[i]+"="+oChunk.sValues[i]);
				// Only text and comment chunks add their raw HTML. For tags, the line depends on
				// type, name and parameters only, not on spacing or quoting.
				if (oChunk.oType==HTMLchunkType.Text || oChunk.oType==HTMLchunkType.Comment)
					oSB.Append(" "+oChunk.oHTML);
				oSB.Append("\n");
				if (oChunk.sTag=="script" || oChunk.sTag=="style")
					bScript=oChunk.oType==HTMLchunkType.OpenTag;
			}
			return oSB.ToString();
		}

		/// <summary>
		/// Decompresses an HKom file and checks that its items are the text barrel's
		/// </summary>
		static void AssertDecompressesToSameItems(string sHKomFile)
		{
			string sDecompressed=sHKomFile+".txt";
			// The decompressed copy is written next to the HKom file with .txt added to its name.
			new HKom().DeCompressFile(sHKomFile,sDecompressed);

			URLDataBarrel oIn=new URLDataBarrel(sDecompressed);
			for (int i=0;i<asPages.Length;i++)
			{
				URLDataItem oItem=oIn.LoadNext();
				Assert.Equal("http://example.com/page"+i,oItem.sOriginalURL);
				// The charset part of the written Content-Type is gone from sContentType. The
				// header keys come back in writing order, with the original URL first.
				Assert.Equal("text/html",oItem.sContentType);
				Assert.Equal(new object[]{"WebCrawler_OriginalURL","Content-Type","WebCrawler_ResultCode","WebCrawler_ActualLength"},oItem.oAllKeys.ToArray());
				Assert.Equal(oItem.bData.Length,oItem.iOriginalLength);
				// Pages are compared by their chunk sequences rather than by raw bytes.
				Assert.Equal(Chunks(Encoding.UTF8.GetBytes(asPages[i])),Chunks(oItem.bData));
			}
			// the first page is written as the rebuilt HTML writes it
			oIn.CloseFile();
			// The barrel is reopened so the first page can be read from the start. Its rebuilt
			// bytes must equal the source exactly, while the second page, skipped next, only has
			// to parse the same.
			oIn=new URLDataBarrel(sDecompressed);
			Assert.Equal(asPages[0],Encoding.UTF8.GetString(oIn.LoadNext().bData));
			oIn.LoadNext();

			URLDataItem oImage=oIn.LoadNext();
			Assert.Equal("image/png",oImage.sContentType);
			Assert.Equal(bImage,oImage.bData);
			// After the image LoadNext returns null, so no extra item was written.
			Assert.Null(oIn.LoadNext());
			oIn.CloseFile();
		}

		[Fact]
		public void HKom_CompressAndDecompressBarrel()
		{
			string sDir=TestFiles.NewDir();
			string sText=WriteTextBarrel(sDir);
			string sPacked=Path.Combine(sDir,"barrel.hk");

			HKom oHKom=new HKom();
			oHKom.bConsole=false;
			// IsHKomFile must tell the compressed file apart from the text barrel it came from.
			Assert.True(oHKom.CompressFile(sText,sPacked,Path.Combine(sDir,"final.hk")));
			Assert.True(HKom.IsHKomFile(sPacked));
			Assert.False(HKom.IsHKomFile(sText));

			AssertDecompressesToSameItems(sPacked);
			// a close tag carries its name only
			Assert.Equal("CloseTag p\nCloseTag p\n",Chunks(Encoding.ASCII.GetBytes("</p foo></ p>")));
		}

		[Fact]
		public void HKom_GlobalisesSharedChunks()
		{
			string sDir=TestFiles.NewDir();
			string sText=WriteTextBarrel(sDir);

			HKom oSeed=new HKom();
			// The seed engine's prepared global dictionary gives the literal count that the
			// globalised runs must exceed.
			oSeed.PrepareGlobalDict("");
			int iSeedLiterals=oSeed.oDict.GetNumberOfLiterals();

			// globalised while compressing
			HKom oHKom=new HKom();
			oHKom.bConsole=false;
			oHKom.bGlobalise=true;
			string sFinal=Path.Combine(sDir,"final.hk.gz");
			// With bGlobalise set, the temporary file is gone after the final one is written, and
			// the engine's dictionary has grown with literals from the barrel.
			Assert.True(oHKom.CompressFile(sText,Path.Combine(sDir,"tmp.hk"),sFinal));
			Assert.False(File.Exists(Path.Combine(sDir,"tmp.hk")));
			Assert.True(oHKom.oDict.GetNumberOfLiterals()>iSeedLiterals);
			Assert.True(HKom.IsHKomFile(sFinal));

			AssertDecompressesToSameItems(sFinal);

			// globalised from a compressed file
			string sPacked=Path.Combine(sDir,"plain.hk");
			HKom oPlain=new HKom();
			oPlain.bConsole=false;
			// This plain compressed file is the input to GlobalisePreProcessedFile below.
			oPlain.CompressFile(sText,sPacked,sFinal);

			HKom oPre=new HKom();
			oPre.bConsole=false;
			oPre.bGlobalise=true;
			string sFinal2=Path.Combine(sDir,"final2.hk");
			// too many errors in a file abort that file only
			oPre.MAX_CONSEQ_ERRORS=0;
			// Dropping the last 10 bytes leaves a damaged file, so with no errors tolerated that
			// call returns false. The same engine then still globalises the whole file.
			byte[] bCut=File.ReadAllBytes(sPacked);
			Array.Resize(ref bCut,bCut.Length-10);
			File.WriteAllBytes(Path.Combine(sDir,"cut.hk"),bCut);
			Assert.False(oPre.GlobalisePreProcessedFile(Path.Combine(sDir,"cut.hk"),Path.Combine(sDir,"cut_final.hk")));
			Assert.True(oPre.GlobalisePreProcessedFile(sPacked,sFinal2));
			Assert.True(oPre.oDict.GetNumberOfLiterals()>iSeedLiterals);
			// GetOriginalSize counts the raw bytes of every item: the UTF-8 bytes of both pages
			// plus the 300-byte image.
			Assert.Equal(Encoding.UTF8.GetByteCount(string.Concat(asPages))+bImage.Length,oPre.GetOriginalSize());

			AssertDecompressesToSameItems(sFinal2);

			// globalised from a list of raw files
			HKom oFiles=new HKom();
			oFiles.bConsole=false;
			// The outputs are named after the input: barrel.txt leads to a barrel_parsed.hk that
			// no longer exists afterwards and a barrel_parsed.gz that holds the result.
			oFiles.GlobaliseFiles(new ArrayList(new string[]{sText}));
			Assert.False(File.Exists(Path.Combine(sDir,"barrel_parsed.hk")));
			AssertDecompressesToSameItems(Path.Combine(sDir,"barrel_parsed.gz"));
		}

		[Fact]
		public void HKomDict_SavedLoadedAndReset()
		{
			// typed literals holding '-' under types holding '-' load back
			string sSeed=Path.Combine(TestFiles.NewDir(),"seed.txt");
			// A bracketed line names a literal type, and the lines below it are that type's
			// literals; both the types and the literals here contain '-'.
			File.WriteAllText(sSeed,"[TagParam-meta]\nhttp-equiv\n[TagParamValue-http-equiv]\ncontent-type\n");
			HKomDict oDict=new HKomDict(100,true);
			oDict.LoadFromFile(sSeed);
			MemoryStream oMS=new MemoryStream();
			oDict.SaveDict(new BinaryWriter(oMS));
			HKomDict oBack=new HKomDict(100,true);
			oBack.LoadDict(new BinaryReader(new MemoryStream(oMS.ToArray())));
			bool bLocal=false;
			// After saving and loading, the first literal of each type must resolve to the same
			// index as a plain lookup of that literal.
			Assert.Equal(oBack.GetLiteralIndex("http-equiv",ref bLocal),oBack.GetLiteralIndexForType(0,"TagParam-meta"));
			Assert.Equal(oBack.GetLiteralIndex("content-type",ref bLocal),oBack.GetLiteralIndexForType(0,"TagParamValue-http-equiv"));

			// a reset large dictionary holds no earlier literal
			HKomDict oLarge=new HKomDict(1000,true);
			oLarge.AddLiteral("a");
			oLarge.AddLiteral("b");
			oLarge.Reset();
			// After Reset the next literal gets index 0, and an earlier literal is no longer
			// found, so its lookup gives -1.
			Assert.Equal(0,oLarge.AddLiteral("b"));
			Assert.Equal(-1,oLarge.GetLiteralIndex("a",ref bLocal));

			// a loaded dictionary with shared literals takes new ones and is saved again
			HKomDict oBase=new HKomDict(100,false);
			oBase.AddLiteral("shared");
			oMS=new MemoryStream();
			BinaryWriter oBW=new BinaryWriter(oMS);
			// The dictionary stream is built by hand: an Int32 count, each literal as a
			// length-prefixed string, then a further Int32 0.
			oBW.Write(1);
			oBW.Write("shared");
			oBW.Write(0);
			// oLocal is built over oBase, so the loaded 'shared' literal is one the base already
			// holds.
			HKomDict oLocal=new HKomDict(oBase,100,false);
			oLocal.LoadDict(new BinaryReader(new MemoryStream(oMS.ToArray())));
			oLocal.AddLiteral("new");
			oMS=new MemoryStream();
			oLocal.SaveDict(new BinaryWriter(oMS));
			BinaryReader oBR=new BinaryReader(new MemoryStream(oMS.ToArray()));
			// The saved local dictionary counts two entries. The one shared with the base is
			// written as an empty string, and only 'new' is written in full.
			Assert.Equal(2,oBR.ReadInt32());
			Assert.Equal("",oBR.ReadString());
			Assert.Equal("new",oBR.ReadString());
		}

		[Fact]
		public void Barrel_InHKomMode()
		{
			string sDir=TestFiles.NewDir();
			string sDone=Path.Combine(sDir,"done");
			Directory.CreateDirectory(sDone);
			// The bucket file's name decides the barrel's name, so the HKom-mode barrel ends up as
			// bucket1.txt in the done folder.
			File.WriteAllText(Path.Combine(sDir,"bucket1.txt"),"http://example.com/\n");
			URLbucket oBucket=new URLbucket(Path.Combine(sDir,"bucket1.txt"));

			// a second session with an engine of its own appends to the barrel, then finalises it
			for (int iSession=0;iSession<2;iSession++)
			{
				// Each session builds a fresh engine with the same prepared global dictionary. The
				// first session only closes the barrel, leaving bucket1.hk in the work folder for
				// the second session to reopen and append to.
				HKom oHKom=new HKom();
				oHKom.bConsole=false;
				oHKom.PrepareGlobalDict("");
				URLDataBarrel oBarrel=new URLDataBarrel(oBucket,sDir,sDone,".hk",oHKom,true);
				Assert.True(oBarrel.bHKomFile);
				Append(oBarrel,"http://example.com/page"+iSession,"text/html; charset=utf-8",Encoding.UTF8.GetBytes(asPages[iSession]));
				if (iSession==0)
					oBarrel.CloseFile();
				else
				{
					Append(oBarrel,"http://example.com/pic.png","image/png",bImage);
					oBarrel.FinaliseBarrel();
				}
			}
			oBucket.Close();

			// After FinaliseBarrel the work folder no longer holds bucket1.hk, and the done folder
			// holds the result in HKom form.
			Assert.False(File.Exists(Path.Combine(sDir,"bucket1.hk")));
			string sBarrel=Path.Combine(sDone,"bucket1.txt");
			Assert.True(HKom.IsHKomFile(sBarrel));
			AssertDecompressesToSameItems(sBarrel);

			// the items refer to the shared dictionary in the header, as HKom.CompressFile's do
			string sPacked=Path.Combine(sDir,"packed.hk");
			HKom oPlain=new HKom();
			oPlain.bConsole=false;
			oPlain.CompressFile(WriteTextBarrel(sDir),sPacked,sPacked);
			// Two sessions writing the same three items must give a file exactly as large as one
			// plain CompressFile of the whole text barrel.
			Assert.Equal(new FileInfo(sPacked).Length,new FileInfo(sBarrel).Length);

			// a document that compression makes larger is stored raw, without the literals of that attempt
			StringBuilder oPage=new StringBuilder("<p");
			// A single tag with 1000 distinct parameters brings literals the dictionary has never
			// seen, which makes the compressed form larger than the raw page.
			for (int i=0;i<1000;i++)
				oPage.Append(" k"+i+"=v"+i);
			URLDataItem oItem=new URLDataItem();
			oItem.AddHeader("WebCrawler_OriginalURL","http://example.com/params");
			oItem.AddHeader("Content-Type","text/html");
			oItem.bData=Encoding.ASCII.GetBytes(oPage.Append(">").ToString());
			string sRaw=Path.Combine(sDir,"raw.hk");
			URLDataBarrel oRaw=new URLDataBarrel();
			oRaw.OpenNewFileForWriting(sRaw);
			MemoryStream oMS=new MemoryStream();
			// DecideCompression gets a data item over a fresh local dictionary built on the global
			// one, the HTML filter, and one memory stream used for both reading and writing; false
			// means the item was stored raw.
			Assert.False(oPlain.DecideCompression(new HKomDataItem(new HKomDict(oPlain.oDict,HKom.LOCAL_DICT_CAPACITY,false)),oRaw,
				new DataFilter_HTML(),oItem,new BinaryReader(oMS),new BinaryWriter(oMS),oMS));
			oRaw.CloseFile();
			// The raw record adds under 200 bytes to the body, so the rejected attempt's literals
			// were not written with it.
			Assert.True(new FileInfo(sRaw).Length<oItem.bData.Length+200);
		}

		[Fact]
		public void Barrel_TextRecords()
		{
			string sDir=TestFiles.NewDir();
			string sFile=WriteTextBarrel(sDir);

			URLDataBarrel oOut=new URLDataBarrel();
			// OpenFileForWriting reopens the existing barrel and appends after its three items.
			oOut.OpenFileForWriting(sFile);
			SmartHash oHeaders=new SmartHash();
			oHeaders.SetKey("WebCrawler_OriginalURL","http://example.org/");
			oHeaders.SetKey("Content-Length","5");
			oOut.WriteDataItem(oHeaders,Encoding.ASCII.GetBytes("hello"));
			// blocked by robots.txt: no body and no length header
			SmartHash oBlocked=new SmartHash();
			oBlocked.SetKey("WebCrawler_OriginalURL","http://example.org/private");
			oBlocked.SetKey("WebCrawler_ResultCode","10");
			// A result code of 10 loads back as BlockedByRobotsTXT, with an empty body.
			oOut.WriteDataItem(oBlocked,new byte[0]);

			ParsedDataItem oParsed=new ParsedDataItem();
			oParsed.oHeaders.SetKey("WebCrawler_OriginalURL","http://example.org/parsed");
			oParsed.oHeaders.SetKey("Content-Length",Encoding.UTF8.GetByteCount("Grüße").ToString());
			oParsed.oText.Append("Grüße");
			// SaveParsedItem writes the parsed text as the body, and Content-Length holds its
			// UTF-8 byte count, not its character count.
			oOut.SaveParsedItem(oParsed);
			// opened by file name alone: finalising only closes it
			oOut.FinaliseBarrel();

			URLDataBarrel oIn=new URLDataBarrel(sFile);
			for (int i=0;i<asPages.Length;i++)
				Assert.Equal(Encoding.UTF8.GetBytes(asPages[i]),oIn.LoadNext().bData);
			Assert.Equal(bImage,oIn.LoadNext().bData);
			URLDataItem oItem=oIn.LoadNext();
			Assert.Equal("http://example.org/",oItem.sURL);
			Assert.Equal("hello",Encoding.ASCII.GetString(oItem.bData));
			oItem=oIn.LoadNext();
			Assert.Equal(WebCrawlerWorkerResultCode.BlockedByRobotsTXT,oItem.oResultCode);
			Assert.Empty(oItem.bData);
			// The record with no body loads without counting a mid-parse failure.
			Assert.Equal(0,oIn.iMidParseFailures);
			oItem=oIn.LoadNext();
			Assert.Equal("Grüße",Encoding.UTF8.GetString(oItem.bData));
			Assert.Null(oIn.LoadNext());
			oIn.CloseFile();

			Hashtable oURLs=URLDataBarrel.GetURLs(sFile);
			// GetURLs counts all six records written, and gives an empty table for a file that
			// does not exist.
			Assert.Equal(6,oURLs.Count);
			Assert.True(oURLs.Contains("http://example.org/parsed"));
			Assert.Empty(URLDataBarrel.GetURLs(Path.Combine(sDir,"missing.txt")));
		}
	}
}
