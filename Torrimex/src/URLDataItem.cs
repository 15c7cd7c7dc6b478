using System;
using System.Collections;
using System.Text;

namespace Torrimex
{
    /// <summary>
    /// Extracted data item out of the data barrel
    /// </summary>
    public class URLDataItem
    {
        /// <summary>
        /// The address after redirects is preferred; the requested address is used only when there
        /// is none.
        /// </summary>
        public string sURL
            {get{return sResponseURL!="" ? sResponseURL : sOriginalURL;}}

        
        /// <summary>
        /// Physically last received URL (after all redirects)
        /// </summary>
        public string sResponseURL
            {get{return oHeaders.GetString("webcrawler_responseurl");}}

        

        /// <summary>
        /// Requested URL
        /// </summary>
        public string sOriginalURL
            {get{return oHeaders.GetString("webcrawler_originalurl");}}
        

        public int iResponseCode
            {get{return oHeaders.GetInt("webcrawler_responsecode");}}

        /// <summary>
        /// The raw header number is cast straight to the enum, so any stored value passes through
        /// unchecked.
        /// </summary>
        public WebCrawlerWorkerResultCode oResultCode
            {get{return (WebCrawlerWorkerResultCode)oHeaders.GetInt("webcrawler_resultcode");}}

        /// <summary>
        /// Content type (lower cased and can be empty)
        /// </summary>
        public string sContentType
        {
            get
            {
                string sT=oHeaders.GetString("content-type");
                // Parameters after ';' such as a charset are dropped; a ';' at position 0 is left
                // in place.
                int iSCPos=sT.IndexOf(';');
                if(iSCPos>0) sT=sT.Substring(0,iSCPos);

                return sT.ToLower().Trim();
            }
            // Written under "Content-Type" but read as "content-type", which relies on SmartHash
            // matching keys that differ only in case.
            set {oHeaders.SetKey("Content-Type",value);}
        }

        /// <summary>
        /// Page character set (lower cased and can be empty if not specified)
        /// </summary>
        public string sCharset
        {
            // first try and get real charset, then try content-type
            get
            {
                string sT=oHeaders.GetString("charset");
                if(sT!="") return sT;
                // A separate charset header wins over the charset parameter inside content-type.
                return Utils.GetCharSet(oHeaders.GetString("content-type"));
            }

            set
            {
                // An empty value is ignored, so a charset once set can never be cleared here.
                if(value!="")
                    oHeaders.SetKey("charset",value);
            }
        }

        public string sResponseDescription
            {get{return oHeaders.GetString("webcrawler_responsedescription");}}

        public string sResponseProtocolVersion
            {get{return oHeaders.GetString("webcrawler_responseprotocolversion");}}

        /// <summary>
        /// This is not always matches the length of the data field
        /// </summary>
        public int iOriginalLength
        {
            get
            {
                // test for IIS bug, that doesn't give the correct Content-Length - check WebCrawler_ActualLength!
                int iLength=oHeaders.GetInt("webcrawler_actuallength",-1);
                // nothing, check "content-length"
                if(iLength==-1)
                    iLength=oHeaders.GetInt("content-length",-1);
                // -1 means neither length header is present.
                return iLength;
            }
        }

        // all that is indexed, in the order of original output
        public ArrayList oAllKeys=new ArrayList();
        /// <summary>
        /// Kept in step with oAllKeys by AddHeader, so duplicate keys are all kept here while
        /// oHeaders keeps only the last value.
        /// </summary>
        public ArrayList oAllValues=new ArrayList();
        // easier to manipulate headers
        public SmartHash oHeaders=new SmartHash();
        // data
        public byte[] bData=new byte[0];

        public void AddHeader(string sKey,string sValue)
        {
            oAllKeys.Add(sKey);
            oAllValues.Add(sValue);
            oHeaders.SetKey(sKey,sValue);
        }

        public URLDataItem()
        {}
    }
}
