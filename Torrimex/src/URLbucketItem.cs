using System;
using System.IO;
using System.Collections;

namespace Torrimex
{
    /// <summary>
    ///class : URLbucketItem
    /// </summary>
    /// <remarks>
    /// Encapsulate a URL bucket item, designed to be deriver from other classes
    /// </remarks>

    public class URLbucketItem
    {
        public int iBucketID
        {
            get { return _iBucketID; }
            set { _iBucketID=value; }
        }

        public string sDomainName
        {
            get { return _sDomainName; }
        }

        public string sShortDomainName
        {
            get { return _sShortDomainName; }
        }

        public string sURL
        {
            get { return _sURL; }
            set { _sURL=value; }
        }

        public bool bProcessed=false;
        public bool bInProgress=false;

        private int _iBucketID=0;
        private string _sDomainName="";
        private string _sShortDomainName="";
        private string _sURL="";

        public URLbucketItem(string p_sURL)
        {
            // wrap into full constructor
            ConstructItem(p_sURL,null,-1,false,false);
        }

        /// <summary>
        /// Copies identity fields only; the status flags start as false rather than being taken
        /// from oItem.
        /// </summary>
        public URLbucketItem(URLbucketItem oItem)
        {
            Init();

            _iBucketID=oItem.iBucketID;
            _sDomainName=oItem.sDomainName;
            _sShortDomainName=oItem.sShortDomainName;
            _sURL=oItem.sURL;
        }

        public URLbucketItem(int p_iBucketID, string p_sDomainName, string p_sShortDomainName, string p_sURL)
        {
            Init();

            _iBucketID=p_iBucketID;
            _sDomainName=p_sDomainName;
            _sShortDomainName=p_sShortDomainName;
            _sURL=p_sURL;
        }

        /// <summary>
        ///constructor
        /// </summary>
        /// <remarks>
        /// deserialise from stream
        /// </remarks>
        /// <param name="oBR">BinaryReader to load from</param>
        /// <returns>
        /// none
        /// </returns>

        public URLbucketItem(BinaryReader oBR)
        {
            Init();
            
            Deserialise(oBR);
        }

        /// <summary>
        ///method : MiniSerialise
        /// </summary>
        /// <remarks>
        /// Store status to stream
        /// </remarks>
        /// <param name="oBW">BinaryWriter to store to</param>
        /// <returns>
        /// none
        /// </returns>

        public void MiniSerialise(BinaryWriter oBW)
        {
            // Only the two status flags are written, so they can be saved or restored on their own
            // with MiniDeserialise, in the same order.
            oBW.Write(bInProgress);
            oBW.Write(bProcessed);
        }

        /// <summary>
        ///method : Serialise
        /// </summary>
        /// <remarks>
        /// Store to stream
        /// </remarks>
        /// <param name="oBW">BinaryWriter to store to</param>
        /// <returns>
        /// none
        /// </returns>

        public void Serialise(BinaryWriter oBW)
        {
            // Field order here must match Deserialise exactly: the two status flags first, then
            // bucket ID, domain, short domain and URL.
            MiniSerialise(oBW);

            oBW.Write(iBucketID);
            oBW.Write(sDomainName);
            oBW.Write(sShortDomainName);
            oBW.Write(sURL);

        }

        /// <summary>
        ///method : MiniDeserialise
        /// </summary>
        /// <remarks>
        /// Load from stream
        /// </remarks>
        /// <param name="oBR">BinaryReader to load from</param>
        /// <returns>
        /// none
        /// </returns>

        public void MiniDeserialise(BinaryReader oBR)
        {
           	bInProgress=oBR.ReadBoolean();
			bProcessed=oBR.ReadBoolean();			
        }
               
        /// <summary>
        ///method : Deserialise
        /// </summary>
        /// <remarks>
        /// Load from stream
        /// </remarks>
        /// <param name="oBR">BinaryReader to load from</param>
        /// <returns>
        /// none
        /// </returns>

