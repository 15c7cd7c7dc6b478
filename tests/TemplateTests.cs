/*
 * Parses a JHH template with a WebRequest built from raw request text. It checks #define and
 * #undef, #ifdef with #else, #if on a query parameter, URL and HTML encoding of a parameter,
 * #include, and an inline conditional. The expected page is the output lines joined by CRLF,
 * ending with one more CRLF.
 */
using System.IO;
using System.Text;
using Torrimex;
using Xunit;

namespace Tests
{
	public class TemplateTests
	{
		[Fact]
		public void JHH_ParsesTemplate()
		{
			string sDir=TestFiles.NewDir();
			File.WriteAllText(Path.Combine(sDir,"page.jhh"),string.Join("\n",new string[]{
				"#define title Hello World",
				"#define flag",
				"<h1>##title##</h1>",
				"#define x 5",
				"#undef x",
				"[##x##]",
				"#ifdef flag",
				"flag is set",
				"#else",
				"flag is not set",
				"#endif",
				"#ifdef missing",
				"missing is set",
				"#else",
				"missing is not set",
				"#endif",
				"#if _user^=^bob",
				"user is bob",
				"#endif",
				"#if _user^=^alice",
				"user is alice",
				"#endif",
				"#urlencode _q encq",
				"#htmlencode _q htmlq",
				"<a href=\"?q=##encq##\">##htmlq##</a>",
				"#include \"part.jhh\"",
				"Hi ##_user^=^bob^Bob^someone##!"}));
			File.WriteAllText(Path.Combine(sDir,"part.jhh"),"Included ##title##\n");

			// ProcessRequest reads the request from a stream, so no socket is needed; its query
			// string supplies the values the template reads as _user and _q.
			WebRequest oReq=new WebRequest(null);
			MemoryStream oMS=new MemoryStream(Encoding.ASCII.GetBytes("GET /page.jhh?user=bob&q=a+%3Cb%3E%26c HTTP/1.1\r\nHost: localhost\r\n\r\n"));
			Assert.True(oReq.ProcessRequest(oMS));

			string sPage=new JHH().Parse(Path.Combine(sDir,"page.jhh"),oReq).ToString();
			// Directive lines produce no output, and x expands to nothing after #undef. The
			// URL-encoded value comes back with lower-case hex, and the HTML-encoded one with <, >
			// and & escaped.
			Assert.Equal(string.Join("\r\n",new string[]{
				"<h1>Hello World</h1>",
				"[]",
				"flag is set",
				"missing is not set",
				"user is bob",
				"<a href=\"?q=a+%3cb%3e%26c\">a &lt;b&gt;&amp;c</a>",
				"Included Hello World",
				"Hi Bob!",""}),sPage);
		}
	}
}
