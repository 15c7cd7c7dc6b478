using System;
using System.Collections;
using System.Text;
using System.IO;

namespace Torrimex
{
    /// <summary>
    /// Data storage file - where the last web crawl data is stored
    /// </summary>
    public class URLDataBarrel
    {
        /// <summary>
        /// Lists every requested address in a barrel file as the keys of a hashtable, all mapped to
        /// 1; duplicates collapse to one key. A missing file gives an empty table rather than an
        /// error.
        /// </summary>
        public static Hashtable GetURLs(string sFileName)
        {
            Hashtable oHT=new Hashtable();
            if (!File.Exists(sFileName))
                return oHT;

            URLDataBarrel oB=new URLDataBarrel();
            oB.OpenFileForReading(sFileName);

            while(true)
            {
                URLDataItem oDI=oB.LoadNext();
                // reached eof
                if(oDI==null)
                    break;

                // An item without a WebCrawler_OriginalURL header still adds an entry, under
                // whatever sOriginalURL returns for a missing header.
                oHT[oDI.sOriginalURL]=1;
            }

            oB.CloseFile();
            return oHT;
        }

        /// <summary>
        /// Each record starts with this line; LoadNext compares trimmed lines against it, so it
        /// must never change once files exist.
        /// </summary>
        public const string DATA_DELIMITER="------------------------------------------------------------------";

        /// <summary>
        /// Last item loaded from the barrel
        /// </summary>
        URLDataItem oPrevDItem;

        /// <summary>
        /// Temporary file name
        /// </summary>
        public string sTempFileName="";

        /// <summary>
        /// Final file name
        /// </summary>
        public string sFileName="";

        /// <summary>
        /// Physical data file
        /// </summary>
        public FileIO oFile=null;

        /// <summary>
        /// Data bucket for URLs to write to
        /// </summary>
        URLbucket oBucket=null;

        // HTML filter for HKom dictionaries
        DataFilter_HTML  oDFH=new DataFilter_HTML();

        /// <summary>
        /// Mid parsing failure count
        /// </summary>
        public int iMidParseFailures=0;

        /// <summary>
        /// Scan till next delimiter - on parse failure
        /// </summary>
        bool bScanTillDelim=false;

        /// <summary>
        /// how many bytes to we attempted to read
        /// </summary>
        int iBytesRead=0;

        // compression vars
        HKomDict oLocalDict=new HKomDict(null,HKom.LOCAL_DICT_CAPACITY,false);
        /// <summary>
        /// Scratch stream, reader and writer reused across every compressed item instead of being
        /// allocated per call.
        /// </summary>
        MemoryStream oMS=new MemoryStream();
        BinaryWriter oBW=null;
        BinaryReader oBR=null;
        HKomDataItem oHItem=null;
        public HKom  oHKom=null;
        public bool  bHKomFile=false;

        /// <summary>
        /// Create new data barrel
        /// </summary>
        /// <param name="p_oBucket">URL bucket to use</param>
        /// <param name="p_oHKom">HKom engine to use, or null to use text format</param>
        /// <param name="p_bCreateNewHKom">If to create new data file of HKom type</param>
        public URLDataBarrel(URLbucket p_oBucket,string sWorkDir,string sDoneDir,string sFileExtention,
                                HKom p_oHKom,bool p_bCreateNewHKom)
        {
            oHKom=p_oHKom;
            oBW=new BinaryWriter(oMS);
            oBR=new BinaryReader(oMS);
            oHItem=new HKomDataItem(oLocalDict);

            oBucket=p_oBucket;
            sTempFileName=Path.Combine(sWorkDir,Path.GetFileNameWithoutExtension(oBucket.sFileName)+sFileExtention);

            // handle HKom flags
            if(oHKom!=null)
            {
                // A new file takes the caller's choice of format; an existing file stays
                // compressed only if it already has a valid HKom header, so one file never mixes
                // formats.
                bHKomFile=true;
                // if file exists - keep HKom flag only if it is a HKom file
                if(File.Exists(sTempFileName))
                {
                    // if file is bad - don't set flag
                    if(!HKom.IsHKomFile(sTempFileName))
                        bHKomFile=false;
                }
                else
                    bHKomFile=p_bCreateNewHKom;
                // items refer to the shared dictionary that the header saves
                oLocalDict.oBaseDict=oHKom.oDict;
            }

            OpenFile(sTempFileName);
            sFileName=Path.Combine(sDoneDir,Path.GetFileName(oBucket.sFileName));
        }

