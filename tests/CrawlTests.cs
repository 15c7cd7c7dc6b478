/*
 * Checks the crawl support classes against small fixed inputs. A URL bucket file is loaded with a
 * database of already-done URLs and drained under domain and IP filters. robots.txt rules are
 * chosen by agent section. The Stats sampler is fed by a callback and read back per period and
 * group, and the moving sum behind Utils.GetRate is checked. The Logger's line formats and the
 * SocketState connection holder are checked last. The bucket and stats checks depend on call
 * order, because each GetNextAvailable and each sampler tick changes the state the next assertion
 * reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Torrimex;
using Xunit;

namespace Tests
{
	public class CrawlTests
	{
		[Fact]
		public void URLbucket_HandsOutURLsUntilAllDone()
		{
			EasyDB oDB=DatabaseTests.OpenDB();
			// The fifth URL is added to the database before loading, so the bucket holds five
			// lines but only four are left.
			oDB.ExecQueryByName("add_url","http://d.example.net/5",1);

			string sFile=Path.Combine(TestFiles.NewDir(),"bucket7.txt");
			File.WriteAllText(sFile,string.Join("\n",new string[]{
				"; fields: url",
				"; priority: 5",
				"; date: 2026-01-02 03:04:05",
				"http://a.example.com/1",
				"http://www.example.com/2",
				"b.example.org/3",
				"",
				"http://c.example.net:8080/4",
				"http://d.example.net/5",""}));

			URLbucket oBucket=new URLbucket(sFile,7,oDB);
			// The get_urls rows passed to LoadAll mark the matching bucket line as already done.
			oBucket.LoadAll(oDB.ExecQueryByName("get_urls"),0);
			Assert.Equal(5,oBucket.Priority);
			Assert.Equal(new DateTime(2026,1,2,3,4,5),oBucket.Date);
			Assert.Equal("url",oBucket.GetParam("fields"));
			Assert.Equal(5,oBucket.GetTotalItems());
			Assert.Equal(4,oBucket.GetItemsLeft());
			// Three short domains remain: example.com, example.org and example.net:8080, the last
			// keeping its port.
			Assert.Equal(3,oBucket.GetDomainsLeft());
			Assert.Equal("com",oBucket.sMainType);

			Hashtable oNone=new Hashtable();
			Hashtable oIgnoreIPs=new Hashtable();
			oIgnoreIPs["192.0.2.1"]=1;
			Hashtable oIgnoreDomains=new Hashtable();
			oIgnoreDomains["example.com"]=1;
			// b.example.org is bound to the IP that oIgnoreIPs skips.
			oBucket.SetDomainIP("b.example.org","192.0.2.1");

			// Both example.com URLs are skipped by domain and b.example.org by IP, so the
			// port-qualified URL comes first; its short domain drops the subdomain but keeps the
			// port.
			URLbucketItem oC=oBucket.GetNextAvailable(oIgnoreDomains,oIgnoreIPs);
			Assert.Equal("http://c.example.net:8080/4",oC.sURL);
			Assert.Equal("example.net:8080",oC.sShortDomainName);
			// The string overload hands out a URL only from the named short domain, and gives null
			// for a domain the bucket lacks.
			Assert.Equal("http://a.example.com/1",oBucket.GetNextAvailable("example.com").sURL);
			Assert.Null(oBucket.GetNextAvailable("example.org.uk"));
			Assert.Equal("http://www.example.com/2",oBucket.GetNextAvailable(oNone,oIgnoreIPs).sURL);
			Assert.Null(oBucket.GetNextAvailable(oNone,oIgnoreIPs));
			URLbucketItem oB=oBucket.GetNextAvailable(oNone,oNone);
			Assert.Equal("http://b.example.org/3",oB.sURL);
			Assert.Equal(0,oBucket.GetDomainsLeft());
			Assert.Null(oBucket.GetNextAvailable(oNone,oNone));

			// items put back are handed out again; many in a short time are overactive
			for (int i=0;i<6;i++)
			{
				// Before each of the six put-backs the check is still false; only after the sixth
				// does the bucket count as overactive.
				Assert.False(oBucket.IsPutBackOverActive());
				oBucket.PutBackItem(oC);
			}
			Assert.True(oBucket.IsPutBackOverActive());
			// The put-back item is handed out again.
			Assert.Equal(oC.sURL,oBucket.GetNextAvailable(oNone,oNone).sURL);

			foreach (string sURL in new string[]{"http://a.example.com/1","http://www.example.com/2","http://b.example.org/3"})
				Assert.True(oBucket.MarkAsProcessed(sURL));
			// Marking an already processed URL again still returns true, while the URL done
			// through the database returns false.
			Assert.True(oBucket.MarkAsProcessed("http://a.example.com/1"));
			Assert.False(oBucket.MarkAsProcessed("http://d.example.net/5"));
			Assert.False(oBucket.IsAllDone());
			Assert.True(oBucket.MarkAsProcessed(oC.sURL));
			// IsAllDone becomes true only once the put-back item has been marked too.
			Assert.True(oBucket.IsAllDone());
			Assert.Null(oBucket.GetNextAvailable(oNone,oNone));

			// a line with the secure scheme, in capitals, keeps it
			URLbucketItem oSecure=new URLbucketItem("HTTPS://secure.example.com:8443/x",new Hashtable(),7,false,false);
			// An item built directly keeps its scheme's capitals, and the full domain name keeps
			// the port.
			Assert.Equal("HTTPS://secure.example.com:8443/x",oSecure.sURL);
			Assert.Equal("secure.example.com:8443",oSecure.sDomainName);

			// iDoneLines counts the database-done line along with the four marked ones, and
			// lPutBack counts every PutBackItem call.
			URLBucketInfo oInfo=oBucket.GetInfo();
			Assert.Equal(7,oInfo.iBucketID);
			Assert.Equal(5,oInfo.iTotalLines);
			Assert.Equal(5,oInfo.iDoneLines);
			Assert.Equal(6,oInfo.lPutBack);
			Assert.True(oInfo.bAllDone);
			oBucket.Close();
			oDB.DisConnect();
		}

		[Fact]
		public void RobotsTXT_AgentSectionsPathsAndDelay()
		{
			// Text after '#' is dropped from a rule, and paths match regardless of case, so /Tmp/
			// also blocks /tmp/.
			string sRobots="User-agent: TestBot\nDisallow: /cgi-bin # scripts\nDisallow: /Tmp/\nCrawl-delay: 3\n\nUser-agent: OtherBot\nDisallow: /\n";

			// Agent names match regardless of case.
			RobotsTXT oOurs=new RobotsTXT("testbot","example.com",DateTime.Now,sRobots);
			Assert.False(oOurs.CheckURL("http://example.com/cgi-bin/run"));
			Assert.False(oOurs.CheckURL("http://example.com/tmp/a.html"));
			Assert.True(oOurs.CheckURL("http://example.com/"));
			// A string that does not parse as a URL is refused.
			Assert.False(oOurs.CheckURL("not a url"));
			Assert.Equal(3,oOurs.GetDelay());

			Assert.False(new RobotsTXT("otherbot","example.com",DateTime.Now,sRobots).CheckURL("http://example.com/"));
			RobotsTXT oNone=new RobotsTXT("somebot","example.com",DateTime.Now,sRobots);
			Assert.True(oNone.CheckURL("http://example.com/cgi-bin/run"));
			// An agent with no matching section and no '*' section gets no path rules, yet still
			// takes the Crawl-delay of 3.
			Assert.Equal(3,oNone.GetDelay());
			// With no robots text, GetDelay returns the default passed to it.
			Assert.Equal(5,new RobotsTXT("somebot","example.com",DateTime.Now,"").GetDelay(5));

			// the '*' section, and no later one, applies to other agents
			RobotsTXT oAny=new RobotsTXT("somebot","example.com",DateTime.Now,"User-agent: *\nDisallow: /private/\nCrawl-delay: 7\n\nUser-agent: OtherBot\nDisallow: /\n");
			Assert.False(oAny.CheckURL("http://example.com/private/a.html"));
			Assert.True(oAny.CheckURL("http://example.com/"));
			Assert.Equal(7,oAny.GetDelay());

			// our own section wins over '*' in either order, and stops the parsing after its rules
			string sAnyThenOurs="User-agent: *\nDisallow: /private/\nCrawl-delay: 4\n\nUser-agent: OurBot\nDisallow: /cart\nCrawl-delay: 2\n";
			string sOursThenAny="User-agent: OurBot\nDisallow: /cart\nCrawl-delay: 2\n\nUser-agent: *\nDisallow: /private/\nCrawl-delay: 4\n";
			foreach (string sData in new string[]{sAnyThenOurs,sOursThenAny})
			{
				RobotsTXT oOwn=new RobotsTXT("ourbot","example.com",DateTime.Now,sData);
				Assert.False(oOwn.CheckURL("http://example.com/cart"));
				Assert.True(oOwn.CheckURL("http://example.com/private/a.html"));
				Assert.Equal(2,oOwn.GetDelay());
			}

			// agent lines grouped before their rules all take them
			RobotsTXT oGrouped=new RobotsTXT("ourbot","example.com",DateTime.Now,"User-agent: OurBot\nUser-agent: OtherBot\nDisallow: /cart\n");
			Assert.False(oGrouped.CheckURL("http://example.com/cart"));

			// huge delays block the site and are capped
			RobotsTXT oSlow=new RobotsTXT("somebot","example.com",DateTime.Now,"User-agent: *\nCrawl-delay: 500\n");
			// A Crawl-delay of 500 makes every URL refused, and GetDelay reports it as 120.
			Assert.False(oSlow.CheckURL("http://example.com/"));
			Assert.Equal(120,oSlow.GetDelay());
		}

		[Fact]
		public void Stats_SeriesByPeriodAndGroup()
		{
			int iCalls=0;
			// The callback fills one value per variable, keyed as group-variable: net-bytes grows
			// by 10 per call, net-rows by 1, and cpu-load is always 50.
			Stats.StatsCallBack oCallBack=delegate(Hashtable oValues)
			{
				int iCall=Interlocked.Increment(ref iCalls);
				oValues["net-bytes"]=iCall*10;
				oValues["net-rows"]=iCall;
				oValues["cpu-load"]=50;
			};
			ArrayList oGroups=new ArrayList();
			// The third argument marks net as a diff group, whose series are changes between
			// ticks, while cpu's values are read as sampled.
			oGroups.Add(new StatGroupInfo("net","bytes",true));
			oGroups.Add(new StatGroupInfo("cpu","%",false));

			Stats oStats=new Stats(oCallBack,oGroups);
			DateTime oEnd=DateTime.Now.AddSeconds(20);
			// The loop waits until at least five samples have been taken, giving up after 20
			// seconds.
			while (iCalls<5 && DateTime.Now<oEnd)
				Thread.Sleep(100);
			oStats.ShutDown();
			Thread.Sleep(200);

			ArrayList oPeriods=oStats.GetPeriods();
			// Eleven periods are kept, from '1 Sec' up to 'Day'.
			Assert.Equal(11,oPeriods.Count);
			Assert.Equal("1 Sec",oPeriods[0]);
			Assert.Equal("Day",oPeriods[10]);
			ArrayList oGroupNames=oStats.GetGroups("1 Sec");
			oGroupNames.Sort();
			Assert.Equal(new object[]{"cpu","net"},oGroupNames.ToArray());
			Assert.Equal(2,oStats.GetVars("1 Sec","net").Count);
			Assert.Equal("%",oStats.GetUnitsName("cpu"));

			ArrayList oDates=new ArrayList();
			ArrayList oLoad=oStats.GetSeries("1 Sec","cpu","load",oDates,0);
			Assert.True(oLoad.Count>=3);
			Assert.Equal(oLoad.Count,oDates.Count);
			// Every raw cpu sample is 50.
			Assert.All(oLoad.ToArray(),o => Assert.Equal(50,o));

			// diff mode: change per second, one fewer than the ticks
			ArrayList oBytes=oStats.GetSeries("1 Sec","net","bytes",null,0);
			Assert.Equal(oLoad.Count-1,oBytes.Count);
			// With 10 bytes added per tick and ticks about a second apart, each per-second change
			// must lie between 5 and 10.
			Assert.All(oBytes.ToArray(),o => Assert.InRange((int)o,5,10));
			// from the second tick on, the first one gives the base
			Assert.Equal(oLoad.Count-1,oStats.GetSeries("1 Sec","net","rows",null,1).Count);

			// The longer periods hold only one entry so far.
			Assert.Single(oStats.GetSeries("Day","cpu","load",null,0));
			Assert.Single(oStats.GetSeries("5 Mins","cpu","load",null,0));
			// Asking for a group that was never declared throws.
			Assert.Throws<Exception>(() => oStats.GetSeries("1 Sec","disk","load",null,0));
		}

		[Fact]
		public void MovingStats_SumsAndRates()
		{
			MovingStats oMS=new MovingStats();
			int iMilliSecs,iSum;
			// An empty window sums to 0, and the rate is 0.
			oMS.GetRecentSum(10,out iMilliSecs,out iSum);
			Assert.Equal(0,iSum);
			Assert.Equal(0,Utils.GetRate(oMS,10));

			oMS.Add(1024);
			oMS.Add(1024);
			Thread.Sleep(1100);
			oMS.Add(2048);
			oMS.GetRecentSum(10,out iMilliSecs,out iSum);
			Assert.Equal(4096,iSum);
			Assert.InRange(iMilliSecs,1000,3000);
			// GetRate turns the sum into a per-second rate: 4096 bytes times 8 divided by 1024
			// gives 32, times 1000 over the milliseconds. At 1100 ms that is 29 in integer
			// arithmetic.
			Assert.Equal(4096*8/1024*1000/iMilliSecs,Utils.GetRate(oMS,10));
			// nothing in the window
			oMS.GetRecentSum(0,out iMilliSecs,out iSum);
			Assert.Equal(0,iSum);
			// With no entries in the window, the span reported is 1000 ms.
			Assert.Equal(1000,iMilliSecs);
		}

		[Fact]
		public void LoggerWritesEntries()
		{
			// Logger.sFileName is taken relative to the start-up directory, so the logs folder is
			// created there, and a fresh GUID name keeps each run's file apart.
			Directory.CreateDirectory(Path.Combine(Utils.GetStartUpDirectory(),"logs"));
			Logger.sFileName=Path.Combine("logs",Guid.NewGuid().ToString("N")+".txt");
			Logger.bConsoleOutput=false;
			// Each call adds one line in its own format: Error names the source, Warning names its
			// caller in brackets, and Log prefixes the source name.
			Logger.Error("Crawler","disk full");
			Logger.Warning("slow site");
			Logger.Log(LogTypes.Message,"Bucket","loaded");

			string[] asLines=File.ReadAllLines(Path.Combine(Utils.GetStartUpDirectory(),Logger.sFileName));
			Assert.Equal(3,asLines.Length);
			Assert.EndsWith("] Error in Crawler: disk full",asLines[0]);
			Assert.Contains("] Warning from [",asLines[1]);
			Assert.EndsWith(": slow site",asLines[1]);
			Assert.EndsWith("] Bucket: loaded",asLines[2]);
		}

		[Fact]
		public void SocketState_HoldsConnectionState()
		{
			System.Net.Sockets.TcpListener oListener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);
			oListener.Start();
			System.Net.Sockets.TcpClient oClient=new System.Net.Sockets.TcpClient();
			oClient.Connect(System.Net.IPAddress.Loopback,((System.Net.IPEndPoint)oListener.LocalEndpoint).Port);

			SocketState oState=new SocketState();
			oState.oWorkSocket=oListener.AcceptSocket();
			// SetEndPoint records the remote end of the accepted socket, whose port is the
			// client's local port.
			oState.SetEndPoint();
			Assert.Equal(((System.Net.IPEndPoint)oClient.Client.LocalEndPoint).Port,((System.Net.IPEndPoint)oState.oEndPoint).Port);

			oClient.GetStream().Write(new byte[]{1,2,3},0,3);
			int iRead=oState.oWorkSocket.Receive(oState.bData);
			// Bytes received into bData are copied into oMS through oBW, the state's writer over
			// that stream.
			oState.oBW.Write(oState.bData,0,iRead);
			Assert.Equal(new byte[]{1,2,3},oState.oMS.ToArray());

			// Keep-alive is on until SetKeepAlive turns it off.
			Assert.True(oState.IsKeepAlive());
			oState.SetKeepAlive(false);
			Assert.False(oState.IsKeepAlive());
			Assert.False(oState.IsTimedOut());
			// A negative timeout makes the connection count as timed out at once. UpdateActivity
			// resets the clock, so with 60 seconds it is no longer timed out.
			oState.SOCKET_TIMEOUT_SECONDS=-1;
			Assert.True(oState.IsTimedOut());
			oState.UpdateActivity();
			oState.SOCKET_TIMEOUT_SECONDS=60;
			Assert.False(oState.IsTimedOut());

			// Close sets the socket and the stream to null, and the client's 0-byte read shows the
			// connection was closed.
			oState.Close();
			Assert.True(oState.IsClosed());
			Assert.Null(oState.oWorkSocket);
			Assert.Null(oState.oMS);
			Assert.Equal(0,oClient.GetStream().Read(new byte[1],0,1));
			// ResetData makes a new empty stream and a receive buffer of RECEIVE_BUFFER_SIZE
			// bytes, so the state can be used again after Close.
			oState.ResetData();
			Assert.Equal(0,oState.oMS.Length);
			Assert.Equal(SocketState.RECEIVE_BUFFER_SIZE,oState.bData.Length);
			oClient.Close();
			oListener.Stop();
		}
	}
}
