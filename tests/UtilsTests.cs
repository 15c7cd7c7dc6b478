/*
 * Tests the static helpers of Utils and Numbers: encryption round trips, URL and hex coding, INI
 * and command-line parsing, domain and IP classification, integer packing, array files and uptime
 * text. Each test builds its own inputs in memory or in a fresh directory from TestFiles.NewDir,
 * so no state is shared between tests.
 */
using System;
using System.Collections;
using System.IO;
using Torrimex;
using Xunit;

namespace Tests
{
	public class UtilsTests
	{
		/// <summary>
		/// The passwords are six, nine and twenty-four characters long, so encryption must accept
		/// keys of differing lengths.
		/// </summary>
		[Theory]
		[InlineData("secret")]
		[InlineData("ninechars")]
		[InlineData("twenty-four-characters!!")]
		public void TripleDES_RoundTrip(string sPassword)
		{
			string sHex=Utils.EncryptData(sPassword,"secret text");
			// The hex output, read as text, must differ from the plaintext.
			Assert.NotEqual("secret text",Utils.Hex2Str(sHex));
			Assert.Equal("secret text",Utils.DecryptData(sPassword,sHex));

			// The stream is not rewound after Write, yet the round trip must still return all five
			// bytes.
			MemoryStream oPlain=new MemoryStream();
			oPlain.Write(new byte[]{1,2,3,4,5},0,5);
			MemoryStream oBack=Utils.DecryptData(sPassword,Utils.EncryptData(sPassword,oPlain));
			Assert.Equal(new byte[]{1,2,3,4,5},oBack.ToArray());
		}

		[Fact]
		public void UrlCodingAndHex()
		{
			// Spaces become plus signs, and reserved characters become lowercase percent escapes.
			Assert.Equal("a+b%2fc%3d1",Utils.UrlEncode("a b/c=1"));
			Assert.Equal("a b/c=1",Utils.UrlDecode("a+b%2fc%3d1"));
			// a char above 255 is escaped byte by byte, and its bytes are decoded together
			Assert.Equal("%ce%a9",Utils.UrlEncode("\u03a9"));
			Assert.Equal("\u03a9 caf\u00e9",Utils.UrlDecode(Utils.UrlEncode("\u03a9 caf\u00e9")));
			// Each byte becomes two uppercase hex digits, so 10 gives 0A and 16 gives 10.
			Assert.Equal("0AFF10",Utils.Bin2Hex(new byte[]{10,255,16}));
			Assert.Equal(new byte[]{10,255,16},Utils.Hex2Bin("0AFF10"));
			Assert.Equal("AB",Utils.Hex2Str("4142"));
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72",Utils.GetMD5Hash("abc"));
		}

		[Fact]
		public void IniFileAndCommandLine()
		{
			string sFile=Path.Combine(TestFiles.NewDir(),"queries.ini");
			// Text before the first header is dropped, section names are stored lowercased, and
			// each body keeps its newlines.
			File.WriteAllText(sFile,"ignored\n[First]\nselect 1\nfrom t\n[second]\nx\n");
			Hashtable oINI=Utils.LoadDataFromINI(sFile);
			Assert.Equal(2,oINI.Count);
			Assert.Equal("select 1\nfrom t\n",oINI["first"]);
			Assert.Equal("x\n",oINI["second"]);
			// the file is closed once loaded
			using (new FileStream(sFile,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) {}

			// The prefixes -, -- and / all mark an option, and keys are lowercased. A switch
			// without = maps to an empty string, and an argument with no prefix is skipped.
			Hashtable oArgs=Utils.ParseCommandLine(new string[]{"-Port=80","--verbose","/quiet","plain"});
			Assert.Equal("80",oArgs["port"]);
			Assert.Equal("",oArgs["verbose"]);
			Assert.True(oArgs.ContainsKey("quiet"));
			Assert.False(oArgs.ContainsKey("plain"));
		}

		[Fact]
		public void DomainsAndIPs()
		{
			Assert.Equal("www.example.co.uk",Utils.GetDomainFromURL("http://WWW.Example.co.uk/path?q"));
			Assert.Equal("uk",Utils.GetTopLevelDomainFromURL("http://www.example.co.uk/"));
			Assert.Equal("example.com",Utils.GetSecondLevelDomainFromURL("http://a.b.example.com/x"));
			// A port stays attached, and a single-label name comes back unchanged.
			Assert.Equal("example.com:8080",Utils.GetSecondLevelDomainFromDomain("www.example.com:8080"));
			Assert.Equal("localhost",Utils.GetSecondLevelDomainFromDomain("localhost"));
			// An IP address gets ipaddr as its top-level domain and is returned whole as its
			// second-level domain.
			Assert.Equal("ipaddr",Utils.GetTopLevelDomainFromDomain("10.1.2.3"));
			Assert.Equal("10.1.2.3",Utils.GetSecondLevelDomainFromDomain("10.1.2.3"));
			// With length 5, the marker joins com to the first five characters of the rest: examp.
			Assert.Equal("com-examp",Utils.GetDomainMarker("example.com",5));

			Assert.True(Utils.IsIP("192.0.2.1"));
			Assert.False(Utils.IsIP("example.com"));
			Assert.True(Utils.IsPrivateIP("192.168.1.20"));
			Assert.False(Utils.IsPrivateIP("203.0.113.20"));
			Assert.True(Utils.IsPrivateIP("127.0.0.1"));
			Assert.True(Utils.IsPrivateIP("172.20.1.2"));
			Assert.False(Utils.IsPrivateIP("192.0.2.1"));
			Assert.Equal("203.0.113",Utils.GetSubNet("203.0.113.20"));
		}

		[Fact]
		public void NumbersArraysAndUpTime()
		{
			// 65000 checks that a value above the short range survives the split.
			int iValue=Numbers.MakeInt(3,65000);
			ushort iPart1=0,iPart2=0;
			new Utils().SplitInt(iValue,ref iPart1,ref iPart2);
			Assert.Equal(3,iPart1);
			Assert.Equal(65000,iPart2);

			string sDir=TestFiles.NewDir();
			Utils.SaveArray(Path.Combine(sDir,"ints.bin"),new int[]{5,-6,7});
			Assert.Equal(new int[]{5,-6,7},Utils.LoadArray(Path.Combine(sDir,"ints.bin")));
			Utils.SaveArray(Path.Combine(sDir,"strings.bin"),new string[]{"a","bc"});
			Assert.Equal(new string[]{"a","bc"},Utils.LoadStringArray(Path.Combine(sDir,"strings.bin")));

			// 86400+7200+1 seconds is one day, two hours and one second, and the zero minutes are
			// left out of the text.
			Assert.Equal("1 day 2 hours 1 sec",Utils.CalcUpTime(DateTime.Now.AddSeconds(-(86400+7200+1))));
		}
	}
}