        /// <summary>
        /// Destructor - will close file if not already closed
        /// </summary>
        ~URLDataBarrel() {CloseFile();}

        public URLDataBarrel(string sFileName,string sWorkDir,string sDoneDir,string sFileExtention)
        {
            sTempFileName=Path.Combine(sWorkDir,Path.GetFileNameWithoutExtension(sFileName)+sFileExtention);
            // OpenFileForWriting sets the field to the temporary name, so the final name is set after it.
            OpenFile(sTempFileName);
            this.sFileName=Path.Combine(sDoneDir,Path.GetFileName(sFileName));
        }

        public URLDataBarrel(FileIO oIn)
            {OpenFileForReading(oIn);}

        public URLDataBarrel(string  sFileName)
            {OpenFileForReading(sFileName);}

        public URLDataBarrel ()
            {}


        public void OpenNewFileForWriting(string p_sFileName)
        {
            if(File.Exists(p_sFileName))
                File.Delete(p_sFileName);
            OpenFileForWriting(p_sFileName);
        }

        /// <summary>
        /// Opens file for writing - will create if required
        /// </summary>
        /// <param name="p_sFileName">File name to open</param>
        public void OpenFileForWriting(string p_sFileName)
        {
            // open
            oFile=new FileIO();
            // Must be checked before opening, because opening for writing creates the file and the
            // check would then always fail.
            bool bNew=false;
            if(!File.Exists(p_sFileName)) bNew=true;
            oFile.OpenFileForWriting(p_sFileName);
            sFileName=p_sFileName;

            // Only a brand-new file gets a header; an existing one is appended to from its end.
            if(bNew) WriteHeader();
            else oFile.oBW.BaseStream.Seek(0,SeekOrigin.End);
        }

        public void OpenFileForReading(string p_sFileName)
        {
            oFile=new FileIO();
            oFile.OpenFileForReading(p_sFileName);
            sFileName=p_sFileName;
        }

        public void OpenFileForReading(FileIO oIn)
        {
            oFile=oIn;
            sFileName=oIn.sFileName;
        }



        /// <summary>
        /// Save parsed data item into local file (either text or HKom format) for the web site,
        /// could be filtered either on the bucket level, or at a high-level (i.e. using only 
        /// URLs from a specific site)
        /// </summary>
        /// <param name="oPItem"></param>
        public void SaveParsedItem(ParsedDataItem oPItem)
        {
            // Record layout: delimiter, one "Key: value" line per header, a blank line, the body,
            // then two line breaks.
            AppendData(DATA_DELIMITER+Utils.CRLF);

            // Headers are written in sorted key order so the same header set always gives the same
            // bytes.
            ArrayList oSortedKeys=new ArrayList(oPItem.oHeaders.oHash.Keys);
            oSortedKeys.Sort();
            foreach(string sKey in oSortedKeys)
                AppendData(sKey+": "+oPItem.oHeaders.oHash[sKey]+Utils.CRLF);

            AppendData(Utils.CRLF);

            AppendData(oPItem.oText.ToString());
            AppendData(Utils.CRLF);
            AppendData(Utils.CRLF);
        }

        /// <summary>
        /// Writes data item from raw memorystream(used by parsing threads, with MemoryStream caching)
        /// </summary>
        /// <param name="oMS">Memorystream to take data item from (from 0)</param>
        /// <param name="iSize">Size of data item</param>
        public void WriteDataItem(MemoryStream oMS,int iSize)
        {
            // The buffer is written from offset 0 for iSize bytes and may be longer than the data
            // it holds.
            AppendData(oMS.GetBuffer(),iSize);
        }