        public void Deserialise(BinaryReader oBR)
        {
            // Reads fields back in the order Serialise wrote them; changing either side breaks
            // existing streams.
            MiniDeserialise(oBR);
            _iBucketID=oBR.ReadInt32();
            _sDomainName=oBR.ReadString();
            _sShortDomainName=oBR.ReadString();
            _sURL=oBR.ReadString();
        }

        /// <summary>
        ///method : URLbucketItem
        /// </summary>
        /// <remarks>
        /// Init from line string
        /// </remarks>
        /// <param name="sLine">line string</param>
        /// <param name="oFields">hash containing fields</param>
        /// <param name="p_iBucketID">bucket ID to assign</param>
        /// <param name="bSupressFormatError">whether format errors should be reported</param>
        /// <param name="bForceURLLowerCase">whether URL should be lower cased</param>
        /// <returns>
        /// none
        /// </returns>

        public URLbucketItem(string sLine, Hashtable oFields, int p_iBucketID, bool bSupressFormatError, bool bForceURLLowerCase)
        {
            // wrap into full constructor
            ConstructItem(sLine,oFields,p_iBucketID,bSupressFormatError,bForceURLLowerCase);
        }

        /// <summary>
        /// sLine must not be null; a null line ends up in the catch block, leaving the URL and
        /// domain fields empty.
        /// </summary>
        private void ConstructItem(string sLine, Hashtable oFields, int p_iBucketID, bool bSupressFormatError, bool bForceURLLowerCase)
        {
            // we MUST set bucket ID
            _iBucketID=p_iBucketID;

            // A failure here is only logged; the item keeps its bucket ID, and whatever fields
            // were already set stay as they are, so callers get a partly filled item instead of an
            // exception.
            try
            {
                // a URL keeps its http or https scheme, in any case; a line without one gets http
                string sScheme=sLine.Length<8 ? sLine.ToLower() : sLine.Substring(0,8).ToLower();
                if (!sScheme.StartsWith("http://") && sScheme!="https://")
                    _sURL="http://"+sLine;
                else
                    _sURL=sLine;
                if (bForceURLLowerCase)
                    _sURL=_sURL.ToLower();

                // get domain - MUST do this after we have full URL as 'http://' might be missing on an update line

                string sPort="";
                int iColon=0;
                int iHost=_sURL.IndexOf("://")+3;
                int j=iHost;
                for (;j<_sURL.Length;j++)
                {
                    char c=_sURL[j];
                    // If more than one colon comes before the first '/' or '?', the last one found
                    // is taken as the port separator.
                    if (c==':')
                        iColon=j;
                    if (c=='/' || c=='?')
                    {
                        break;
                    }
                }

                _sDomainName=_sURL.Substring(iHost, iColon==0 ? j-iHost : iColon-iHost);
                if (iColon>0)
                {
                    sPort=_sURL.Substring(iColon+1, j-iColon-1);
                    if (sPort!="80")
                        _sDomainName=_sDomainName+":"+sPort;
                }

                // Short domain is derived from the domain after any port has been appended.
                _sShortDomainName=Utils.GetSecondLevelDomainFromDomain(_sDomainName);
            }
            
            catch (Exception e)
            {
                Utils.WriteLine("Could not construct URLBucketItem from bucket {0}, Line: {1}, Error: {2}",p_iBucketID, sLine, e.ToString());
            }
        }

        void Init()
        {
        }

        /// <summary>
        ///method : Close
        /// </summary>
        /// <remarks>
        /// release references
        /// </remarks>
        /// <returns>
        /// none
        /// </returns>

        public void Close()
        {
            // The fields are left null afterwards, so property reads return null once Close has
            // run.
            _sDomainName=null;
            _sShortDomainName=null;
            _sURL=null;
        }

        /// <summary>
        /// Finaliser just calls Close.
        /// </summary>
        ~URLbucketItem()
        {
            Close();
        }
    }
}
