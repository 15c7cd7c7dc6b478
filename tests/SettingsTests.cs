/*
 * Checks XML serialization of the Agent and WebServer settings: values equal to their defaults are
 * left out when saved and come back when loaded, and attributes missing from the XML keep the
 * class defaults.
 */
using System.IO;
using System.Xml.Serialization;
using NorteNex;
using WebServerXML;
using Xunit;

namespace Tests
{
	public class SettingsTests
	{
		[Fact]
		public void Agent_DefaultsLeftOutOnSaveAndRestoredOnLoad()
		{
			XmlSerializer oXS=new XmlSerializer(typeof(Agent));
			Agent oAgent=new Agent();
			oAgent.NodeAddress="http://127.0.0.1:8080";
			oAgent.Username="user";
			oAgent.UpdatePeriod=9;

			StringWriter oSW=new StringWriter();
			oXS.Serialize(oSW,oAgent);
			string sXML=oSW.ToString();
			// The non-default UpdatePeriod is written as an attribute; MinimiseOnStart and
			// StartPosX keep their defaults, so they are left out.
			Assert.Contains("UpdatePeriod=\"9\"",sXML);
			Assert.DoesNotContain("MinimiseOnStart",sXML);
			Assert.DoesNotContain("StartPosX",sXML);

			Agent oLoaded=(Agent)oXS.Deserialize(new StringReader(sXML));
			Assert.Equal("http://127.0.0.1:8080",oLoaded.NodeAddress);
			Assert.Equal(9,oLoaded.UpdatePeriod);
			// These values come from the defaults, not from the XML: MinimiseOnStart and FirstRun
			// are true, and both start positions are -1.
			Assert.True(oLoaded.MinimiseOnStart);
			Assert.True(oLoaded.FirstRun);
			Assert.Equal(-1,oLoaded.StartPosX);
			Assert.Equal(-1,oLoaded.StartPosY);
		}

		[Fact]
		public void WebServer_LoadedFromXML()
		{
			// Element and attribute names must match the classes exactly, including the spelling
			// Extention. DirectoryListing and UserName are absent, so their defaults apply.
			string sXML="<WebServer Active=\"true\"><MIMEs><MIME Extention=\"html\" Type=\"text/html\" Compression=\"true\"/><MIME Extention=\"png\" Type=\"image/png\"/></MIMEs>"+
				"<VirtualDirs><VirtualDir VirtualPath=\"/img\" ActualPath=\"images\"/></VirtualDirs><DefaultPages><DefaultPage FileName=\"index.html\"/></DefaultPages>"+
				"<Common Port=\"8080\" Root=\"www\" MaxThreads=\"4\"/><Logs Path=\"logs\" KeepLog=\"true\"/></WebServer>";

			WebServer oWS=(WebServer)new XmlSerializer(typeof(WebServer)).Deserialize(new StringReader(sXML));
			Assert.True(oWS.Active);
			Assert.False(oWS.DirectoryListing);
			Assert.Equal(2,oWS.MIMEs.MIME.Length);
			Assert.True(oWS.MIMEs.MIME[0].Compression);
			Assert.Equal("image/png",oWS.MIMEs.MIME[1].Type);
			Assert.Equal("images",oWS.VirtualDirs.VirtualDir[0].ActualPath);
			Assert.Equal("index.html",oWS.DefaultPages.DefaultPage[0].FileName);
			Assert.Equal(8080,oWS.Common.Port);
			// UserName was not in the XML, so this is its default.
			Assert.Equal("Admin",oWS.Common.UserName);
			Assert.True(oWS.Logs.KeepLog);
		}
	}
}