        /// <summary>
        /// Write data item from headers hash and body data
        /// </summary>
        /// <param name="oHeaders"></param>
        /// <param name="bData"></param>
        public void WriteDataItem(SmartHash oHeaders,byte[] bData)
        {
            AppendData(DATA_DELIMITER+Utils.CRLF);

            ArrayList oSortedKeys=new ArrayList(oHeaders.oHash.Keys);
            oSortedKeys.Sort();
            foreach(string sT in oSortedKeys)
                AppendData(sT+": "+oHeaders.oHash[sT]+Utils.CRLF);

            AppendData(Utils.CRLF);

            AppendData(bData,bData.Length);
            AppendData(Utils.CRLF);
            AppendData(Utils.CRLF);
        }

        /// <summary>
        /// Loads next item from opened barrel file, or null if no more items
        /// </summary>
        /// <returns></returns>
        public URLDataItem LoadNext()
        {
            URLDataItem oNext=new URLDataItem();
            string sLine="";
            bool    bContentScan=false;
            bool    bContentPasted=false;
            int     iLength=0;
            bool    bInitialSep=false;
            int     iLines=0;

            // Header lines are gathered until the first blank line after them; the next line then
            // triggers reading the body by byte count. On any failure bScanTillDelim stays set
            // across calls so the next call skips to the next delimiter.
            while(true)
            {
                // end of file - no more items unless some headers were read
                if(!oFile.ReadLine(ref sLine))
                {
                    // End of file after some headers returns the part-read item instead of
                    // dropping it.
                    if(oNext.oAllKeys.Count==0)
                        return null;
                    break;
                }

                iLines++;
                // Counts one extra byte per line for the line ending; a CRLF ending is two bytes,
                // so this is an approximate count.
                iBytesRead+=sLine.Length+1;
				if(sLine.Length>0)
					sLine=sLine.Trim();

                // skipped - all got data
                if((sLine==""&&!bScanTillDelim))
                {
                    if(bContentScan)
                    {
                        bContentScan=false;
                        bContentPasted=true;
                    }

                    if(!bContentPasted)
                        continue;
                }

                // delim found
                if(sLine==URLDataBarrel.DATA_DELIMITER)
                {
                    // this means this is a start of normal item
                    if((oNext.oAllKeys.Count>0)&&(!bScanTillDelim))
                        break;
                    else
                    // need to scan and skip data till delimiter
                    {
                        // first one - ignore
                        if(!bInitialSep)
                        {
                            // The delimiter that opens the record starts header scanning and also
                            // ends any skip left over from a damaged record.
                            bInitialSep=true;
                            bContentScan=true;
                            bScanTillDelim=false;
                            continue;
                        }

                        // A second delimiter with no headers read, or found while skipping,
                        // returns the current item as it stands, possibly empty.
                        break;  // break and return dummy
                    }
                }

                if(bScanTillDelim)
                    continue;

                if(!bContentPasted)
                    if(!bContentScan)
                        bContentScan=true;

                if(bContentScan)
                {
                    // split into key:value
                    string sKey="";
                    string sValue="";
                    int iTmp=sLine.IndexOf(':');

                    if(iTmp!=-1)
                    {
                        if(iTmp!=0) 
                            sKey=sLine.Substring(0,iTmp);

                        if(sLine.Length>iTmp) 
                            sValue=sLine.Substring(iTmp+1,sLine.Length-iTmp-1).Trim();
                        
                        if(sKey!="") 
                            oNext.AddHeader(sKey,sValue);
                    }

                }
                else
                if(bContentPasted)
                {
                    // The actual received length is used first; Content-Length is only a fallback.
                    iLength=oNext.oHeaders.GetInt("WebCrawler_ActualLength",-1);
                    if(oNext.oResultCode==WebCrawlerWorkerResultCode.BlockedByRobotsTXT||
                        oNext.oResultCode==WebCrawlerWorkerResultCode.RedirectionBlockedByRobotsTXT||
                        oNext.oResultCode==WebCrawlerWorkerResultCode.BannedDomainName)
                        if(oNext.sContentType=="")
                            oNext.sContentType="text/plain";

                    // failed to get actual thorughput - try to get content length
                    if(iLength<0)
                    {
                        iLength=oNext.oHeaders.GetInt("Content-Length",0);

                        // failed - probably parsing failure - abandon item
                        if(iLength<0||iLength>1000000)
                        {
                            iLength=0;
                            bScanTillDelim=true;
                            iMidParseFailures++;
                            break;
                        }

                        // got 0 with no robots.txt restriction - also means parse failure
                        if(iLength==0&&
                            oNext.oResultCode!=WebCrawlerWorkerResultCode.BlockedByRobotsTXT&&
                            oNext.oResultCode!=WebCrawlerWorkerResultCode.RedirectionBlockedByRobotsTXT&&
                            oNext.oResultCode!=WebCrawlerWorkerResultCode.BannedDomainName)
                        {
                            bScanTillDelim=true;
                            iMidParseFailures++;
                            break;
                        }
                    }

                    // Both branches call ReadBody the same way, so every content type reads its
                    // body identically.
                    int iReadBytes=0;
                    switch(oNext.sContentType)
                    {
                        case "text/plain":
                        case "text/html":
                            iReadBytes=ReadBody(oNext,iLength);
                            break;
                        default:
                            iReadBytes=ReadBody(oNext,iLength);
                            break;
                    }
                    iBytesRead+=iReadBytes;

                    // The body ends the record; the two trailing line breaks are skipped as blank
                    // lines on the next call.
                    break;
                }
            }

            oPrevDItem=oNext;

            return oNext;
        }


