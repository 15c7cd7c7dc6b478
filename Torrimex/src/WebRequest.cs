/*
 * Parses a client request held in a MemoryStream that may be parsed again as more bytes arrive,
 * and reports whether all of it is present. ProcessRequest rewinds the stream on each call and
 * tests the first byte once per instance. A 0xff first byte sends the request to
 * ProcessDirectRequest as a length-framed binary message. Any other request is read line by line
 * through GetLine into the request line and a header table with lowercase keys. Query strings and
 * urlencoded POST bodies go through ProcessQueryString into oCGI, and RemoteHost adds REMOTE_ADDR
 * there as well.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace Torrimex
{
    public class WebRequest
    {
	    public string sRequestMethod="";
	    public string sHTTPversion="";
	    /// <summary>
	    /// Holds the full request target including any query. sConfigFile holds only the part
	    /// before '?', and sQueryString the part after it.
	    /// </summary>
	    public string sURL="";
        public string sConfigFile = "";
        public string sQueryString = "";

        /// <summary>
        /// Set after the first parse of a non-empty stream. Later calls reuse bDirectRequest
        /// instead of reading the first byte again.
        /// </summary>
        private bool bDirectRequestCheck = false; // so we don't check every time

	    public Hashtable oHeaders = new Hashtable();
        public SmartHash oCGI = new SmartHash();
        /// <summary>
        /// No method here sets this back to false, so once a request is full, later calls keep
        /// returning true.
        /// </summary>
        public bool bFullRequest=false;
        public bool bPostData=false;
        public bool bDirectRequest = false;
        public MemoryStream oBinData = new MemoryStream();  // post data/binary data
        public object oWebServer = null;

        public WebRequest(object p_oWebServer)
        {
            this.oWebServer = p_oWebServer;
        }

        /// <summary>
        /// Reads characters from the current position up to '\n', leaving the '\n' out and keeping
        /// any '\r'. Returns false if the stream is already at its end or a read throws. A trailing
        /// line with no '\n' is still returned, with true.
        /// </summary>
        public bool GetLine(BinaryReader oBR, out string sLine)
        {
            StringBuilder s=new StringBuilder();
            sLine = "";

            try
            {
                // let's see if we have enough data to get a line (starting at current data point)

                if (oBR.BaseStream.Position >= oBR.BaseStream.Length)
                    return false;


                // let's get the line (looking for '\n' termination)
                for (; ; )
                {
                    // seek to end - WARNING - this assumes that we start at point where we left off!!!
                    if (oBR.BaseStream.Position >= oBR.BaseStream.Length)
                        break;

                    // ReadChar decodes with the reader's encoding, so a multi-byte character moves
                    // the position by more than one byte.
                    char c = oBR.ReadChar();
                    if (c == '\n')
                        break;
                    else
                        s.Append(c);

                }

                sLine = s.ToString();
            }
            catch (Exception e)
            {
                Utils.WriteLine("Failed to parse string for url '" + sURL + "' (so far got: " + s.ToString() + " due to error: " + e.ToString());
                return false;
            }

            // all OK
            return true;
        }

        /// <summary>
        /// Expects one type byte, a four-byte Int32 length as BinaryReader reads it, then the
        /// payload. Example: a length of 10 needs a stream of at least 15 bytes. Shorter streams
        /// return false, and the fixed POST fields are only filled once the payload is complete.
        /// </summary>
        private bool ProcessDirectRequest(BinaryReader oBR)
        {
            // let's get request type
            bPostData = true;
            bDirectRequest = true;

            byte bMessageType = oBR.ReadByte();

            // let's see how long is the message
            if (oBR.BaseStream.Length > 5)
            {
                int iMessageLen = oBR.ReadInt32();
                // The 5 subtracted covers the type byte and the length field. A negative length is
                // rejected.
                if (iMessageLen >= 0 && oBR.BaseStream.Length - 5 >= (long)iMessageLen)
                {
                    // this means we have all data
                    sHTTPversion = "1.1";
                    sConfigFile = "/cgi-bin/act.cgi";
                    sURL = sConfigFile;
                    sQueryString = "";
                    sRequestMethod = "POST";

                    byte[] b = new byte[iMessageLen];
                    oBR.Read(b, 0, iMessageLen);
                    oBinData.Write(b, 0, iMessageLen);

                    bFullRequest = true;

                    return true;
                }
                else
                    return false;
            }
            else
                return false;

        }

        /// <summary>
        /// Returns bFullRequest. Every call re-reads from byte 0, so the request line and headers
        /// are overwritten with the newest parse.
        /// </summary>
        public bool ProcessRequest(MemoryStream oMS)
        {
            int iLine = 0;
            // let's process some request
            Regex rHeader = new Regex(@"(.*?):(.*)");
            
            Match m;

            bool bHeader = true;
 
            // The rewind is needed because the same growing buffer is passed in on each call.
            oMS.Position = 0;
            BinaryReader oBR = new BinaryReader(oMS);

            // we only check this the first time (hence will apply only to base requestad request)
            if (!bDirectRequestCheck && oMS.Length > 0)
            {
                oBR.BaseStream.Seek(0, SeekOrigin.Begin);
                if (oBR.ReadByte() == 0xff)
                    bDirectRequest = true;
                else
                    bDirectRequest = false;
                oBR.BaseStream.Seek(0, SeekOrigin.Begin);

                bDirectRequestCheck = true;
            }

            if (bDirectRequest == true)
                return ProcessDirectRequest(oBR);

           
            bDirectRequest = false;
         
            string sLine = "";

            // let's see if we can get next line ('\n' terminated)
            while (GetLine(oBR, out sLine))
            {
                // Trim strips the '\r' left by CRLF line endings, so a CRLF blank line becomes
                // empty.
                sLine = sLine.Trim();

                // If the stream runs out before a blank line, bHeader stays true, the body step is
                // skipped, and the request is not yet full.
                if (sLine == "") // headers should be over
                {
                    if (bHeader)
                        bHeader = false;

                    break; // all done
                }

                
                if (bHeader)
                {

                    if (iLine > 0) // header
                    {
                        m = rHeader.Match(sLine);
                        // set, not added, as a request is parsed again when more of it arrives, and a
                        // header may come twice (the last one counts)
                        if (m.Success)
                            oHeaders[m.Groups[1].Value.Trim().ToLower()] = m.Groups[2].Value.Trim();
                    }
                    else // first URL part
                    {
                        // Example: "GET /a?x=1 HTTP/1.1" gives method "GET", URL "/a?x=1" and
                        // version "HTTP/1.1". A line with fewer than two spaces leaves the earlier
                        // values unchanged.
                        Regex rURL = new Regex(@"(.*?)\s(.*?)\s(.*)");

                        m = rURL.Match(sLine);
                        if (m.Success)
                        {
                            sRequestMethod = m.Groups[1].Value.Trim();
                            sURL = m.Groups[2].Value.Trim();
                            sHTTPversion = m.Groups[3].Value.Trim();
                        }

                        // For "/a?x=1" this gives sConfigFile "/a" and sQueryString "x=1".
                        int iQuestionMark = sURL.IndexOf('?');

                        if (iQuestionMark != -1)
                        {
                            sConfigFile = sURL.Substring(0, iQuestionMark);
                            sQueryString = sURL.Substring(iQuestionMark + 1, sURL.Length - iQuestionMark - 1);
                        }
                        else
                            sConfigFile = sURL;


						if(sQueryString!="")
                            ProcessQueryString(sQueryString);
                    }

                }

                iLine++;
            }

             
            // Example: content-length 20 with 12 body bytes received gives 12 < 20, so the request
            // is not full. A later call with all 20 bytes marks it full. GET keeps both counts at
            // 0 and is full as soon as the headers end.
            if (!bHeader) // all headers were obtained so we should work on query string first
            {
                int iBodyLength = 0;
                int iContentLength = 0;

                if (sRequestMethod == "POST")
                {
                    // these are post parameters
                    
                    iBodyLength = (int)(oBR.BaseStream.Length - oBR.BaseStream.Position);
                    // a missing or bad content-length means no body
                    int.TryParse((string)oHeaders["content-length"], out iContentLength);

                    // the body is read again from the start each time the request is parsed
                    oBinData.SetLength(0);
                    if (iBodyLength > 0)
                    {
                        byte[] b = new byte[iBodyLength];
                        oBR.Read(b, 0, b.Length);
                        oBinData.Write(b, 0, b.Length);
                    }
                   
                    if (oHeaders["content-type"] != null)
                    {
                        switch (oHeaders["content-type"].ToString())
                        {
                            // Matches only this exact header value; a value with parameters such
                            // as a charset falls through the switch.
                            case "application/x-www-form-urlencoded":
                                // decoded only once the whole body is here
                                if (iBodyLength >= iContentLength)
                                    ProcessQueryString(System.Text.Encoding.Default.GetString(oBinData.GetBuffer(), 0, (int)oBinData.Length));
                                break;
                            case "application/octet-stream":

                                break;

                        }
                    }

                    // a POST is only full once its whole body is here
                    bPostData = true;
                }
                
                // let's see if we've got all we need (in case of GET we are done, in case of post we should have all bytes)

                if ((bPostData && (iBodyLength >= iContentLength)) || !bPostData)
                    bFullRequest = true;
                
            }

			return bFullRequest;

        }


        // handles query string and any POST variables
        public void ProcessQueryString(string sQuery)
        {
            // Splits on '&' and takes the name up to the first '='. Example: "a=1&b" stores a="1"
            // and b="". Only values are URL-decoded, never names.
            if (sQuery == "" || sQuery == null)
                return;

			string[] asPairs = sQuery.Split('&');

			int iEquals;
			string sName;

			foreach(string sPair in asPairs)
			{
				// let's see if we've actually got value (e.g. for boolean flags we wouldn't have one)
				iEquals = sPair.IndexOf("=");

				sName="";

				if(iEquals==-1)
				{
					sName=sPair;
					oCGI.SetKey(sName,"");
				}
				else
				{
					sName=sPair.Substring(0,iEquals);
					// The value is everything after the first '=', so "k=a=b" stores k="a=b".
					oCGI.SetKey(sName,Utils.UrlDecode(sPair.Substring(sName.Length+1,sPair.Length-sName.Length-1)));
				}
			}


        }


		public void RemoteHost(string sHost)
		{
			// let's get remote host/port

			string[] asParts;

			asParts = sHost.Split(':');

			oCGI.SetKey("REMOTE_ADDR",asParts[0]);

		}


    }

}
