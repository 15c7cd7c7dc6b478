using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace Torrimex
{
  #region class URLbucket
  /// <summary>
  /// Bucket for the URLs
  /// </summary>
  public class URLbucket
  {
    #region [CONSTRUCTOR] URLbucket(FileIO input)
    /// <summary>
    /// External file handle constructor
    /// </summary>
    /// <param name="oIn"></param>
    public URLbucket(FileIO oIn)
    {
      // The caller owns the FileIO handle, so Close leaves it open and only clears in-memory data.
      bExtHandle=true;
      OpenFile(oIn);
    }
    #endregion
    #region [CONSTRUCTOR] URLbucket(string p_sFileName)
    /// <summary>
    /// Constructor that loads bucket from a file
    /// </summary>
    /// <param name="p_sFileName">File from which this bucket will be loaded</param>
    public URLbucket(string p_sFileName)
    {
      // This bucket owns its file handle, so Close also closes the file.
      bExtHandle=false;
      OpenFile(p_sFileName);
    }
    #endregion

    /// <summary>
    /// Feeds the average page size in GetInfo. Each call counts one fetched URL, so lData should be
    /// the size of a single page.
    /// </summary>
    public void IncrementDataSize(long lData)
    {
      lDataSize+=lData;
      lURLsDone++;
    }

    #region [PUBLIC] bool CheckDomains(Hashtable oDomainsToIgnore)
    /// <summary>
    /// Checks if this bucket has URLs that are not on oDomainsToIgnore list
    /// </summary>
    /// <param name="oDomainsToIgnore"></param>
    /// <returns></returns>
    public bool CheckDomains(Hashtable oDomainsToIgnore)
    {
      // Returns false as soon as one loaded domain is not ignored, meaning there is still a domain
      // worth searching. With no loaded domains it returns true.
      for(int i=0;i<oNewDomains.Count;++i)      
        if(!oDomainsToIgnore.Contains((string) oNewDomains[i]))
          return false;
      return true;
    }
    #endregion
    #region [CONSTRUCTOR] URLbucket(string p_sFileName, int p_iBucketID, EasyDB oEasyDB)
    /// <summary>
    /// Constructor that loads bucket from a file
    /// </summary>
    /// <param name="p_sFileName">File from which this bucket will be loaded</param>
    /// <param name="p_iBucketID">ID of this bucket</param>
    /// <param name="p_oEasyDB">EasyDB database link</param>
    public URLbucket(string p_sFileName,int p_iBucketID,EasyDB p_oEasyDB)
    {
      // bExtHandle keeps its default of false here, so this bucket owns and later closes the file
      // it opens.
      OpenFile(p_sFileName);
      iBucketID=p_iBucketID;
      oEasyDB=p_oEasyDB;
    }
    #endregion

    #region [PROPERTIES]
    
    public System.DateTime oLastGoodURL=System.DateTime.Now;
    public string sFileName=""; // file from which this bucket is loaded
    public int iBucketID=0; // ID of this bucket
    public EasyDB oEasyDB=null; // Link to database object
    public string sHash=""; // hash taken from the bucket file name
    public string sMainType="n/a"; // main type of URLs in this bucket (most popular TLD for now)
    #endregion

    #region [PUBLIC] bool IsNearlyDone()
    /// <summary>
    /// Returns true if bucket is mostly done
    /// </summary>
    /// <returns>Returns true if bucket is mostly done</returns>
    public bool IsNearlyDone()
    {
      // Compares the unprocessed count with the total loaded from the file, including items
      // skipped as already fetched.
      return IsNearlyDone(GetTotalItems(),GetItemsLeft());
    }
    #endregion

    #region [PUBLIC] bool IsDense() / IsSparse()
    /// <summary>
    /// Returns true if bucket contains many different domain names
    /// </summary>
    /// <returns>Returns true if bucket contains many different domain names</returns>
    public bool IsDense()
    {
      // Counts only domains that still have URLs queued, so a bucket grows sparser as its domains
      // run out.
      return IsDense(GetDomainsLeft());
    }
    /// <summary>
    /// Returns true if bucket contains domain names numbering less than WORKERS variable
    /// </summary>
    /// <returns>Returns true if bucket contains domain names numbering less than WORKERS variable</returns>
    public bool IsSparse()
    {
      return !IsDense();
    }
    #endregion
    
    #region [PUBLIC] bool IsAllDone()
    /// <summary>
    /// Returns true if this bucket is done
    /// </summary>
    /// <returns>Returns true if this bucket is done</returns>
    public bool IsAllDone()
    {
      return bAllDone;
    }
    #endregion

    #region [PUBLIC STATIC] bool IsDense(int iDomainRatio) / IsSparse(int iDomainRatio)
    /// <summary>
    /// Returns true if domain count is larger than WORKERS variable
    /// </summary>
    /// <param name="iDomainRatio">Number of domains</param>
    /// <returns>true if dense</returns>
    public static bool IsDense(int iDomainRatio)
    {
      // Strictly greater, so exactly WORKERS domains (30 by default) still counts as sparse.
      return iDomainRatio>WORKERS;
    }
    /// <summary>
    /// Returns true if domain count is not larger than WORKERS variable
    /// </summary>
    /// <param name="iDomainRatio">Number of domains</param>
    /// <returns>true if sparse</returns>
    public static bool IsSparse(int iDomainRatio)
    {
      return !IsDense(iDomainRatio);
    }
    #endregion

    #region [PUBLIC STATIC] bool IsNearlyDone(int iLinesTotal,int iLinesLeft)
    /// <summary>
    /// Returns true if the ratio of lines left is lower than TOO_LOW_URLS_LEFT_THRESHOLD
    /// </summary>
    /// <param name="iLinesTotal">Total lines</param>
    /// <param name="iLinesLeft">Lines left</param>
    /// <returns>true if nearly done</returns>
    public static bool IsNearlyDone(int iLinesTotal,int iLinesLeft)
    {
      // The threshold is a fraction of the total. With 10000 lines the bucket is nearly done once
      // fewer than 500 are left. With 0 total lines this is never true, because 0 is not below 0.
      if(iLinesLeft<iLinesTotal*TOO_LOW_URLS_LEFT_THRESHOLD)
        return true;
      return false;
    }
    #endregion

    #region [PRIVATE] void SetAllDone()
    /// <summary>
    /// Marks this bucket as all done and remembers when that happened
    /// </summary>
    private void SetAllDone()
    {
      // The guard keeps oAllDoneAt at the first time the bucket finished, so later calls do not
      // push it forward.
      if(!bAllDone)
      {
        bAllDone=true;
        oAllDoneAt=DateTime.Now;
      }
    }
    #endregion

    #region [PUBLIC] int GetDomainsLeft()
    /// <summary>
    /// Gets number of domains that still have URLs to crawl
    /// </summary>
    /// <returns>Number of domains left</returns>
    public int GetDomainsLeft()
    {
      if(oNewURLs!=null)
        return oNewURLs.Count;
      return 0;
    }
    #endregion

    #region STATIC VARS
    /// <summary>
    /// Number of working threads used to calulate DomainRatio
    /// </summary>
    public static int WORKERS=30;
    
    /// <summary>
    /// When bucket is nearly done and if this ratio is lower than this, then
    /// it will signal that it may be time to move to another bucket
    /// </summary>
    private const float TOO_LOW_URLS_LEFT_THRESHOLD=0.05f;
    /// <summary>
    /// Number of URLs per bucket
    /// </summary>
    private static int DEFAULT_URLS_PER_BUCKET=10100; // assuming 1Mb file, with <100 bytes per line
    #endregion
    #region CONSTANTS
    /// <summary>
    /// How many URLs to expect in 1 bucket?
    /// </summary>
    private const int EXPECTED_ITEMS_CAPACITY=51000;
    /// <summary>
    /// Window size passed to oPutBackStats.GetRecentSum by IsPutBackOverActive.
    /// </summary>
    private const int MAX_CONSEQ_DONE_BLOCK_COUNT=10;

    /// <summary>
    /// Used to check if put back is overactive
    /// </summary>
    private const int PUTBACK_ACTIVE_OVERTHRESHOLD=5;
    /// <summary>
    /// How long you can have no valid URLs before this bucket timesout
    /// </summary>
    private const int GOODURL_TIMEOUT_PERIOD=300; // set at least 3 times larger than PAGE_DOWNLOADER_MAX_FETCH_TIMEOUT
    #endregion

    /// <summary>
    /// True if this bucket is marked for unloading
    /// </summary>
    private bool bUnloadMark=false;
    
    /// <summary>
    /// Number of URLs that are returned to the pool?
    /// Note that this is monitored, because high number (and 'recently' high number) tend to indicate 'infinite return'
    /// </summary>
    private long lPutBack=0;
    /// <summary>
    /// To monitor PutBack overactivity, we count recent put backs in MovingStats collection
    /// </summary>
    private MovingStats oPutBackStats=new MovingStats();
    /// <summary>
    /// This DATETIME variable contains date when bucket was loaded
    /// </summary>
    private DateTime oStarted;

    /// <summary>
    /// If URLs are no longer available (for example bucket has no new 'available' urls), this bool will be set to true to let calling object know
    /// that they can start to use other buckets
    /// </summary>
    private bool bAllDone=false;

    #region TinyHashtables and other key variables
    /// <summary>
    /// variables declared 
    /// </summary>
    private long lSearches=0;
    private long lSearchIterations=0;
    private long lGetPref=0;
    private long lGetNext=0;
    #endregion


    /// <summary>
    /// URLbucketItem array size
    /// </summary>
    private int iTotalBucketItems=0;
    /// <summary>
    /// size of this bucket
    /// </summary>
    private long lDataSize=0;
    /// <summary>
    /// number of crawled URLs for this bucket
    /// </summary>
    private long lURLsDone=0;
    /// <summary>
    /// Index of the first item not yet processed
    /// </summary>
    public int iFirstNotProcessedItem=0;
    /// <summary>
    /// Number of already processed items loaded into this bucket after GetKnownURLHashes
    /// This is used internally to monitor if bucket is all done
    /// </summary>
    private int iItemsMarkedDone=0;
    /// <summary>
    /// Fields of the previously loaded bucket(s)
    /// </summary>
    private Hashtable oFields=null;
    /// <summary>
    /// Contains parameters of the URL bucket
    /// </summary>
    private Hashtable oParams=null;
    /// <summary>
    /// Hashtable that contains indicator if a link has been processed or not
    /// </summary>
    private TinyHashtable oDoneURLs=null;
    
    
    private TinyHashtable oDomains=null;

    /// <summary>
    /// Hashtable that contains starting indexes of all URLbucketItems in this bucket.
    /// Key:Domain name
    /// Values: ArrayLists containing indexes of the URLbucketItems
    /// </summary>
    private Hashtable oNewURLs=new Hashtable();
    /// <summary>
    /// ArrayList of the domains that were loaded
    /// Strings
    /// </summary>
    private ArrayList oNewDomains=new ArrayList();
    /// <summary>
    /// Contains true if the file handle was supplied externally
    /// </summary>
    private bool bExtHandle=false;

    #region [PRIVATE] var TinyHashtable oIPs
    /// <summary>
    /// Known domain IP map - fast lookup
    /// </summary>
    private TinyHashtable oIPs=null;
    /// <summary>
    /// Known domain IPs array 
    /// </summary>
    private ArrayList oIPsData=null;
    #endregion
    /// <summary>
    /// time when bucket was set as 'all done', used to help prevent too frequent bucket change (such as many buckets with few items)
    /// </summary>
    public DateTime oAllDoneAt=DateTime.Now;
    /// <summary>
    /// When true, forms parsing errors will be suppressed
    /// </summary>
    public bool bSupressFormatError=false;
    /// <summary>
    /// When enabled, URLs put into queues will be lower case (a seed may be given as 'http://WWW.DOMAIN.COM', but
    /// it doesn't mean we should obtain this URL as such - 'http://www.domain.com' is much better, provided that
    /// we check/update linking URLs)
    /// </summary>
    public bool bForceURLLowerCase=false;
    /// <summary>
    /// Array list containing indexes of all URLbucketItems
    /// </summary>
    private ArrayList oData=null;
    /// <summary>
    /// helper file I/O object
    /// </summary>
    private FileIO oFile=null;
    /// <summary>
    /// Memory stream holding serialised items
    /// </summary>
    private MemoryStream oItems=null;
    private BinaryWriter oBW=null;
    private BinaryReader oBR=null;
    /// <summary>
    /// Regular expression that helps recognise control lines in bucket file
    /// </summary>
    private Regex oRegExpCommentLine=new Regex("^;(.*?):(.*)",RegexOptions.Compiled|RegexOptions.IgnoreCase);

    #region QUICK BUCKET PROCESSED MARKING
    /// <summary>
    /// Number of times a desired domain was not found in this bucket
    /// </summary>
    private long lStatsDesiredDomainQuickReturn=0;
    #endregion 

    #region [PUBLIC] GetInfo()
    /// <summary>
    /// Gets URLBucketInfo structure correposnding to this structure info for output
    /// </summary>
    /// <returns>URLBucketInfo structure containing (sumarised) information about this bucket</returns>
    public URLBucketInfo GetInfo()
    {
      URLBucketInfo oInfo=new URLBucketInfo();

      oInfo.oLastGoodURL=this.oLastGoodURL;
      oInfo.iBucketID=iBucketID;
      oInfo.iTotalLines=GetTotalItems();

      oInfo.iDoneLines=GetItemsDone();
      oInfo.iDomains=GetDomainsLeft();
      oInfo.bAllDone=bAllDone;
      oInfo.bUnloadMark=bUnloadMark;
      oInfo.oStarted=oStarted;
      oInfo.sMainType=sMainType;
      oInfo.lSearches=lSearches;
      oInfo.lSearchIterations=lSearchIterations;
      oInfo.lGetNext=lGetNext;
      oInfo.lGetPref=lGetPref;
      oInfo.lPutBack=lPutBack;
      oInfo.iAssignedWorkers=0;

      // Guards against division by zero before any page is counted. For example, 500000 bytes over
      // 50 URLs gives 10000.
      if(lURLsDone>0)
        oInfo.iAvgPageSize=(int) (lDataSize/lURLsDone);
      else
        oInfo.iAvgPageSize=0;

      return oInfo;
    }
    #endregion

    #region [PROPERTIES] GET/SET TO GET KEY PARAMS (common ones)
    public int Priority
    {
      get
      {
        // GetParam(string,int) uses int.Parse, so a non-numeric "priority" line in the file throws
        // here.
        return GetParam("priority",0);
      }
      set
      {
        SetParam("priority",value);
      }
    }
    public string Email
    {
      get
      {
        return GetParam("email");
      }
      set
      {
        SetParam("email",value);
      }
    }
    public string SplitMode
    {
      get
      {
        return GetParam("splitmode");
      }
      set
      {
        SetParam("splitmode",value);
      }
    }
    public DateTime Date
    {
      get
      {
        // A missing "date" param falls back to the current time. A stored value that does not
        // parse throws a FormatException.
        return DateTime.Parse(GetParam("date",DateTime.Now.ToString()));
      }
      set
      {
        SetParam("date",value.ToString());
      }
    }
    #endregion

    #region [PUBLIC] bool IsUnloaded() / void MarkAsUnloaded()
    /// <summary>
    /// Returns true if this bucket is marked for unloading
    /// </summary>
    /// <returns>true if marked for unloading</returns>
    public bool IsUnloaded()
    {
      return bUnloadMark;
    }
    /// <summary>
    /// Marks this bucket for unloading unless it is all done
    /// </summary>
    public void MarkAsUnloaded()
    {
      // A finished bucket is never flagged for unloading, so IsUnloaded stays false for it.
      if(!bAllDone)
        bUnloadMark=true;
    }
    #endregion

    #region [PUBLIC] bool IsTimedOut()
    /// <summary>
    /// Returns true if no valid URL was given out for longer than GOODURL_TIMEOUT_PERIOD seconds
    /// </summary>
    /// <returns>true if this bucket timed out</returns>
    public bool IsTimedOut()
    {
      // Finished or unloading buckets are expected to stop handing out URLs, so they are never
      // reported as stalled.
      if(bAllDone || bUnloadMark)
        return false;
      // True only when more than 300 seconds have passed since oLastGoodURL. A fresh bucket starts
      // its clock at construction time.
      if(DateTime.Compare(DateTime.Now,oLastGoodURL.AddSeconds(GOODURL_TIMEOUT_PERIOD))>0)
        return true;
      return false;
    }
    #endregion

    #region [DESTRUCTOR] ~URLbucket()
    ~URLbucket()
    {
      // Close also runs ClearData on the collections, and it still runs when the handle is
      // external.
      Close();
    } 
    #endregion

    #region [PUBLIC] void OpenFile(string p_sFileName)
    /// <summary>
    /// Opens a file
    /// </summary>
    /// <param name="p_sFileName">File to open</param>
    public void OpenFile(string p_sFileName)
    {
      // Releases any previous file and all loaded data before switching files, so one object can
      // be reused for several buckets.
      Close();
      
      sFileName=p_sFileName;
      // The file name without its directory or extension becomes the bucket hash. For example,
      // "c:\b\ab12.txt" gives "ab12".
      sHash=Path.GetFileNameWithoutExtension(p_sFileName);

      oFile=new FileIO();
      oFile.OpenFileForReading(p_sFileName);     
    }
    #endregion
    #region [PUBLIC] void OpenFile(FileIO oIn)
    public void OpenFile(FileIO oIn)
    {
      // The previous handle is closed only if bExtHandle is false. This method never changes
      // bExtHandle itself.
      Close();
      
      sFileName=oIn.sFileName;
      sHash=Path.GetFileNameWithoutExtension(sFileName);

      oFile=oIn;
    }
    #endregion

    #region [PRIVATE] URLbucketItem GetItem(int iNum)
    /// <summary>
    /// Gets nth item
    /// </summary>
    /// <param name="iNum">Number of item to get</param>
    /// <returns>Reference to the URLbucketItem</returns>
    private URLbucketItem GetItem(int iNum)
    {
      // oData holds each item's byte offset in oItems, so GetItem moves the shared stream and
      // deserialises a fresh copy. Flags changed on the returned object are not written back to
      // the stream.
      oItems.Position=(int) oData[iNum];
      
      return new URLbucketItem(oBR);
    }
    #endregion
    #region [PUBLIC] URLbucketItem AddDomain(string sDomain)
    /// <summary>
    /// Adds domain to the list of known domains
    /// </summary>
    /// <param name="sDomain">domain </param>
    public void AddDomain(string sDomain)
    {
      // Each domain appears only once in both oNewURLs and oNewDomains, so the two stay in step.
      if(!oNewURLs.Contains(sDomain))
      {
        oNewURLs[sDomain]=new ArrayList();
        oNewDomains.Add(sDomain);
      }
    }
    #endregion

    #region [PRIVATE] void AddItem(URLbucketItem oItem)
    private void AddItem(URLbucketItem oItem)
    {
      AddDomain(oItem.sShortDomainName);
      IncrementDomainCounter(oItem);

      // New items are always appended at the end, so earlier offsets in oData stay valid.
      long lWritePos=oItems.Seek(0,SeekOrigin.End);
            
      // serialise into memory
      oItem.Serialise(oBW);

      // The index into oData is stored per domain, not the byte offset, so GetItem can be handed
      // that index directly.
      int iDataIndex=oData.Add((int)lWritePos);
      ((ArrayList) oNewURLs[oItem.sShortDomainName]).Add(iDataIndex);
    }
    #endregion
    #region [PRIVATE] void ResetData()
    private void ResetData()
    {
      ClearData();
      bAllDone=false;
      oParams=new Hashtable();
      oFields=new Hashtable();
      // ResetData must run before parsing, because ParseNext writes to oParams and oFields and
      // AddItem writes to oItems.
      oDoneURLs=new TinyHashtable((byte)1,DEFAULT_URLS_PER_BUCKET,TinyHashtableModel.Medium);
      oIPs=new TinyHashtable(0,1000,TinyHashtableModel.Medium);
      oIPsData=new ArrayList();

      oData=new ArrayList();
      oItems=new MemoryStream();
      oBW=new BinaryWriter(oItems);
      oBR=new BinaryReader(oItems);
      AllocDomains();
    }
    #endregion
    #region [PRIVATE] void AllocDomains()
    private void AllocDomains()
    {
      if(oDomains!=null)
      {
        oDomains.Clear();
        oDomains.Close();
        oDomains=null;
      }
      // Each domain's counter is stored as a ushort, so more than 65535 URLs on one domain would
      // wrap the count.
      oDomains=new TinyHashtable((ushort)1,1000,TinyHashtableModel.Medium);

      if(oNewURLs!=null)
      {
        oNewURLs.Clear();
        oNewURLs=null;
      }

      oNewURLs=new Hashtable();

      if(oNewDomains!=null)
      {
        oNewDomains.Clear();
        oNewDomains=null;
      }
      oNewDomains=new ArrayList();
    }
    #endregion

    #region [PUBLIC] URLbucketItem LoadNext()
    /// <summary>
    /// Read while not end of file
    /// note that:
    ///      comment lines are handled by ParseNext
    /// </summary>
    /// <returns>URLbucketItem</returns>
    public URLbucketItem LoadNext()
    {
      string sLine="";

      // Skips blank lines, control lines and lines that fail to parse. It returns null only when
      // the file is exhausted.
      while(oFile.ReadLine(ref sLine))
      {
        URLbucketItem oItem=ParseNext(sLine);
        if(oItem!=null)
          return(oItem);
      }
      return null;
    }
    #endregion

    #region [PUBLIC] void SetDomainIP(string sDomain,string sIP)
    /// <summary>
    /// Helps set domain IP for a domain on this bucket
    /// </summary>
    /// <param name="sDomain">Domain (fully-qualified)</param>
    /// <param name="sIP">IP</param>
    public void SetDomainIP(string sDomain,string sIP)
    {
      ulong lHash=oIPs.GetHash(sDomain);
      uint uiHID=oIPs.GetHashID(sDomain);
      // The first IP registered for a domain wins. Later calls for the same domain are ignored.
      if(!oIPs.Contains(lHash,uiHID))
        oIPs.Add(lHash,uiHID,oIPsData.Add(sIP));
    }
    #endregion
    #region [PUBLIC] int GetKnownIPsCount()
    /// <summary>
    /// Gets number of known IPs in this bucket
    /// </summary>
    /// <returns>Number of known IPs</returns>
    public int GetKnownIPsCount()
    {
      return oIPs.Count;
    }
    #endregion
    #region [PUBLIC] bool IsKnownIP(string sDomainName, Hashtable oIPsToIgnore)
    /// <summary>
    /// Checks if sDomainName has IP in this bucket which is also in the oIPsToIgnore
    /// </summary>
    /// <param name="sDomainName">Domainname to check for</param>
    /// <param name="oIPsToIgnore">IPs to ignore (array)</param>
    /// <returns>true if matching IP is found</returns>
    public bool IsKnownIP(string sDomainName, Hashtable oIPsToIgnore)
    {
      ulong lHash=oIPs.GetHash(sDomainName);
      uint uiHID=oIPs.GetHashID(sDomainName);
      // A domain with no registered IP is never treated as matching, whatever oIPsToIgnore
      // contains.
      if(oIPs.Contains(lHash,uiHID))
        if(oIPsToIgnore.Contains((string) oIPsData[(int) oIPs.GetValue(lHash,uiHID)]))
          return true;
      return false;
    }
    #endregion

    #region [PUBLIC] bool IsPutBackOverActive()
    /// <summary>
    /// Checks if put back is overactive. 
    /// </summary>
    /// <returns>true if put back is overactive</returns>
    public bool IsPutBackOverActive()
    {
      // Flags overactivity when more than 5 of the last 10 recorded put backs fall inside the
      // window, which suggests the same URLs are being returned again and again.
      if(lPutBack>0)
      {
        int iFirstItem=0;
        int iFilled=0;
        oPutBackStats.GetRecentSum(MAX_CONSEQ_DONE_BLOCK_COUNT,out iFirstItem,out iFilled);
        if(iFilled>PUTBACK_ACTIVE_OVERTHRESHOLD)
          return true;
      }
      return false;
    }
    #endregion
    #region [PUBLIC] void PutBackItem(URLbucketItem oItem)
    /// <summary>
    /// Logic used to add a (single and typically timedout) URLbucketItem back into the bucket
    /// </summary>
    /// <param name="oItem">Item to put back in</param>
    public void PutBackItem(URLbucketItem oItem)
    {
      // Only URLs loaded into this bucket can be returned. The item is added again as a new
      // pending copy, and its old entry and offset are left as they were.
      if(oDoneURLs.Contains(oItem.sURL))
      {
        oPutBackStats.Add(1);

        ++lPutBack;
        URLbucketItem oNew=new URLbucketItem(oItem);
        oNew.bProcessed=false;
        oNew.bInProgress=false;
        AddItem(oNew);
        oNew=null;
      }
      else
        Utils.WriteLine("Could not put item back into bucket #"+iBucketID+"because its not present. URL: "+oItem.sURL);
    }
    #endregion

    #region [PUBLIC] URLbucketItem ParseNext(string p_sLine)
    public URLbucketItem ParseNext(string p_sLine)
    {
      bool bParam=false;
      return ParseNext(p_sLine,ref bParam);
    }

    public URLbucketItem ParseNext(string sLine,ref Boolean bParam)
    {
      // Empty lines produce no item, which also keeps sLine[0] below from going out of range.
      if(sLine.Length==0)
        return null;
        
      if(sLine[0]==';')
      {
        Match m=oRegExpCommentLine.Match(sLine);

        if(m.Success)
        {
          // Names and values are lower-cased, so the "fields" list and every param value lose
          // their case.
          String sParam=m.Groups[1].ToString().Trim().ToLower();
          String sParamValue=m.Groups[2].ToString().Trim().ToLower();
            
          SetParam(sParam,sParamValue);
          bParam=true;

          // String.IsInterned returns null for a name that was never interned, which falls to
          // default. "fields" is a literal, so it is always interned and matches.
          switch(String.IsInterned(sParam))
          {
            case "fields":
              int iI=0;
              foreach(String sF in sParamValue.Split(','))
              {
                // Maps each column position to a field name, for example "url,domain" gives "0" to
                // url and "1" to domain. URLbucketItem then uses this mapping to read the data
                // lines that follow.
                oFields[iI.ToString()]=sF.Trim();
                iI++;
              }
              SetParam(sParam,sParamValue);
              break;
              
            default:
              // unknown so we do nothing
              break;
          }
          // A recognised control line never yields an item. A ';' line that does not match the
          // pattern falls through and is parsed as data.
          return null;
        }
      }
      
      try
      {
        // Lines that throw are logged and skipped, so one bad line does not stop the load.
        URLbucketItem oItem=new URLbucketItem(sLine,oFields,iBucketID,bSupressFormatError,bForceURLLowerCase);
        return oItem;
      }
      catch(Exception e)
      {
        Utils.WriteLine("Could not create URLbucketItem from: "+sLine+" due to:"+e.Message);
      }
      return null;
    }
    #endregion

    #region PARAMS SET/GET
    public void SetParam(string sParam, string sValue)
    {
      oParams[sParam]=sValue;
    }
    public void SetParam(string sParam,int iValue)
    {
      oParams[sParam]=iValue.ToString();
    }
    public int GetParam(string sParam, int iDefault)
    {
      return int.Parse(GetParam(sParam,iDefault.ToString()));
    }
    public string GetParam(string sParam)
    {
      return GetParam(sParam,"");
    }
    public string GetParam(string sParam,string sDefault)
    {
      if(oParams.Contains(sParam))
        return (string) oParams[sParam];
      return sDefault;
    }
    #endregion

    #region [PUBLIC] string GetAllParams()
    /// <summary>
    /// Gets all parameters loaded in human-format
    /// </summary>
    /// <returns></returns>
    public string GetAllParams()
    {
      // oParams is null after Close. GetParam itself has no such guard.
      if(oParams==null)
        return "";

      string s="";
      foreach(string sKey in oParams.Keys)
        s+="; "+sKey+": "+(string) oParams[sKey]+Utils.CRLF;

      return s;
    }
    #endregion

    #region [PUBLIC] void LoadAll
    /// <summary>
    /// Loads all data into this object
    /// </summary>
    /// <param name="oRetrievedURLs">URLs already processed, these will not be loaded</param>
    /// <param name="iLoadDelay">How many ms to wait before loading X items</param>
    public void LoadAll(QueryResult oRetrievedURLs, int iLoadDelay)
    {
      // step 1 - load list of processed urls into our eligable to be loaded hash for speedy access
      TinyHashtable oNoLoad=new TinyHashtable((byte)1,DEFAULT_URLS_PER_BUCKET,TinyHashtableModel.Medium);

      // ResetData runs after oNoLoad is built but before the file is read, so params and fields
      // from the file's control lines go into fresh tables.
      ResetData();

      ulong lHash=0;
      uint uiHID=0;
      string sURL;
      if(oRetrievedURLs!=null)
      {
        do
        {
          sURL=oRetrievedURLs.GetString("url");
          // The loop always reads the first row, so oRetrievedURLs must be positioned on a row.
          // The continue jumps to NextRow, not past it.
          if(sURL.Length==0)
            continue;
          // Values exactly 32 characters long are skipped and never block a URL from loading.
          if(sURL.Length==32)
          {
            continue;
          }
          lHash=oNoLoad.GetHash(sURL);
          uiHID=oNoLoad.GetHashID(sURL);
          if(!oNoLoad.Contains(lHash,uiHID))
            oNoLoad.Add(lHash,uiHID,(byte)1);
          sURL=null;
        } while(oRetrievedURLs.NextRow());
        
        oRetrievedURLs.Close();
        oRetrievedURLs=null;
      }
      
      // this is useful now
      oStarted=DateTime.Now;

      iTotalBucketItems=0;
      iItemsMarkedDone=0; 

      int iLoadDelayCounter=0;
      Hashtable oTLDs=new Hashtable(); 

      // count how many candidates we have (we should really keep file in sorted order, but it is not necessary)
      int iCandidates=0;

      URLbucketItem oItem;
      String sTLD;
      while(true)
      {            
        oItem=LoadNext();
        if(oItem==null)
          break;

        // Every parsed item is counted, including already fetched ones, so GetItemsLeft equals the
        // total minus the items marked done.
        ++iTotalBucketItems;
        
        // Pauses once every 1000 items. The second argument is capped at 20 and must stay below
        // iLoadDelay, for example a delay of 5 gives (5, 4).
        if(++iLoadDelayCounter>=1000 && iLoadDelay>0) // to let other objects run every 1000 URLs processed
        {
          Utils.FractionalDelay(iLoadDelay, iLoadDelay>20?20:iLoadDelay-1);
          iLoadDelayCounter=0;
        } 


        // Count TLD statistics
        sTLD=Utils.GetTopLevelDomainFromURL(oItem.sShortDomainName);
        if(!oTLDs.Contains(sTLD))
          oTLDs[sTLD]=1;
        else
          oTLDs[sTLD]=((int)oTLDs[sTLD])+1;
          
        // Step 2 - Add it to our list of not yet processed links for this bucket,
        // unless it is in the list of already processed URLs
        lHash=oNoLoad.GetHash(oItem.sURL);
        uiHID=oNoLoad.GetHashID(oItem.sURL);
        // Already fetched URLs are counted as done but never stored, so they can never be handed
        // out.
        if(oNoLoad.Contains(lHash,uiHID)) 
        {
          // ugh, its done
          ++iItemsMarkedDone;
          oItem.Close();
          oItem=null;
          continue;
        }

        // add it
        AddItem(oItem);
        ++iCandidates;

        // register it as not yet done
        uiHID=oDoneURLs.GetHashID(oItem.sURL);
        if(!oDoneURLs.Contains(lHash,uiHID))
          oDoneURLs.Add(lHash,uiHID,(byte)0);
        oItem.Close();
        oItem=null;
      }

      // find any TLD with high occurence
      string sMainTLD="";
      int iMostTLDs=0;
      int iOccurences;
      foreach(string TLD in oTLDs.Keys)
      {
        iOccurences=(int)oTLDs[TLD];
        // Strictly greater, so on a tie the first TLD seen in Hashtable order wins. An empty
        // bucket leaves sMainType as "".
        if(iOccurences>iMostTLDs)
        {
          iMostTLDs=iOccurences;
          sMainTLD=TLD;
        }
      }
      sMainType=sMainTLD;

      // release resources
      oNoLoad.Close();
      oNoLoad=null;

      // A bucket whose URLs were all fetched earlier, or whose file had none, is finished at once.
      if(iCandidates==0)
        SetAllDone();

      // resize output if possible
      oItems.Capacity=(int)(oItems.Length*1.1);
    }
    #endregion

    #region [PUBLIC] bool IncrementDomainCounter(URLbucketItem oItem)
    /// <summary>
    /// Incerements how many URLs we have left to crawl on a specified domain
    /// </summary>
    /// <param name="oItem"></param>
    /// <returns>Returns true if that was the first record (i.e. new domain was added to the list)</returns>
    public bool IncrementDomainCounter(URLbucketItem oItem)
    {
      ulong lHash=oDomains.GetHash(oItem.sShortDomainName);
      uint uiHID=oDomains.GetHashID(oItem.sShortDomainName);
      if(!oDomains.Contains(lHash,uiHID))
      {
        oDomains.Add(lHash,uiHID,(ushort)1);
        return true;
      }
      else
      {
        // Plain ushort arithmetic is unchecked, so past 65535 the count wraps to 0.
        ushort iCount=(ushort) oDomains.GetValue(lHash,uiHID);
        iCount++;
        oDomains.SetValue(lHash,uiHID,iCount);
      }
      return false;
    }
    #endregion
    #region [PUBLIC] int DecrementDomainCounter(URLbucketItem oItem)
    /// <summary>
    /// Decrements how many URLs we have left to crawl aon a specified domain
    /// </summary>
    /// <param name="oItem">Item in which domain name is specified</param>
    /// <returns>Number of URLs left for this domain</returns>
    public int DecrementDomainCounter(URLbucketItem oItem)
    {
      ulong lHash=oDomains.GetHash(oItem.sShortDomainName);
      uint uiHID=oDomains.GetHashID(oItem.sShortDomainName);
      if(!oDomains.Contains(lHash,uiHID))
        return 0;
        
      ushort iCounter=(ushort) oDomains.GetValue(lHash,uiHID);

      // The counter never goes below 0. A return of 0 tells the caller to remove the domain.
      if(iCounter>0)
      {
        iCounter--;
        oDomains.SetValue(lHash,uiHID,iCounter);
        return iCounter;
      }
      
      return 0;
    }
    #endregion

    #region [PUBLIC] void ClearDomains()
    /// <summary>
    /// Clears out the list of known domains
    /// </summary>
    public void ClearDomains()
    {
      AllocDomains();
    }
    #endregion

    #region [PUBLIC] int DomainRatio()
    /// <summary>
    /// Calculates Domain ratio of this bucket
    /// </summary>
    /// <returns>Ratio (0-100)</returns>
    public int DomainRatio()
    {
      if(oNewURLs==null)
        return 0;

      return DomainRatio(GetItemsLeft());
    }
    #endregion
    #region [PUBLIC] int DomainRatio(int iTotalCount)
    /// <summary>
    /// Calculates Domain ratio of a block of 'TotalCount' items
    /// </summary>
    /// <param name="iTotalCount">Number of items in block</param>
    /// <returns>Ratio (0-100)</returns>
    public int DomainRatio(int iTotalCount)
    {
      // Avoids division by zero when nothing is left. Example: 40 domains over 200 items gives 20.
      if(iTotalCount==0 || oNewURLs.Count==0)
        return 0;

      int iRatio=(oNewURLs.Count*100)/iTotalCount;

      if(iRatio>100) // this does happen (race condition where domains are removed as GetNextAvailable is being run later towards the end of bucket scan)
        iRatio=100;
      if(iRatio<0)
        iRatio=0;
        
      return iRatio;
    }
    #endregion

    #region [PUBLIC] bool MarkAsProcessed(string sURL)
    /// <summary>
    /// Marks sURL as processed
    /// </summary>
    /// <param name="sURL">URL to mark as done</param>
    /// <returns>true if was marked, false if it wasnt found in bucket</returns>
    public bool MarkAsProcessed(string sURL)
    {
      if(oDoneURLs.Contains(sURL))
      {
          // Only the change from 0 to 1 counts, so marking the same URL twice does not make the
          // done count too high.
          if((byte)oDoneURLs.GetValue(sURL)==0)
          {
            oDoneURLs.SetValue(sURL,(byte)1);
            ++iItemsMarkedDone;
            // Uses <= because put backs can make the counts drift, and the bucket must still be
            // finished.
            if(GetItemsLeft()<=0)
              SetAllDone();
          }
          return true;
      }
      return false;
    }
    #endregion

    #region [PUBLIC] GetItemsDone()
    /// <summary>
    /// Number of items done
    /// </summary>
    /// <returns>Number of items done</returns>
    public int GetItemsDone()
    {
      return GetTotalItems()-GetItemsLeft();
    }
    #endregion
    #region [PUBLIC] GetItemsLeft()
    /// <summary>
    /// To monitor how many URLs are not processed yet
    /// </summary>
    /// <returns>Number of items left</returns>
    public int GetItemsLeft()
    {
      int iItemsLeft=iTotalBucketItems-iItemsMarkedDone;
      return iItemsLeft;
    }
    #endregion

    #region [PUBLIC] int GetTotalItems()
    /// <summary>
    /// Number of total items in this bucket
    /// </summary>
    /// <returns>Number of total items in this bucket</returns>
    public int GetTotalItems()
    {
        return iTotalBucketItems;
    }
    #endregion

    #region [PUBLIC] int GetItemsInMemory()
    /// <summary>
    /// Gets number of items in memory
    /// </summary>
    /// <returns>Number of items in memory</returns>
    public int GetItemsInMemory()
    {
      return oData.Count;
    }
    #endregion

    #region [PUBLIC] URLbucketItem GetNextAvailable(Hashtable oDomainsToIgnore,Hashtable oIPsToIgnore)
    /// <summary>
    /// Gets next URLbucketItem that it can get
    /// </summary>
    /// <param name="oDomainsToIgnore">Hashtable with strings specifying which domains to ignore</param>
    /// <param name="oIPsToIgnore">Hashtable with strings specifying which IPs to ignore</param>
    /// <returns>URLbucketItem if it successfully found one, or null</returns>
    public URLbucketItem GetNextAvailable(Hashtable oDomainsToIgnore,Hashtable oIPsToIgnore)
    {
      // Finished or unloading buckets hand out nothing, and lGetNext stays unchanged.
      if(bAllDone || bUnloadMark)
        return null;
      
      ++lGetNext;
      URLbucketItem oRet=GetNextAvailable(oDomainsToIgnore,oIPsToIgnore,0);

      if(oRet!=null)
      {
        // Only a successful hand-out resets the stall timer that IsTimedOut checks.
        oLastGoodURL=DateTime.Now;    // useful for round-robin to not think that bucket timed out


        // The counter must drop for every hand-out. Otherwise an exhausted domain stays in
        // oNewDomains and keeps being scanned.
        if(DecrementDomainCounter(oRet)==0) // check how many URLs left
          RemoveDomain(oRet.sShortDomainName); // we dont have any more URLs left for this domain, so remove it from eligibility for searching for next time
      }
      return oRet;
    }
    #endregion
    
    #region [PRIVATE] void RemoveConseqDoneBlock()
    private void RemoveConseqDoneBlock()
    {
    }
    #endregion
    
    #region [PRIVATE] void RemoveDomain(string sDomain)
    /// <summary>
    /// Removed domain from our Domain lists.
    /// 
    /// Note that we cannot call this from oNewURLs/oNewDomains enumerators, because we remove oNewURLs and oNewDomains
    /// objects
    /// 
    /// Alos: IT MUST NEVER, NEVER BE CALLED WHILE ENUMERATING OVER 'Dom' elements (i.e. as oDomain.Remove(sDomain))
    /// 
    /// </summary>
    /// <param name="sDomain">Domain to remove</param>
    private void RemoveDomain(string sDomain)
    {
      // Must not be called while iterating oNewDomains. The public callers only call it after the
      // search loop has finished.
      if(oNewURLs.Contains(sDomain))
      {
        ArrayList xx=(ArrayList) oNewURLs[sDomain];
        xx.Clear();
        oNewURLs[sDomain]=null;
        oNewURLs.Remove(sDomain);
        oNewDomains.Remove(sDomain);
      }
    }
    #endregion

    
    #region [PRIVATE] URLbucketItem GetNextAvailable(Hashtable oDomainsToIgnore,Hashtable oIPsToIgnore,int iStartFrom)
    /// <summary>
    /// Internal routine to get next item
    /// </summary>
    /// <param name="oDomainsToIgnore">Hashtable with strings specifying which domains to ignore</param>
    /// <param name="oIPsToIgnore">Hashtable with strings specifying which IPs to ignore</param>
    /// <param name="iStartFrom">number of item to start from system may fall back to searching all over this bucket)</param>
    /// <returns>URLbucketItem or null if it couldnt find any</returns>  
    private URLbucketItem GetNextAvailable(Hashtable oDomainsToIgnore,Hashtable oIPsToIgnore, int iStartFrom)
    {
      if(bAllDone)
        return null;
        
      ++lSearches;

      string sDomain="";
      for (int i=0;i<oNewDomains.Count;i++)
      {
        string sKey=(string) oNewDomains[i];
        ++lSearchIterations;
        if(oDomainsToIgnore.Contains(sKey)) // skip domains that should be ignored, we may find another item in another domain
        {
          continue;
        }

        bool bOnlyProcessedLinks=true;

        // oDomains holds every domain that still has items, so a domain in oNewDomains is expected
        // to have a counter.
        if((ushort) oDomains.GetValue(sKey)>0)
        {
          // we have other URLs in this domain
          ArrayList oContains=(ArrayList) oNewURLs[sKey];
          int j=0;
          URLbucketItem oItem=null;
          bool bFound=false;
          for(j=0;j<oContains.Count;++j)
          {
            // look inside that domain
            oItem=GetItem((int) oContains[j]);
            ++lSearchIterations;
            if(!oItem.bProcessed && !oItem.bInProgress)
            {
              // We've found the one - not processed, not in progress, has a link to crawl
              bOnlyProcessedLinks=false;
              // A pending item whose IP is busy still counts as work left, so its domain is not
              // removed below.
              if(IsKnownIP(oItem.sDomainName,oIPsToIgnore)) // skip items whose IP should be ignored
              {
                // The loop may end with oItem still set from this skipped item. bFound then stops
                // it being returned.
                continue;
              }
              oItem.bInProgress=true;
              bFound=true;
              break;
            }
            oItem=null;
          }

          if(oItem!=null)
          {
            if(bFound)
            {
              // The handed-out index is removed from the domain's list, so the next search does
              // not reread it. Its flags live only on the returned copy.
              if(oContains.Count>j)
                oContains.RemoveAt(j);
              return oItem;
            }
          }
        }

        // At most one exhausted domain is removed per search, and only after the loop, so the list
        // is not changed while it is being iterated.
        if(bOnlyProcessedLinks) // remember the first domain that has nothing left to hand out
          if(sDomain.Length==0)
            sDomain=sKey;
      }

      // this bucket seems to be done to the point that we have all links done that could have been done for this domain
      if(sDomain.Length>0)
        RemoveDomain(sDomain); // so we stop looking at it next time
      
      return null;
    }
    #endregion

    #region [PUBLIC] URLbucketItem GetNextAvailable(string sDesiredDomain)
    /// <summary>
    /// Gets next URLbucketItem that it can get
    /// </summary>
    /// <param name="sDesiredDomain">Domain from which the item should be taken</param>
    /// <returns>URLbucketItem if it successfully found one, or null</returns>
    public URLbucketItem GetNextAvailable(string sDesiredDomain)
    {
      if(bAllDone || bUnloadMark)
        return null;
      
      ++lGetPref;
      URLbucketItem xRet=GetNextAvailable(sDesiredDomain,0);
      
      if(xRet!=null)
      {
        oLastGoodURL=DateTime.Now;    // useful for round-robin to not think that bucket timed out

        if(DecrementDomainCounter(xRet)==0)
          RemoveDomain(xRet.sShortDomainName); 
      }
      return xRet;
    }
    #endregion
    #region [PRIVATE] URLbucketItem GetNextAvailable(string sDesiredDomain, int iStartFrom)
    /// <summary>
    /// Internal routine to get next item
    /// </summary>
    /// <param name="sDesiredDomain">Domain from which the item should be taken</param>
    /// <param name="iStartFrom">number of item to start from system may fall back to searching all over this bucket)</param>
    /// <returns>URLbucketItem or null if it couldnt find any</returns>      
    private URLbucketItem GetNextAvailable(string sDesiredDomain,int iStartFrom)
    {
      if(bAllDone)
        return null;
        
      ++lSearches;

      // Quick exit for domains this bucket never loaded, counted for statistics only.
      if(!oDomains.Contains(sDesiredDomain))
      {
        lStatsDesiredDomainQuickReturn++;
        return null; // we dont have this domain in our list
      }
      if((ushort) oDomains.GetValue(sDesiredDomain)<=0)
      {
        // Removes only the index list and leaves oNewDomains untouched, unlike RemoveDomain.
        if(oNewURLs.Contains(sDesiredDomain))
          oNewURLs.Remove(sDesiredDomain);
        return null; // bucket has no processable links left for this domain
      }

      // note that at this stage its not gonna be so important if its done or not - we should at least have something processable
      URLbucketItem oRet=null;

      if(oNewURLs.Contains(sDesiredDomain))
      {
        ArrayList oContains=(ArrayList) oNewURLs[sDesiredDomain];
        int j=0;
        bool bFound=false;
        for(j=0;j<oContains.Count;++j)
        {
          // we are confident that values exist in domain matching hash since
          // oDomains.Contains() was called prior to this, and returned 'true'
          oRet=GetItem((int) oContains[j]);
          if(!oRet.bProcessed && !oRet.bInProgress)
          {
            oRet.bInProgress=true;
            bFound=true;
            break;
          }
          oRet=null;
        }

        if(oRet!=null)
        {
          if(bFound)
          {
            // Same removal as the other search, so an index is handed out at most once until it is
            // put back.
            if(oContains.Count>j)
              oContains.RemoveAt(j);
            return oRet;
          }
        }
      }
      return null;
    }
    #endregion
    
    #region [PRIVATE] bool IsCommentLine(string sLine)
    /// <summary>
    /// Check if this is a comment line
    /// </summary>
    /// <param name="sLine">String to check</param>
    /// <returns>true if line starts with ';', false otherwise</returns>
    private bool IsCommentLine(string sLine)
    {
      if(sLine[0]==';')
        return true;
      return false;
    }
    #endregion

    #region [PRIVATE] void ClearData()
    private void ClearData()
    {
      // Fields are dropped along with the params, so each reload rebuilds the column mapping from
      // the file's own control lines.
      oFields=null;

      if(oParams!=null)
      {
        oParams.Clear();
        oParams=null;
      }
      oFields=null;

      if(oDoneURLs!=null)
      {
        oDoneURLs.Close();
        oDoneURLs=null;
      }

      if(oNewURLs!=null)
      {
        oNewURLs.Clear();
        oNewURLs=null;
      }

      if(oDomains!=null)
      {
        oDomains.Close();
        oDomains=null;
      }

      if(oIPs!=null)
      {
        oIPs.Close();
        oIPs=null;
      }
      if(oIPsData!=null)
      {
        // The IP list is only cleared here, and the reference kept stays until ResetData replaces
        // it.
        oIPsData.Clear();
        oIPs=null;
      }

      if(oData!=null)
      {
        oData.Clear();
        oData=null;
      }

      if(oItems!=null)
      {
        // The shared stream is closed here, so the writer and reader built on it are just released
        // afterwards.
        oItems.Close();
        oItems=null;
      }
      if(oBW!=null)
        oBW=null;
      if(oBR!=null)
        oBR=null;
    }
    #endregion

    #region [PUBLIC] void Close()
    /// <summary>
    /// Closes this URLbucket
    /// </summary>
    public void Close()
    {
      // Only a handle this bucket opened itself is closed. An external FileIO stays open for its
      // owner.
      if(!bExtHandle && oFile!=null)
      {
        oFile.CloseFile();
        oFile=null;
      }
      ClearData();
    }
    #endregion
    
  }
  #endregion
}