        /// <summary>
        /// Reads up to iLength body bytes in chunks, so the buffer only grows with data actually present in the file
        /// </summary>
        private int ReadBody(URLDataItem oItem,int iLength)
        {
            MemoryStream oBody=new MemoryStream();
            // The chunk is capped at 64 KB, so a bad length such as 900000 allocates at most 65536
            // bytes up front and reads stop at end of file.
            byte[] bChunk=new byte[Math.Min(iLength,65536)];
            int iTotal=0;
            while(iTotal<iLength)
            {
                // A short read at end of file leaves the body smaller than iLength; the caller
                // gets the real count.
                int iRead=oFile.Read(bChunk,0,Math.Min(bChunk.Length,iLength-iTotal));
                if(iRead<=0)
                    break;
                oBody.Write(bChunk,0,iRead);
                iTotal+=iRead;
            }
            oItem.bData=oBody.ToArray();
            return iTotal;
        }

        /// <summary>
        /// Open data file
        /// </summary>
        /// <param name="sFileName">File name</param>
        public void OpenFile(string sFileName)
        {
            OpenFileForWriting(sFileName);
        }


        /// <summary>
        /// Close data file
        /// </summary>
        public void CloseFile()
        {
            if(oFile!=null)
                oFile.CloseFile();
            oFile=null;
        }


        /// <summary>
        /// Append data to the file
        /// </summary>
        /// <param name="sData">data to write out</param>
        private void AppendData(string sData)
        {
            oFile.Write(sData);
        }

        /// <summary>
        /// Writes new header for the barrel file
        /// and goes to the end of the file
        /// </summary>
        private void WriteHeader()
        {
            try
            {
                // write out global dictionary only for barrel files (ondemand and temporary files don't use it)
                if(oFile!=null&&bHKomFile)
                {
                    // The global dictionary header is written, then the file is closed and
                    // reopened at its end so later records follow the header.
                    oHKom.WriteHeaderWithGlobalDictionary(oFile.oBW);
       
                    oFile.CloseFile();
                    oFile=null;

                    // reopen third time...
                    oFile=new FileIO();
                    oFile.OpenFileForWriting(sFileName);
                    oFile.oBW.BaseStream.Seek(0,SeekOrigin.End);
                }
            }
			catch(Exception e)
			{
				Utils.WriteLine("Could not write barrel header: "+e.ToString());
				// Rethrown so a barrel whose header failed is never used for writing.
				throw new Exception("Could not write barrel header: "+e.ToString());
			}
        }

