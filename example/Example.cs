/*
 * Runs the library's crawl data steps one after another in a work folder. It writes three
 * generated HTML pages into a text barrel, compresses that barrel with HKom and reads the first
 * page back from the decompressed copy. It then drains a URL bucket file and checks two URLs
 * against a robots.txt text. When a second argument gives a super node address, it also sends a
 * Login action there. Each step leaves its files in the work folder, and the barrel written first
 * is the input of the compression step.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Torrimex;

namespace Example
{
	/// <summary>
	/// Example.exe &lt;work folder&gt; [super node address]: the library's crawl data steps in turn
	/// </summary>
	class Example
	{
		static void Main(string[] args)
		{
			// Without a work folder nothing can be written, so the usage line is printed and the
			// program ends.
			if(args.Length<1)
			{
				Utils.WriteLine("usage: Example.exe <work folder> [super node address, e.g. http://127.0.0.1:8080]");
				return;
			}

			string sDir=args[0];
			// CreateDirectory does nothing when the folder already exists, so running again into
			// the same folder does not fail here.
			Directory.CreateDirectory(sDir);

			// 1. a text barrel of a few crawled pages
			string sBarrel=Path.Combine(sDir,"barrel.txt");
			URLDataBarrel oOut=new URLDataBarrel();
			oOut.OpenNewFileForWriting(sBarrel);
			for(int i=1;i<=3;i++)
			{
				byte[] bPage=Encoding.UTF8.GetBytes("<html><head><title>Page "+i+"</title></head><body><p class=\"intro\">Welcome to page "+i+
					"</p><a href=\"/page"+(i+1)+"\">next</a></body></html>");
				ArrayList oHeaders=new ArrayList();
				oHeaders.Add("Content-Type: text/html");
				// The header repeats the body's byte count, the same number passed as the length
				// argument to AppendData.
				oHeaders.Add("WebCrawler_ActualLength: "+bPage.Length);
				oOut.AppendData("http://example.com/page"+i,oHeaders,bPage,bPage.Length);
			}
			oOut.CloseFile();
			Utils.WriteLine("Barrel: {0} pages, {1} bytes",URLDataBarrel.GetURLs(sBarrel).Count,new FileInfo(sBarrel).Length);

			// 2. HKom compression and back
			string sPacked=Path.Combine(sDir,"barrel.hk");
			string sUnpacked=Path.Combine(sDir,"barrel_unpacked.txt");
			HKom oHKom=new HKom();
			oHKom.bConsole=false;
			// The second and third paths are the same, so the compressed result ends up in
			// barrel.hk.
			oHKom.CompressFile(sBarrel,sPacked,sPacked);
			oHKom.DeCompressFile(sPacked,sUnpacked);
			// Only the first item of the decompressed copy is loaded; its body is page 1's UTF-8
			// bytes again.
			URLDataItem oItem=new URLDataBarrel(sUnpacked).LoadNext();
			Utils.WriteLine("");
			Utils.WriteLine("HKom: {0} bytes compressed, first page back: {1}",new FileInfo(sPacked).Length,Encoding.UTF8.GetString(oItem.bData));

			// 3. a URL bucket handing out its URLs
			string sBucketFile=Path.Combine(sDir,"bucket1.txt");
			File.WriteAllText(sBucketFile,"; priority: 5\nhttp://example.com/page1\nexample.com/page2\nhttp://www.example.org/\n");
			URLbucket oBucket=new URLbucket(sBucketFile);
			oBucket.LoadAll(null,0);
			URLbucketItem oURL;
			// Empty hashtables mean no domain or IP is skipped. Each URL handed out is marked
			// processed, so the loop ends once GetNextAvailable returns null.
			while((oURL=oBucket.GetNextAvailable(new Hashtable(),new Hashtable()))!=null)
			{
				Utils.WriteLine("Bucket hands out {0} (domain {1})",oURL.sURL,oURL.sShortDomainName);
				oBucket.MarkAsProcessed(oURL.sURL);
			}
			Utils.WriteLine("Bucket all done: {0}",oBucket.IsAllDone());

			// 4. robots.txt
			RobotsTXT oRobots=new RobotsTXT("ExampleBot","example.com",DateTime.Now.AddDays(1),"User-agent: *\nDisallow: /private/\nCrawl-delay: 2\n");
			// ExampleBot has no section of its own, so the '*' rules apply: the /private/ URL
			// checks false, and GetDelay gives the Crawl-delay of 2.
			foreach(string sCheck in new string[]{"http://example.com/page1","http://example.com/private/x"})
				Utils.WriteLine("robots.txt allows {0}: {1}",sCheck,oRobots.CheckURL(sCheck));
			Utils.WriteLine("robots.txt delay: {0} secs",oRobots.GetDelay());

			// 5. a Login action to a super node
			if(args.Length>1)
			{
				ArrayList oNodes=new ArrayList();
				oNodes.Add(args[1]);
				string sEmail="node@example.com";
				string sPassword="password";
				// The node hash is the CRC64 hash of this host's name; the email and password are
				// passed by ref.
				ActionManager oAM=new ActionManager(oNodes,ref sEmail,ref sPassword,Hashes.GetCRC64Hash(Utils.GetHostName()),10);
				ActionRequest oLogin=oAM.CreateAction(ActionType.Login);
				oLogin.AddData("PrefDomains","example.com");
				ActionResponse oRes=oAM.SendAction(oLogin);
				Utils.WriteLine("Login to {0}: {1} (PrefDomains back: {2})",args[1],oAM.GetResponseDescription(oRes),oRes.GetData("PrefDomains"));
				oAM.Close();
			}
		}
	}
}