        /// <summary>
        /// Append byte array data item to the data barrel
        /// </summary>
        /// <param name="bData">Byte data</param>
        /// <param name="iLength">Data length (may be smaller than the byte array length)</param>
        private void  AppendData(byte[] bData,int iLength)
        {
            oFile.Write(bData,0,iLength);
        }

        /// <summary>
        /// Appends multiple lines of text to the file, each followed by a LF
        /// </summary>
        /// <param name="oData">String array of data with each element to be in a separate line</param>
        private void AppendData(ArrayList oData)
        {
            // Lines are joined with LF only, unlike the CRLF used for the other record lines.
            StringBuilder sb=new StringBuilder();
            foreach(string s in oData)
                sb.Append(s+"\n");
            AppendData(sb.ToString());
        }

        /// <summary>
        /// Append data item to the file
        /// </summary>
        /// <param name="sURL">Data source URL</param>
        /// <param name="oHeaders">HTTP headers</param>
        /// <param name="bData">HTTP body data</param>
        public void AppendData(string sURL,ArrayList oHeaders,byte[] bData,int iDataLength)
        {
            // compress and write HKom item
            if(bHKomFile)
            {
                URLDataItem oItem=new URLDataItem();
                DateTime dt=DateTime.Now;

                
                // pack into data item - for speed we should be using hashes throughout process
                oItem.AddHeader("WebCrawler_OriginalURL",sURL);

                // A header line without a colon becomes a key with an empty value; with one, both
                // sides of the first colon are trimmed.
                int iCol;
                foreach(string sTmp in oHeaders)
                {
                    iCol=sTmp.IndexOf(':');
                    if(iCol==-1)
                        oItem.AddHeader(sTmp.Trim(),"");
                    else
                        oItem.AddHeader(sTmp.Substring(0,iCol).Trim(),sTmp.Length>(iCol+1) ? sTmp.Substring(iCol+1,sTmp.Length-iCol-1).Trim() : "");
                }

                // Only the first iDataLength bytes are copied, so bData may be larger than the
                // body.
                oItem.bData=new byte[iDataLength];

                Array.Copy(bData,0,oItem.bData,0,iDataLength);
                
                // save it
                try
                {
                    // so meomory stream will not keep growing
                    HKom.WORK_SLICE=-1;
                    HKom.WORK_DELAY=30;
                    oHItem.Reset();
                    // A compression failure is logged and the item is dropped; the caller sees no
                    // error.
                    oHKom.DecideCompression(oHItem,this,oDFH,oItem,oBR,oBW,oMS);

                    int iDT=(int)((DateTime.Now.Ticks-dt.Ticks)/10000);
                }
                catch (Exception x)
                {
                    Utils.WriteLine("Failed to HKompress item due to: "+x.ToString());
                }
            }

            // write text
            else
            {
                // The text record writes the original URL as its first header, before the caller's
                // headers, which are written unsorted.
                AppendData(DATA_DELIMITER+Utils.CRLF);
                AppendData("WebCrawler_OriginalURL: "+sURL+Utils.CRLF);
                AppendData(oHeaders);

                AppendData(Utils.CRLF);

                AppendData(bData,iDataLength);
                AppendData(Utils.CRLF); 
                AppendData(Utils.CRLF);
            }
        }

        /// <summary>
        /// Finalise barrel file
        /// </summary>
        public void FinaliseBarrel()
        {
            CloseFile();
            // a barrel opened by file name alone has no done folder
            if(sTempFileName!="")
                Utils.Move(sTempFileName,sFileName);
        }
    }
}
