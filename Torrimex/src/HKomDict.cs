/*
 * Assigns each distinct string a sequential integer index, storing the strings length-prefixed in
 * one in-memory stream with an offset per index. A dictionary may sit on a base dictionary, so
 * strings the base already holds are answered with the base's index instead of being stored again.
 * WriteHTMLChunk and WriteTagParamAndValue encode parsed HTML chunks as index records, first
 * trying a per-type number (tags under "OpenTag" or "CloseTag", parameters under "TagParam-<tag>")
 * and otherwise falling back to the plain literal index. SaveDict writes the literal count, the
 * literals and the type table, and LoadDict reads that layout back, rebuilds the type tables and
 * then calls OptimiseTypes to build the two-dimensional caches read by the integer
 * GetLiteralForType overload and by IsSkipTypedElement. Optional statistics count bytes and
 * frequencies per category and can be added into another dictionary with FlushStats.
 */
using System;
using System.Collections;
using System.IO;

namespace Torrimex
{
    /// <summary>
    /// HKom or Hierarchical Komparessor Dictionary
    /// 
    /// Ideas behind:
    ///  - optimisation towards limited number of cases when the same value can be used
    ///    for two things:
    ///     - as a tag
    ///     - as a param
    ///    for example <td> and <tr>
    ///  
    ///  - encode things so there are more similar things next to each other for gzip to better
    ///    compress
    ///  
    ///  - keep everything in Int32 range
    ///    
    ///    
    /// Literal size in new version 4 byte max (was 2)
    /// </summary>
    public class HKomDict
    {
        // save stats if true
        public bool bStats=false;
        /// <summary>
        /// When true, AddEntry groups every "Comment", "Text" and "Document" entry under a single
        /// "&lt;type&gt;-Aggregated" key instead of one row per distinct text.
        /// </summary>
        public bool bAggregateText=true;

        /// <summary>
        /// Both AddLiteral variants that store strings throw while this is set.
        /// </summary>
        public bool bReadOnly=false;

        #region Dictionary ?
        /// <summary>
        /// Gates AddLiteralWithType and whether SaveDict writes type entries; LoadDict replaces it
        /// with whether the loaded file held any type entries.
        /// </summary>
        public bool bTypeTable=false;  // by default disabled as it increases size 
        #endregion

        public bool bLowMem=false;

        #region Dictionary


        /// <summary>
        /// Upper bound LoadDict accepts for the literal count read from a stream; larger or
        /// negative counts throw.
        /// </summary>
        private static int MAX_DICT_VALUES=1000000; // isn't this too much?
        /// <summary>
        /// Upper bound LoadDict accepts for the type-entry count.
        /// </summary>
        private static int MAX_TYPE_DICT_VALUES=100000; // isn't this too much?
        /// <summary>
        /// Joins a type name to a literal ("OpenTag-div") or to a per-type number ("OpenTag-3")
        /// when building type-table keys.
        /// </summary>
        public static char TYPE_DELIM='-';

        #endregion

        #region Low mem

        public bool bLitPinMode=false;

        /// <summary>
        /// Cache size used on the TinyHashtable path, which Init picks for capacities of 1000 or
        /// more.
        /// </summary>
        private static int CACHED_LITERALS_GLOCAL_DICT=6000;
        /// <summary>
        /// Cache size used on the native Hashtable path, picked for capacities below 1000.
        /// </summary>
        private static int CACHED_LITERALS_LOCAL_DICT=300;

        public FileIO oLitFile=null;

        #endregion

        #region Stats for dictionary backup
        
        /// <summary>
        /// Bytes returned by the encoders' Save calls, summed per record kind by the Write methods.
        /// </summary>
        public long lTagsBytes=0;
        public long lParamsBytes=0;
        public long lParalValuesBytes=0;
        public long lTextBytes=0;

        /// <summary>
        /// Number of records written per kind; PrintDictStats divides the byte totals by these.
        /// </summary>
        public long lTagsCount=0;
        public long lParamsCount=0;
        public long lParalValuesCount=0;
        public long lTextCount=0;

        /// <summary>
        /// Characters of newly stored literals split by GetLiteralType; AddLiteral adds to these
        /// only when bStats is set.
        /// </summary>
        public long lTextColourBytes=0;
        public long lTextIntBytes=0;
        public long lTextPercentBytes=0;
        public long lTextStringBytes=0;
        /// <summary>
        /// Characters of parameter values that had no per-type number and were stored as plain
        /// literals; href values are counted in both fields.
        /// </summary>
        public long lTextParamValueBytes=0;
        public long lTextParamHrefValueBytes=0;

        public long lUncompressedSize=0;
        public long lLiteralsSize=0;

        public long lByteCodeSize=0;
        public long lHeadersSize=0;
     #endregion

        /// <summary>
        /// One instance of each encoder is reused for every record: the Write methods reassign its
        /// fields before each Save, and any field not assigned on a path keeps the value from the
        /// previous record.
        /// </summary>
        private HKomParamByte oParam=new HKomParamByte(0);
        private HKomParamValueByte oValue=new HKomParamValueByte(0);
        private HKomMainByte oByte=new HKomMainByte(0);

        /// <summary>
        /// Statistics key to position in oData; both are created by Init only if bStats is already
        /// true at construction.
        /// </summary>
        private Hashtable oIdx=null;
        private ArrayList oData=null;
        /// <summary>
        /// For each literal position read by LoadDict, the base-dictionary index it matched, or -1
        /// when the entry is local.
        /// </summary>
        private int [] iaGlobalisedLocal=null;
        /// <summary>
        /// Count of loaded entries that matched the base dictionary; nonzero makes SaveDict write
        /// those positions as empty strings.
        /// </summary>
        private int iGlobalised=0;

        /// <summary>
        /// Literal index keyed by a 64-bit hash together with a 32-bit hash ID, used when
        /// bUseNativeHashIndex is false.
        /// </summary>
        private TinyHashtable oLitIdx=null;
        /// <summary>
        /// Init overwrites this: it becomes true for capacities below 1000 or when it was already
        /// true, and false otherwise.
        /// </summary>
        public bool bUseNativeHashIndex=false;
        private Hashtable oLitNatIdx=null;

        /// <summary>
        /// oBW and oBR wrap this same stream, so reading a literal moves the position that the next
        /// write starts from.
        /// </summary>
        private MemoryStream oLitData=null;
        private BinaryWriter oBW=null;
        private BinaryReader oBR=null;    
        /// <summary>
        /// Byte offset in oLitData of each literal, indexed by literal number; AddRawLiteral grows
        /// it on demand.
        /// </summary>
        private int [] oLitDataOff=null;

        /// <summary>
        /// Next literal index to hand out, which is also the count of stored literals.
        /// </summary>
        private int iLiterals=0;
        /// <summary>
        /// End of the written literal data; new literals are written here regardless of where a
        /// read left the stream.
        /// </summary>
        private long lLiteralsLength=0;

        /// <summary>
        /// Maps "Type-Literal" to the literal's number within that type.
        /// </summary>
        private Hashtable oTypesIdx=null;
        /// <summary>
        /// Maps "Type-number" back to the literal index, the inverse of oTypesIdx.
        /// </summary>
        private Hashtable oTypesInvIdx=null;
        /// <summary>
        /// Highest number assigned per type name; OptimiseTypes sizes its cache columns from these.
        /// </summary>
        private Hashtable oTypesCounter=null;

        /// <summary>
        /// Dictionary consulted first for lookups and additions; strings found there return its
        /// index with bLocal set to false.
        /// </summary>
        public HKomDict oBaseDict=null;

        // literal cache
        private int MAX_CACHED_LITERALS=0;
        /// <summary>
        /// Holds literals 0 to MAX_CACHED_LITERALS-1 by index so reads of those skip the stream.
        /// </summary>
        private string [] sLitCache=null;
        /// <summary>
        /// String to index for the cached literals, created only on the TinyHashtable path.
        /// </summary>
        private Hashtable oLitInvCache=null;

        // literal get
        public string GetRawLiteral(int iId)
        {
            // Indexes inside the cache range come straight from the array; all others are read
            // back from the stream at their recorded offset.
            if(iId<MAX_CACHED_LITERALS && sLitCache!=null)
                return sLitCache[iId];
            else
            {
                if(oLitDataOff[iId]==-1)
                    throw new Exception("Requested literal #"+iId+" has no offset in memory (swapped to disk?)");

                // Moving the shared stream here is why AddRawLiteral repositions to
                // lLiteralsLength before each write.
                oBR.BaseStream.Position=oLitDataOff[iId];
                return oBR.ReadString();
            }
        }

        /// <summary>
        /// Sequential reading from the start of the literal stream; SaveDict uses this pair to walk
        /// literals in index order.
        /// </summary>
        public void ResetLiteralsOffset() {oBR.BaseStream.Seek(0,SeekOrigin.Begin);}
        public string GetNextLiteral() {return oBR.ReadString();}

        // literal add
        public int AddRawLiteral(string sLiteral)
        {
            // The offset table is full, so it is enlarged by about 20% and by at least one slot:
            // 100 slots become 120, 1 becomes 2, and 0 becomes 1.
            if(iLiterals>=oLitDataOff.Length)
            {
                int [] iLits=new int[oLitDataOff.Length];
                oLitDataOff.CopyTo(iLits,0);
                oLitDataOff=null;

                oLitDataOff=new int[Math.Max((int)(iLits.Length*1.2),iLits.Length+1)];
                iLits.CopyTo(oLitDataOff,0);

                iLits=null;                
            }

            // emergency correction (should never happens here)
            if(oBW.BaseStream.Position!=lLiteralsLength)
                oBW.BaseStream.Position=lLiteralsLength;   

            // The offset is recorded before the write, so it points at the string's length prefix,
            // which is where ReadString must start.
            oLitDataOff[iLiterals]=(int)lLiteralsLength;

            // Only the first MAX_CACHED_LITERALS indexes are cached, 6000 or 300 depending on the
            // path Init chose.
            if(iLiterals<MAX_CACHED_LITERALS && sLitCache!=null)
            {
                sLitCache[iLiterals]=sLiteral;                
                if(oLitInvCache!=null)
                    oLitInvCache[sLiteral]=iLiterals;
            }

            // BinaryWriter prefixes the string with its length, which lets GetRawLiteral and
            // LoadDict read it back with ReadString.
            oBW.Write(sLiteral);
            lLiteralsLength=oBW.BaseStream.Position;

            // Returns the index just used and then advances it, so indexes run 0, 1, 2 in
            // insertion order.
            return iLiterals++;
        }


        /// <summary>
        /// Wipe out all data and return state to init
        /// </summary>
        public void Reset()
        {
            // Counters, indexes, the inverse cache and the type tables are cleared here. Setting
            // lLiteralsLength to 0 makes later literals overwrite the stream from its start. The
            // cache arrays are overwritten as literals are added again.
            iLiterals=0;
            iGlobalised=0;
            lLiteralsLength=0;
            if(oLitIdx!=null)
                oLitIdx.Clear();

            if(oLitNatIdx!=null)
                oLitNatIdx.Clear();

            if(oLitInvCache!=null)
                oLitInvCache.Clear();

            if(oTypesIdx!=null)
            {
                oTypesIdx.Clear();
                oTypesInvIdx.Clear();
                oTypesCounter.Clear();
            }

            ResetStats();
        }

        /// <summary>
        /// 
        /// </summary>
        private void Init(int iCapacity)
        {
            // Init is called by every constructor, so bStats set after construction leaves these
            // statistics containers unset.
            if(bStats)
            {
                oIdx=new Hashtable(iCapacity);
                oData=new ArrayList(iCapacity);
            }

            iLiterals=0;
            lLiteralsLength=0;
            iGlobalised=0;

            // The literal stream starts empty; the offset table starts with iCapacity slots and
            // grows as literals are added.
            oLitData=new MemoryStream();
            oBW=new BinaryWriter(oLitData);
            oBR=new BinaryReader(oLitData);
            oLitDataOff=new int[iCapacity];

            // if capacity is lower than 1000 use native hashing - should be faster
            // otherwise use TinyHashtable, unless native hashing was forced
            if(iCapacity<1000 || bUseNativeHashIndex)
            {
                bUseNativeHashIndex=true;
            }
            else
            {
                bUseNativeHashIndex=false;
            }

            if(!bUseNativeHashIndex)
            {
                // Capacities above 10000 get the High model, those from 1000 to 10000 the Medium
                // model.
                oLitIdx=new TinyHashtable(0,iCapacity,(iCapacity>10000)?TinyHashtableModel.High:TinyHashtableModel.Medium);
                oLitIdx.bUseFastCRC64=true;

                // The large global-sized cache plus an inverse cache are used only on the
                // TinyHashtable path; the native path gets a 300-slot cache and no inverse cache.
                sLitCache=new string[CACHED_LITERALS_GLOCAL_DICT];                
                oLitInvCache=new Hashtable(CACHED_LITERALS_GLOCAL_DICT);
            }
            else
            {
                sLitCache=new string[CACHED_LITERALS_LOCAL_DICT];
                oLitNatIdx=new Hashtable();
            }
            
            // Keeps the cache bound in step with whichever array was just allocated.
            MAX_CACHED_LITERALS=sLitCache.Length;

            // locality based type table
            oTypesIdx=new Hashtable(iCapacity);
            oTypesInvIdx=new Hashtable(iCapacity);
            oTypesCounter=new Hashtable(iCapacity);
        }

        public int GetNumberOfLiterals()
        {
            return iLiterals;
        }

        /// <summary>
        /// True once LoadDict has mapped at least one loaded entry to a base-dictionary index.
        /// </summary>
        public bool IsGlobalised() {return iGlobalised>0;}
        /// <summary>
        /// Indexes past the loaded range, or any index when nothing was loaded, count as local.
        /// </summary>
        public bool IsGlobalised(int iIdx) {return (iaGlobalisedLocal==null || iIdx>=iaGlobalisedLocal.Length)?false:(iaGlobalisedLocal[iIdx]!=-1);}
        /// <summary>
        /// No bounds check here; callers check IsGlobalised(iIdx) first.
        /// </summary>
        public int GetGlobalIndex(int iIdx) {return iaGlobalisedLocal[iIdx];}
        
        public void PrintDictStats()
        {
            Utils.WriteLine("Uncompressed size: {0}",Utils.MakeNiceNumber(lUncompressedSize));
            Utils.WriteLine("Headers size:      {0}",Utils.MakeNiceNumber(lHeadersSize));
            Utils.WriteLine("Literals size:     {0}",Utils.MakeNiceNumber(lLiteralsSize));
            Utils.WriteLine("\tTextColourBytes:   {0}",Utils.MakeNiceNumber(lTextColourBytes));
            Utils.WriteLine("\tTextIntBytes:      {0}",Utils.MakeNiceNumber(lTextIntBytes));
            Utils.WriteLine("\tTextPercentBytes:  {0}",Utils.MakeNiceNumber(lTextPercentBytes));
            Utils.WriteLine("\tTextStringBytes:   {0}",Utils.MakeNiceNumber(lTextStringBytes));
            Utils.WriteLine("\t\tTextParamValueBytes:   {0}",Utils.MakeNiceNumber(lTextParamValueBytes));
            Utils.WriteLine("\t\t\tTextParamHrefValueBytes:   {0}",Utils.MakeNiceNumber(lTextParamHrefValueBytes));
            Utils.WriteLine("ByteCode size:     {0}",Utils.MakeNiceNumber(lByteCodeSize));
            
            Utils.WriteLine("");
            // Averages print -1 when the count is zero; for example, 10 tags taking 25 bytes print
            // 2.50.
            Utils.WriteLine("\tText:         {0}, {1} bytes ({2:F2} bytes per element)",Utils.MakeNiceNumber(lTextCount),Utils.MakeNiceNumber(lTextBytes),(lTextCount>0)?lTextBytes*1.0/lTextCount:-1);                            
            Utils.WriteLine("\tTags:         {0}, {1} bytes ({2:F2} bytes per element)",Utils.MakeNiceNumber(lTagsCount),Utils.MakeNiceNumber(lTagsBytes),(lTagsCount>0)?lTagsBytes*1.0/lTagsCount:-1);
            Utils.WriteLine("\tParams:       {0}, {1} bytes ({2:F2} bytes per element)",Utils.MakeNiceNumber(lParamsCount),Utils.MakeNiceNumber(lParamsBytes),(lParamsCount>0)?lParamsBytes*1.0/lParamsCount:-1);
            Utils.WriteLine("\tParamValues:  {0}, {1} bytes ({2:F2} bytes per element)",Utils.MakeNiceNumber(lParalValuesCount),Utils.MakeNiceNumber(lParalValuesBytes),(lParalValuesCount>0)?lParalValuesBytes*1.0/lParalValuesCount:-1);                    
        }


        /// <summary>
        /// Adds every counter into oDict without clearing this dictionary's own counters; a null
        /// target is ignored.
        /// </summary>
        public void FlushStats(HKomDict oDict)
        {
            if(oDict!=null)
            {
                oDict.lTagsBytes+=lTagsBytes;
                oDict.lParamsBytes+=lParamsBytes;
                oDict.lParalValuesBytes+=lParalValuesBytes;
                oDict.lTextBytes+=lTextBytes;

                oDict.lTagsCount+=lTagsCount;
                oDict.lParamsCount+=lParamsCount;
                oDict.lParalValuesCount+=lParalValuesCount;
                oDict.lTextCount+=lTextCount;

                oDict.lUncompressedSize+=lUncompressedSize;
                oDict.lTextColourBytes+=lTextColourBytes;
                oDict.lTextIntBytes+=lTextIntBytes;
                oDict.lTextPercentBytes+=lTextPercentBytes;
                oDict.lTextStringBytes+=lTextStringBytes;
                oDict.lTextParamValueBytes+=lTextParamValueBytes;
                oDict.lTextParamHrefValueBytes+=lTextParamHrefValueBytes;

                oDict.lLiteralsSize+=lLiteralsSize;
                oDict.lByteCodeSize+=lByteCodeSize;
                oDict.lHeadersSize+=lHeadersSize;
            }
        }

        public void ResetStats()
        {
            // dict size
            lTextColourBytes=0;
            lTextIntBytes=0;
            lTextPercentBytes=0;
            lTextStringBytes=0;
            lTextParamHrefValueBytes=0;
            lTextParamValueBytes=0;

            lTagsBytes=0;
            lParamsBytes=0;
            lParalValuesBytes=0;
            lTextBytes=0;

            lTagsCount=0;
            lParamsCount=0;
            lParalValuesCount=0;
            lTextCount=0;
            lUncompressedSize=0;
            lLiteralsSize=0;
            lByteCodeSize=0;
            lHeadersSize=0;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public HKomDict(int iCapacity,bool p_bTypeTable,bool bForceNativeHash)
        {
            // Forcing native hashing only matters for capacities of 1000 or more, since Init
            // selects it below that anyway.
            bUseNativeHashIndex=bForceNativeHash;
            bTypeTable=p_bTypeTable;
            Init(iCapacity);
        }

        /// <summary>
        /// This constructor never forces native hashing, so the index type depends only on
        /// iCapacity.
        /// </summary>
        public HKomDict(HKomDict p_oBaseDict,int iCapacity,bool p_bTypeTable)
        {
            bTypeTable=p_bTypeTable;
            oBaseDict=p_oBaseDict;
            Init(iCapacity);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HKomDict(int iCapacity,bool p_bTypeTable)
        {
            bTypeTable=p_bTypeTable; 
            Init(iCapacity);
        }

        /// <summary>
        /// The finalizer releases the stream and index objects through the same path as an explicit
        /// Close.
        /// </summary>
        ~HKomDict()
        {
            Close();
        }

        public void Close() {Close(false);}

        /// <summary>
        /// Closes the stream and the TinyHashtable and sets the fields to null; with bClearData the
        /// tables are emptied first, and after Close the dictionary cannot be used again.
        /// </summary>
        public void Close(bool bClearData)
        {
            if(oLitData!=null)
            {
                oLitData.Close();
                oLitData=null;
            }

            if(oBW!=null)
            {
                oBW.Close();
                oBW=null;
            }

            if(oBR!=null)
            {
                oBR.Close();
                oBR=null;
            }

            if(oLitDataOff!=null)
                oLitDataOff=null;

            if(oIdx!=null)
            {
                if(bClearData)
                    oIdx.Clear();

                oIdx=null;
            }

            if(oData!=null)
            {
                if(bClearData)
                    oData.Clear();

                oData=null;
            }

            if(iaGlobalisedLocal!=null)
                iaGlobalisedLocal=null;

            if(oLitIdx!=null)
            {
                if(bClearData)
                    oLitIdx.Clear();
                
                oLitIdx.Close();
                oLitIdx=null;
            }

            if(oLitNatIdx!=null)
            {
                if(bClearData)
                    oLitNatIdx.Clear();

                oLitNatIdx=null;
            }

            if(oTypesIdx!=null)
            {
                if(bClearData)
                    oTypesIdx.Clear();

                oTypesIdx=null;
            }

            if(oTypesInvIdx!=null)
            {
                if(bClearData)
                    oTypesInvIdx.Clear();

                oTypesInvIdx=null;
            }

            if(oTypesCounter!=null)
            {
                if(bClearData)
                    oTypesCounter.Clear();

                oTypesCounter=null;
            }
        }

        #region Stuff needed to Load/Save to/from disk

        public void LoadDict(BinaryReader oBR)
        {
            // Layout read here is the one SaveDict writes: an Int32 count, that many
            // length-prefixed strings, an Int32 type count, then pairs of key string and Int32
            // number.
            int iLits=oBR.ReadInt32();

            if(iLits<0 || iLits>MAX_DICT_VALUES)
                throw new Exception("Incorrect number of dictionary entries: "+iLits);

            // Set by AddLiteral to tell whether each string came from the base dictionary or was
            // stored locally.
            bool bLocal=false;
            // The mapping array holds exactly the loaded literals; those added later are local.
            if(iaGlobalisedLocal==null || iaGlobalisedLocal.Length!=iLits)
                iaGlobalisedLocal=new int[iLits];

            string sLit="";

            int iAdded=-1;
            int iInd=0;
            // Each file position must end up at the same local index: with a base dictionary
            // holding "div" at 7, the first call at position 0 returns 7 with bLocal false, the
            // second call stores "div" locally at 0, and position 0 maps to 7.
            for(int ii=0;ii<iLits;ii++)
            {
                // Empty strings, which SaveDict writes for positions that matched the base, are
                // forced in as new local slots so every position still takes its own index.
                sLit=oBR.ReadString();
                if(bUseNativeHashIndex)
                    iAdded=AddLiteral(sLit,ref bLocal,(sLit.Length==0 || bLoadAddRegardLess));
                else
                    iAdded=AddLiteral(sLit,ref bLocal,(sLit.Length==0 || bLoadAddRegardLess));

                // When the string was found in the base it has not yet been stored locally, so it
                // is added here with bAddRegardless to occupy this position.
                if(!bLocal)
                {
                    iInd=AddLiteral(sLit,ref bLocal,true);
                    // A local index that differs from the file position would misread every later
                    // index in the stream, so it throws.
                    if(iInd!=ii)
                        throw new Exception("Index mismatch!");

                    iaGlobalisedLocal[ii]=iAdded;
                    iGlobalised++;
                }
                else
                {
                    iaGlobalisedLocal[ii]=-1;
                }
            }

            // A negative count is not rejected, but it skips the loop and turns the type table
            // off.
            int iTypes=oBR.ReadInt32();
            if(iTypes>MAX_TYPE_DICT_VALUES)
                throw new Exception("Incorrect number of type dictionary entries: "+iTypes);

            // The loaded data decides whether the type table is on, replacing the constructor's
            // setting.
            if(iTypes>0)
                bTypeTable=true;
            else
                bTypeTable=false;

            if(bTypeTable)
            {
                string sType="";

                int iNum=0;
                for(int ii=0;ii<iTypes;ii++)
                {
                    sType=oBR.ReadString();                    
                    iNum=oBR.ReadInt32();

                    // Keys have the form "Type-Value". Both parts may contain '-', as in
                    // "TagParam-meta-http-equiv", so the split is the first '-' whose right part is
                    // a loaded literal, or the last '-' when none is.
                    iAdded=sType.IndexOf(TYPE_DELIM);
                    while(iAdded!=-1 && GetLiteralIndex(sType.Substring(iAdded+1),ref bLocal)==-1)
                        iAdded=sType.IndexOf(TYPE_DELIM,iAdded+1);
                    if(iAdded==-1)
                        iAdded=sType.LastIndexOf(TYPE_DELIM);
                    // Tracing the key "TagParam-meta-http-equiv": the first '-' leaves
                    // "meta-http-equiv", and if that is not a literal the next '-' leaves
                    // "http-equiv", which gives type "TagParam-meta".
                    if(iAdded!=-1)
                    {
                        string sTag=sType.Substring(0,iAdded);
                        string sVal=sType.Substring(iAdded+1,sType.Length-iAdded-1);

                        int iLit=GetLiteralIndex(sVal,ref bLocal);
                        if(iLit==-1) // shouldn't really happens
                            throw new Exception("Dictionary corrupted as could not find literal for type def "+sType);

                        // Repeated keys keep the first number read.
                        if(oTypesIdx.Contains(sType))
                        {
                            continue;
                        }

                        // The counter holds the largest number seen for the type, so OptimiseTypes
                        // can size the cache columns.
                        if(oTypesCounter.Contains(sTag))
                        {
                            if(iNum>(int)oTypesCounter[sTag])
                                oTypesCounter[sTag]=iNum;
                        }
                        else
                            oTypesCounter.Add(sTag,iNum);

                        oTypesIdx.Add(sType,iNum);
                        // The inverse "Type-number" key keeps the first literal stored for it.
                        string sLookup=sTag+TYPE_DELIM+iNum;
                        if(!oTypesInvIdx.Contains(sLookup))
                            oTypesInvIdx.Add(sLookup,iLit);
                    }
                }
            }
            // Runs even with no type entries; the caches are then built for zero types, plus a
            // literal-level ignore array sized to the literal count.
            OptimiseTypes();
        }
        
        private int GetTypeIndex(string sTypeName)
        {
            // Binary search over the sorted type names built by OptimiseTypes gives the cache row;
            // a missing name returns a negative number.
            return oTypesCache.BinarySearch(sTypeName);            
        }

        /// <summary>
        /// Forwards to the base dictionary until one without a base is reached, so the ignore flags
        /// are set on the root dictionary only.
        /// </summary>
        public void AddToNonIgnoreList(string sTypeName,string sTags)
        {
            if(oBaseDict!=null)
                oBaseDict.AddToNonIgnoreList(sTypeName,sTags);
            else
            {
                // Turning this on makes IsSkipTypedElement skip every element that is not marked
                // here.
                bDecodeIgnoreMode=true;

                if(iTypesCache==null)
                    throw new Exception("Types cache not set!");

                if(iTypesIgnCache==null)
                    throw new Exception("TypesIgn cache not set!");

                if(iLiteralsIgnCache==null)
                    throw new Exception("TypesIgn2 cache not set!");

            
                int iIdx=GetTypeIndex(sTypeName);
                if(iIdx<0)
                    throw new Exception("TypesIgn cache not set as type "+sTypeName+" not found!");

                bool bLocal=false;                
                // Tags are comma separated; each one gets its per-type number marked in the type
                // row and its literal index marked in the literal array.
                foreach(string sPart in sTags.Split(','))
                {
                    int iTagId=GetLiteralIndexForType(sPart,sTypeName,ref bLocal);
                    if(iTagId==-1)
                        throw new Exception("TypesIgn cache not set as tag "+sPart+" not found!");

                    // The column is the per-type number from oTypesIdx, because this dictionary
                    // has no base and looks up its own type table.
                    iTypesIgnCache[iIdx,iTagId]=1;

                    iTagId=GetLiteralIndex(sPart,ref bLocal);
                    iLiteralsIgnCache[iTagId]=1;
                }                
            }
        }

        /// <summary>
        /// Returns true for an element to skip: in ignore mode, outside locality mode, any element
        /// not marked by AddToNonIgnoreList is skipped.
        /// </summary>
        public bool IsSkipTypedElement(bool bLocalityMode,bool bIndexType,int iTypeIndex,int iTypeSubIndex)
        {
            // The flags are read from this dictionary, so the call has to go to the dictionary
            // that AddToNonIgnoreList filled.
            if(bDecodeIgnoreMode && !bLocalityMode)
            {
                // locality mode is global
                if(!bIndexType)
                {
                    // precalc
                    if(iLiteralsIgnCache[iTypeSubIndex]!=1)
                        return true;
                }
                else
                {
                    // dynamic or precalc
                    if(iTypeSubIndex>=iMaxTypesCacheElems)
                        return false;

                    // Per-type numbers at or beyond the column count were checked just above and
                    // are kept, not skipped.
                    if(iTypesIgnCache[iTypeIndex,iTypeSubIndex]!=1)
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Column count of the type caches, which is the highest per-type number plus one.
        /// </summary>
        private int iMaxTypesCacheElems=0;

        /// <summary>
        /// Optimises type table so type bytecode can process it faster
        /// </summary>
        private void OptimiseTypes()
        {
            // Sorting the names makes each type's row position the result GetTypeIndex finds by
            // binary search.
            oTypesCache=new ArrayList(oTypesCounter.Keys);
            ArrayList oValues=new ArrayList(oTypesCounter.Values);

            oTypesCache.Sort();            
            oValues.Sort(); 

            int iMax=0;
            for(int ii=0;ii<oValues.Count;ii++)
            {
                int iCounter=(int)oValues[ii];

                if(iCounter>iMax)
                {
                    iMax=iCounter;
                }
            }

            // Example: counters {OpenTag: 4, CloseTag: 2} give iMax 4, so each cache is 2 rows by
            // 5 columns.
            iMaxTypesCacheElems=(iMax+1);
            iTypesCache=new int[oTypesCache.Count,iMax+1];
            sTypesCache=new string[oTypesCache.Count,iMax+1];
            iTypesIgnCache=new byte[oTypesCache.Count,iMax+1];

            // The literal-level ignore array is sized to the literals present at this moment.
            iLiteralsIgnCache=new byte[GetNumberOfLiterals()];

            int iNum=0;
            // True resolves literal indexes against this dictionary's own stored strings.
            bool bLocal=true;
            foreach(string sKey in oTypesInvIdx.Keys)
            {
                try
                {
                    // The number suffix contains no '-', so the last '-' splits it off:
                    // "TagParam-a-3" yields type "TagParam-a" and number 3.
                    int iSplit=sKey.LastIndexOf(TYPE_DELIM);
                    string sType=sKey.Substring(0,iSplit);
                    int iUncompIndex=int.Parse(sKey.Substring(iSplit+1,sKey.Length-iSplit-1));

                    int iLiteralIndex=(int)oTypesInvIdx[sKey];
                    int iTypeIndex=GetTypeIndex(sType);
                    string sLiteral=GetLiteral(iLiteralIndex,bLocal);

                    // Each cell holds the literal index and its string, so decoding a typed
                    // reference needs no hashing.
                    iTypesCache[iTypeIndex,iUncompIndex]=iLiteralIndex;
                    sTypesCache[iTypeIndex,iUncompIndex]=sLiteral;
                    
                    iNum++;
                }
                catch(Exception e)
                {
                    // A key that fails to resolve is logged and skipped, leaving that cell at 0 or
                    // null.
                    Utils.WriteLine("Could not optimise HKom type table: "+e.ToString());
                }
            }

            // Rows of the three most used types, looked up once; each is negative when the type is
            // absent.
            CACHED_TYPE_OpenTagWithParams=GetTypeIndex("OpenTagWithParams");
            CACHED_TYPE_OpenTag=GetTypeIndex("OpenTag");
            CACHED_TYPE_CloseTag=GetTypeIndex("CloseTag");
        }

        /// <summary>
        /// No bounds checks; callers keep iTypeLitID below iMaxTypesCacheElems.
        /// </summary>
        private string GetCachedTypeLiteral(int iTypeID,int iTypeLitID) {return sTypesCache[iTypeID,iTypeLitID];}
        private int GetCachedTypeIndex(int iTypeID,int iTypeLitID) {return iTypesCache[iTypeID,iTypeLitID];}


        /// <summary>
        /// Turns a per-type number back into a literal index; -1 when the type is unknown or the
        /// number was never assigned.
        /// </summary>
        public int GetLiteralIndexForType(int iIndex,string sTypeID)
        {
            if(!oTypesCounter.Contains(sTypeID))
                return -1;

            string sFullID=sTypeID+TYPE_DELIM+iIndex;
            if(oTypesInvIdx.Contains(sFullID))
                return (int)oTypesInvIdx[sFullID];
            else
                return -1;
        }


        /// <summary>
        /// When bIndexType is false, iIndex is a plain literal index and the type name is not used.
        /// </summary>
        public string GetLiteralForType(bool bIndexType,int iIndex,string sTypeID,bool bLocal)
        {
            if(bIndexType)
                return GetLiteralForType(iIndex,sTypeID,bLocal);
            else
                if(bLocal)
                    return GetLiteral(iIndex,bLocal);
                else
                    return GetLiteral(iIndex,bLocal);
        }
                
        public string GetLiteralForType(bool bIndexType,int iIndex,int iTypeID,bool bLocal)
        {
            if(bIndexType)
                return GetLiteralForType(iIndex,iTypeID,bLocal);
            else
                if(bLocal)
                    return GetLiteral(iIndex,bLocal);
                else
                {
                    return GetLiteral(iIndex,bLocal);
                }                    
        }

        /// <summary>
        /// A per-type number is translated through the base's inverse index only for global
        /// references when this dictionary has no type table; otherwise iIndex is used as a plain
        /// literal index.
        /// </summary>
        public string GetLiteralForType(int iIndex,string sTypeID,bool bLocal)
        {
            int iIndexToUse=-1;
            // if index is in global and type is global 
            if(!bTypeTable && !bLocal)
            {
                // Global references need a base dictionary to resolve against.
                if(oBaseDict==null)
                    throw new Exception("We were asked to provide literal for global index, but we have no global dictionary set!");

                iIndexToUse=oBaseDict.GetLiteralIndexForType(iIndex,sTypeID);
            }

            // even we couldn't find type use non typed string
            // this can for example happen when GURL parser adds escape space but that escape
            // chunk has never appeared on the page
            return GetLiteral((iIndexToUse!=-1)?iIndexToUse:iIndex,bLocal);
        }

        public string GetLiteralForType(int iIndex,int iTypeID,bool bLocal)
        {
            int iIndexToUse=-1;
            // if index is in global and type is global 
            if(!bTypeTable && !bLocal)
            {
                if(oBaseDict==null)
                    throw new Exception("We were asked to provide literal for global index, but we have no global dictionary set!");

                // Reads the base's precomputed cache directly; numbers outside its columns fall
                // through and are used as plain literal indexes.
                if(iIndex<oBaseDict.iMaxTypesCacheElems)
                    return oBaseDict.GetCachedTypeLiteral(iTypeID,iIndex);
            }

            // even we couldn't find type use non typed string
            // this can for example happen when GURL parser adds escape space but that escape
            // chunk has never appeared on the page
            return GetLiteral((iIndexToUse!=-1)?iIndexToUse:iIndex,bLocal);
        }

        /// <summary>
        /// Global indexes are resolved in the base's own store, one level down; local indexes must
        /// be below the literal count or it throws.
        /// </summary>
        public string GetLiteral(int iIndex,bool bLocal)
        {
            if(!bLocal)
            {
                if(oBaseDict==null)
                    throw new Exception("We were asked to provide literal for global index, but we have no global dictionary set!");

                return oBaseDict.GetLiteral(iIndex,true);
            }
            else
            {
                if(iIndex<GetNumberOfLiterals())
                    return GetRawLiteral(iIndex);
                else
                    throw new Exception("No literal for index "+iIndex);
            }
        }
        
        /// <summary>
        /// The base chain is searched first, so a string held by both dictionaries resolves to the
        /// base index with bLocal false; -1 means it is in neither.
        /// </summary>
        public int GetLiteralIndex(string sLiteral,ref bool bLocal)
        {
            if(oBaseDict!=null)
            {
                int iIndex=oBaseDict.GetLiteralIndex(sLiteral,ref bLocal);
                if(iIndex!=-1)
                {
                    bLocal=false;
                    return iIndex;
                }
            }

            // The local lookup uses whichever index Init selected.
            if(bUseNativeHashIndex)
            {
                object oLit=oLitNatIdx[sLiteral];
                if(oLit!=null)
                {
                    bLocal=true;
                    return (int)oLit;
                }
            }
            else
            {
                // The inverse cache answers the first cached literals without computing hashes.
                if(oLitInvCache!=null && oLitInvCache.Contains(sLiteral))
                    return (int)oLitInvCache[sLiteral];
                
                // An entry is identified by the 64-bit hash together with the 32-bit hash ID.
                ulong lHash=oLitIdx.GetHash(sLiteral);
                uint iHashID=oLitIdx.GetHashID(sLiteral);

                if(oLitIdx.Contains(lHash,iHashID))
                {
                    bLocal=true;
                    return (int)oLitIdx.GetValue(lHash,iHashID);
                }
            }
            return -1;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="sFileName"></param>
        public void LoadFromFile(string sFileName)
        {
            // The text format is one literal per line: blank lines are skipped and a "[Name]" line
            // starts a section.
            FileIO oFile=new FileIO();
            oFile.OpenFileForReading(sFileName);

            string sLine="";
            bool bLocal=false;
            string sType="";
            int iLen=0;

            ProgressIndicator oProgress=new ProgressIndicator(100);
            while(oFile.ReadLine(ref sLine))
            {
                iLen+=sLine.Length;
                    
                // Lines are trimmed before use, so leading and trailing whitespace never becomes
                // part of a literal.
                sLine=sLine.Trim();

                if(sLine=="")
                {
                    continue;
                }
                else if(sLine.Length>2 && sLine[0]=='[' && sLine[sLine.Length-1]==']')
                {
                    // A section header needs at least one character between the brackets; "[]" is
                    // stored as an ordinary literal.
                    sType=sLine.Substring(1,sLine.Length-2);
                }
                else if(sType=="" || sType=="General")
                {
                    // Lines before any header or under "[General]" become plain literals.
                    AddLiteral(sLine,ref bLocal);
                }
                else
                {
                    // Lines in any other section become typed literals under the section name,
                    // which throws unless the type table is enabled.
                    AddLiteralWithType(sLine,sType,ref bLocal);
                }               
            }

            oFile.CloseFile();
        }

        #endregion

        #region Type handling dictionary

        /// <summary>
        /// Returns the literal's number within the type, not its literal index, or -1 when the pair
        /// is unknown.
        /// </summary>
        public int GetLiteralIndexForType(string sLiteral,string sTypeID,ref bool bLocal)
        {
            // With a base dictionary only the base's types are consulted; this dictionary's own
            // type table is not searched.
            if(oBaseDict!=null)
            {
                int iIndex=oBaseDict.GetLiteralIndexForType(sLiteral,sTypeID,ref bLocal);
                if(iIndex!=-1)
                {
                    bLocal=false;
                    return iIndex;
                }
                else
                    return -1;
            }
            else
            {
                // Without a base, the answer comes from this dictionary's own "Type-Literal" key.
                bLocal=true;
                string sFullID=MakeLiteralTypeID(sLiteral,sTypeID);

                if(oTypesIdx.Contains(sFullID))
                    return (int)oTypesIdx[sFullID];
                else
                    return -1;
            }
        }

        /// <summary>
        /// Returns the per-type number of the literal, assigning the next one for its type on first
        /// sight.
        /// </summary>
        public int AddLiteralWithType(string sLiteral,string sTypeID,ref bool bLocal)
        {
            if(!bTypeTable)
                throw new Exception("Type table is not supported by this dictionary!");

            int iIndex=0;

            // global types?
            if(oBaseDict!=null)
            {
                // With a base dictionary, the base's AddLiteralWithType runs, and it stores into
                // the base's own literals and type table.
                iIndex=oBaseDict.AddLiteralWithType(sLiteral,sTypeID,ref bLocal);
                if(iIndex!=-1)
                {
                    bLocal=false;
                    return iIndex;
                }            
            }

            // The literal is stored first, so its index is ready for the inverse "Type-number"
            // entry.
            bLocal=true;
            iIndex=AddLiteral(sLiteral,ref bLocal);

            string sFullID=MakeLiteralTypeID(sLiteral,sTypeID);
            if(oTypesIdx.Contains(sFullID))
                return (int)oTypesIdx[sFullID];
            else
            {                
                // Numbers start at 0 for each type: the first "OpenTag" literal "div" gets 0, then
                // "p" gets 1, giving keys "OpenTag-div" → 0 and "OpenTag-0" → index of "div".
                if(oTypesCounter.Contains(sTypeID))
                    oTypesCounter[sTypeID]=(int)oTypesCounter[sTypeID]+1;
                else
                    oTypesCounter.Add(sTypeID,0);

                oTypesIdx.Add(sFullID,(int)oTypesCounter[sTypeID]);
                string sLookupID=sTypeID+TYPE_DELIM+((int)oTypesCounter[sTypeID]);
                if(oTypesInvIdx.Contains(sLookupID))
                    oTypesInvIdx[sLookupID]=iIndex;
                else
                    oTypesInvIdx.Add(sLookupID,iIndex);

                return (int)oTypesIdx[sFullID];
            }
        }

        private string MakeLiteralTypeID(string sLiteral,string sTypeID)
        {
            // The resulting key is "Type-Literal"; LoadDict splits it where the Literal part is a
            // loaded literal.
            return sTypeID+TYPE_DELIM+sLiteral;
        }

        #endregion

        /// <summary>
        /// Adds any literal (non-escape) to dictionary
        /// </summary>
        /// <param name="sLiteral"></param>
        /// <returns></returns>
        public int AddLiteral(string sLiteral)
        {
            // Discards whether the result came from the base dictionary or local storage.
            bool bLocal=true;
            return AddLiteral(sLiteral,ref bLocal);
        }


        /// <summary>
        /// Adds any literal (non-escape) to dictionary
        /// </summary>
        /// <param name="sLiteral"></param>
        /// <param name="bLocal">Set to true if entry is local, otherwise false if entry is in base dict (not added)</param>
        /// <returns></returns>
        public int AddLiteral(string sLiteral,ref bool bLocal)
        {
            bool bAddRegardless=false;
            
            return AddLiteral(sLiteral,ref bLocal,bAddRegardless);           
        }

        /// <summary>
        /// Same as the private AddLiteral, except that the caller may supply the 64-bit hash and no
        /// statistics are recorded.
        /// </summary>
        public int AddLiteralWithHash(string sLiteral,ref bool bLocal,bool bAddRegardless,ulong ulHash)
        {
            if(bReadOnly)
                throw new Exception("Can't add literal as this dictionary is in REAL ONLY mode!");
                
            int iIndex=-1;
            
            // try to see if it exist in base dict, if does then use it instead
            if(oBaseDict!=null && !bAddRegardless)
            {
                // With a base and no forced add, a string the base holds is returned as the base
                // index and nothing is stored locally.
                iIndex=oBaseDict.GetLiteralIndex(sLiteral,ref bLocal);
                if(iIndex!=-1)
                {
                    bLocal=false;
                    return iIndex; // don't add it locally as it exist in our base dict
                }
            }

            bool bFound;
            uint iHashID=0;
            if(bUseNativeHashIndex)
            {
                object oLit=oLitNatIdx[sLiteral];
                bFound=(oLit!=null);
            }
            else
            {
                // A zero hash is treated as not supplied and computed here; the native path does
                // not use the hash at all.
                if(ulHash==0)
                    ulHash=oLitIdx.GetHash(sLiteral);

                iHashID=oLitIdx.GetHashID(sLiteral);
                bFound=oLitIdx.Contains(ulHash,iHashID);
            }
            // A forced add stores a new copy and repoints the index at it, so later lookups by
            // string return the newest index while the older index can still be read by number.
            if(!bFound || bAddRegardless)
            {            
                iIndex=AddRawLiteral(sLiteral);

                if(bUseNativeHashIndex)
                    oLitNatIdx[sLiteral]=iIndex;
                else
                    if(bFound)
                        oLitIdx.SetValue(ulHash,iHashID,iIndex);
                    else
                        oLitIdx.Add(ulHash,iHashID,iIndex);
            }
            else
            {
                if(bUseNativeHashIndex)
                    iIndex=(int)oLitNatIdx[sLiteral];
                else
                    iIndex=(int)oLitIdx.GetValue(ulHash,iHashID);
            }

            bLocal=true;
            return iIndex;
        }

        /// <summary>
        /// Adds any literal (non-escape) to dictionary
        /// </summary>
        /// <param name="sLiteral"></param>
        /// <param name="bLocal">Set to true if entry is local, otherwise false if entry is in base dict (not added)</param>
        /// <returns></returns>
        private int AddLiteral(string sLiteral,ref bool bLocal,bool bAddRegardless)
        {
            // Stores the string unless it is already present locally or in the base;
            // bAddRegardless skips the base check and always stores a new copy.
            if(bReadOnly)
                throw new Exception("Can't add literal as this dictionary is in REAL ONLY mode!");
                
            int iIndex=-1;
            
            // try to see if it exist in base dict, if does then use it instead
            if(oBaseDict!=null && !bAddRegardless)
            {
                iIndex=oBaseDict.GetLiteralIndex(sLiteral,ref bLocal);
                if(iIndex!=-1)
                {
                    bLocal=false;
                    return iIndex; // don't add it locally as it exist in our base dict
                }
            }

            bool bFound;
            uint iHashID=0;
            ulong lHash=0;
            if(bUseNativeHashIndex)
                bFound=oLitNatIdx.Contains(sLiteral);
            else
            {
                lHash=oLitIdx.GetHash(sLiteral);
                iHashID=oLitIdx.GetHashID(sLiteral);
                bFound=oLitIdx.Contains(lHash,iHashID);
            }

            if(!bFound || bAddRegardless)
            {
                // Statistics only count literals that are actually stored, not repeats.
                if(bStats)
                {
                    // For example "50%" is classed as Percent and adds 3 to lTextPercentBytes.
                    switch(GetLiteralType(sLiteral))
                    {
                        case HKomValueType.Colour:
                            lTextColourBytes+=sLiteral.Length;
                            break;
                        case HKomValueType.Integer:
                            lTextIntBytes+=sLiteral.Length;
                            break;
                        case HKomValueType.Percent:
                            lTextPercentBytes+=sLiteral.Length;
                            break;
                        default:
                            lTextStringBytes+=sLiteral.Length;
                            break;
                    }
                }

                iIndex=AddRawLiteral(sLiteral);

                if(bUseNativeHashIndex)
                    oLitNatIdx[sLiteral]=iIndex;
                else
                    if(bFound)
                        oLitIdx.SetValue(lHash,iHashID,iIndex);
                    else
                        oLitIdx.Add(lHash,iHashID,iIndex);
            }
            else
            {
                if(bUseNativeHashIndex)
                    iIndex=(int)oLitNatIdx[sLiteral];
                else
                    iIndex=(int)oLitIdx.GetValue(lHash,iHashID);
            }

            // Every path that gets here resolved the string locally.
            bLocal=true;
            return iIndex;
        }

        /// <summary>
        /// Classification order matters: "50%" is Percent, "123" is Integer before the colour test
        /// can see it, "#fff" is Colour, and a lone "%" is Text.
        /// </summary>
        public HKomValueType GetLiteralType(string sLiteral)
        {
            // A trailing '%' makes the literal either Percent or Text; it never reaches the
            // integer or colour tests.
            if(sLiteral.Length>0 && sLiteral[sLiteral.Length-1]=='%')
            {
                if(IsInteger(sLiteral.Substring(0,sLiteral.Length-1)))
                    return HKomValueType.Percent;

                return HKomValueType.Text;
            }


            if(IsInteger(sLiteral))
                return HKomValueType.Integer;

            if(IsColour(sLiteral))
                return HKomValueType.Colour;

            return HKomValueType.Text;
        }

        public bool IsColour(string sLiteral)
        {            
            if(sLiteral.Length==0)
                return false;

            bool bFoundHash=false;
            // Accepts at most one '#' anywhere in the string with hex digits everywhere else, so
            // "abc", "#" and "ff#00" all count as colours.
            for(int ii=0;ii<sLiteral.Length;ii++)
                if(sLiteral[ii]=='#')
                {
                    if(!bFoundHash)
                    {
                        bFoundHash=true;
                        continue;
                    }
                    else
                        return false;
                }
                else
                    if(!Uri.IsHexDigit(sLiteral[ii]))
                        return false;

            return true;            
        }

        public bool IsInteger(string sLiteral)
        {
            if(sLiteral.Length==0)
                return false;
            
            // Char.IsDigit accepts Unicode decimal digits but not signs, so "-5" and "1.0" are not
            // integers.
            for(int ii=0;ii<sLiteral.Length;ii++)
                if(!Char.IsDigit(sLiteral[ii]))
                    return false;

            return true;
        }

        /// <summary>
        /// Writes one record per tag or text chunk, followed for a tag with parameters by one
        /// record per parameter and value.
        /// </summary>
        public void WriteHTMLChunk(BinaryWriter oBW,HTMLchunk oChunk)
        {
            bool bLocal=false;
            int iIndex=0;

            // HACK HACK - allow tag to allow params, but if we have zero params, then add both
            if(oChunk.iParams>0)
                oChunk.oType=HTMLchunkType.OpenTag;

            // Any chunk with parameters has already been turned into an OpenTag above.
            switch(oChunk.oType)
            {
                case HTMLchunkType.CloseTag:
                    #region Write byte for closed tag
                    // The record carries the tag flag, the record type, whether the index is a
                    // per-type number, locality and the index.
                    oByte.bTag=true;
                    oByte.iType=HKomMainByteType.ClosedTag;

                    // A per-type number under "CloseTag" is tried first; if none exists the tag
                    // name is stored as a plain literal and the flag is cleared so the reader uses
                    // the plain index.
                    oByte.bIndexType=true;
                    iIndex=GetLiteralIndexForType(oChunk.sTag,"CloseTag",ref bLocal);                    
                    if(iIndex==-1) 
                    {
                        oByte.bIndexType=false;
                        iIndex=AddLiteral(oChunk.sTag,ref bLocal);
                    }

                    oByte.bLocality=bLocal;
                    oByte.SetIndex(iIndex);
                    lTagsBytes+=oByte.Save(oBW);
                    lTagsCount++;
                    #endregion
                    break;

                case HTMLchunkType.OpenTag:
                    #region Write bytes for open tag
                    HKomMainByteType iByteOpenType=HKomMainByteType.OpenTag;

                    // The record type, and the type name used for the lookup below, depend on
                    // whether parameters follow.
                    if(oChunk.iParams>0)
                        iByteOpenType=HKomMainByteType.OpenTagWithParams;

                    #region Add tag

                    oByte.bTag=true;
                    oByte.iType=iByteOpenType;

                    oByte.bIndexType=true;
                    iIndex=GetLiteralIndexForType(oChunk.sTag,(iByteOpenType!=HKomMainByteType.OpenTagWithParams)?"OpenTag":"OpenTagWithParams",ref bLocal);
                    if(iIndex==-1) 
                    {
                        oByte.bIndexType=false;
                        iIndex=AddLiteral(oChunk.sTag,ref bLocal);
                    }

                    oByte.bLocality=bLocal;
                    oByte.SetIndex(iIndex);
                    lTagsBytes+=oByte.Save(oBW);
                    lTagsCount++;
                    #endregion

                    #region Add params if any
                    int iPInd=0;
                    if(oChunk.iParams>0)
                    {
                        for(int ii=0;ii<oChunk.iParams;ii++)
                        {
                            iPInd++;
                            // iPInd runs one ahead of ii, so bLast is true only for the final
                            // parameter, marking the end of this tag's parameter list.
                            WriteTagParamAndValue(oBW,
                                oChunk.sTag,
                                oChunk.sParams[ii],oChunk.sValues[ii],
                                (oChunk.iParams==iPInd));
                        }
                    }
                    #endregion

                    break;
                    #endregion

                case HTMLchunkType.Text:
                case HTMLchunkType.Comment:
                    #region Write bytes for text and comment
                    // Text and comments reuse the open-tag record types, told apart by the cleared
                    // tag flag: OpenTag for text and OpenTagWithParams for comments.
                    oByte.bTag=false;

                    if(oChunk.oType.Equals(HTMLchunkType.Text))
                        oByte.iType=HKomMainByteType.OpenTag;
                    else
                        oByte.iType=HKomMainByteType.OpenTagWithParams;

                    // Text and comments have no per-type lookup and always go through the plain
                    // literal index.
                    iIndex=AddLiteral(oChunk.oHTML,ref bLocal);

                    oByte.bLocality=bLocal;
                    oByte.SetIndex(iIndex);
                    lTextBytes+=oByte.Save(oBW);
                    lTextCount++;
                    break;
                    #endregion

                default:
                    throw new Exception("HTMLchunk type is neither tag nor text/comment, but "+oChunk.oType);
            }

        }


        /// <summary>
        /// Writes one parameter record and, when the value is not empty, one value record after it.
        /// </summary>
        public void WriteTagParamAndValue(BinaryWriter oBW,string sTag,string sParam,string sValue,bool bLast)
        {
            bool bLocal=false;
            int iIndex=0;

            #region Add param
            oParam.bLast=bLast;

            oParam.bIndexType=true;
            // Parameters are numbered per tag, for example "TagParam-a" for the parameters of <a>.
            iIndex=GetLiteralIndexForType(sParam,"TagParam"+TYPE_DELIM+sTag,ref bLocal);
            if(iIndex==-1)
            {
                oParam.bIndexType=false;
                iIndex=AddLiteral(sParam,ref bLocal);
            }

            oParam.bLocality=bLocal;
            oParam.SetIndex(iIndex);

            // An empty value clears the value flag, and no value record is written.
            if(sValue.Length==0)
                oParam.bValue=false;                
            else
                oParam.bValue=true;

            lParamsBytes+=oParam.Save(oBW);
            lParamsCount++;
            #endregion

            if(oParam.bValue)
            {
                oValue.bInPlace=false;
                
                oValue.bIndexType=true;                
                // Values are numbered per parameter name, for example "TagParamValue-href".
                iIndex=GetLiteralIndexForType(sValue,"TagParamValue"+TYPE_DELIM+sParam,ref bLocal);
                if(iIndex==-1)
                {                    
                    // Only values without a per-type number are counted; href values add to both
                    // the href total and the overall value total.
                    if(sParam=="href")
                        lTextParamHrefValueBytes+=sValue.Length;

                    lTextParamValueBytes+=sValue.Length;

                    oValue.bIndexType=false;                    
                    iIndex=AddLiteral(sValue,ref bLocal);
                }

                oValue.bLocality=bLocal;
                oValue.SetIndex(iIndex);
                lParalValuesBytes+=oValue.Save(oBW);
                lParalValuesCount++;
            }
        }

        /// <summary>
        /// Statistics only; returns at once unless bStats is set.
        /// </summary>
        public void AddEntry(string p_sText,string sTypeID)
        {
            if(!bStats)
                return;

            AddEntry(p_sText,p_sText.Length,sTypeID);
        }
        
        /// <summary>
        /// Records one occurrence of a text under a type for DumpStats, adding it to the base
        /// dictionary first so the base totals all dictionaries that use it.
        /// </summary>
        public void AddEntry(string p_sText,int iLength,string sTypeID)
        {
            if(!bStats)
                return;

            if(oBaseDict!=null)
                oBaseDict.AddEntry(p_sText,iLength,sTypeID);

            // sText becomes the row's key text and lCRC stays 0 unless a checksum is used.
            string sText="";
            ulong lCRC=0;

            // let's aggregate lenghts
            if(bAggregateText)
                switch(sTypeID)
                {
                    case "Comment":
                    case "Text":
                    case "Document":
                        sText=sTypeID+"-Aggregated";                        
                        break;
                    default:
                        sText=p_sText;
                        break;
                }
            else
            {
                // Without aggregation, texts of at least MIN_SIZE_FOR_CHECKSUM characters are
                // keyed by their CRC64 so long texts do not become huge keys.
                sText=p_sText;
                if(iLength>=HKomDictEntry.MIN_SIZE_FOR_CHECKSUM)
                    lCRC=Hashes.CRC64(sText);
            }

            string sIndex;

            // A checksum of 0 falls back to keying by the text itself.
            if(lCRC>0)
                sIndex=lCRC.ToString();
            else
                sIndex=sText;



            // With a type table, the same text under different types gets separate rows.
            if(bTypeTable)
                sIndex=MakeLiteralTypeID(sIndex,sTypeID);

            HKomDictEntry oEntry;            
            // Example: with aggregation, two Text entries of 10 and 30 characters make one
            // "Text-Aggregated" row with frequency 2 and 40 bytes.
            if(!oIdx.Contains(sIndex))
            {
                oEntry=new HKomDictEntry();
                oEntry.lFreq=1;
                oEntry.sType=sTypeID;
                oEntry.sText=sText;
                oEntry.lBytes=iLength;
                oEntry.ulCheckSum=lCRC;

                // ArrayList.Add returns the new position, which is what the index stores.
                oIdx.Add(sIndex,oData.Add(oEntry));                
            }
            else
            {                
                int iOffset=(int)oIdx[sIndex];

                ((HKomDictEntry)oData[iOffset]).lFreq++;
                ((HKomDictEntry)oData[iOffset]).lBytes+=iLength;
            }
        }


        /// <summary>
        /// Returns a byte count built from string lengths plus fixed amounts per item; it counts
        /// characters, not encoded bytes.
        /// </summary>
        public int SaveDict(BinaryWriter oBW)
        {
            int iBytes=0;

            // The literal count comes first because LoadDict reads and checks it before any
            // string.
            oBW.Write(GetNumberOfLiterals());
            iBytes+=4;

            int iDictLength=0;
            int iGlobalisedInThis=0;
            string sLit="";

            // Rewinds the shared stream so literals are read back in index order.
            ResetLiteralsOffset();

            // When some entries came from the base dictionary, each string is rewritten one by one
            // so those positions can be blanked.
            if(IsGlobalised())
            {
                for(int ii=0;ii<GetNumberOfLiterals();ii++)
                {
                    // we need to put this even we got index offset as we may need to jump over it
                    sLit=GetNextLiteral();

                    if(IsGlobalised(ii))
                    {
                        iDictLength+=sLit.Length;

                        // An empty string keeps the position in the file; LoadDict adds empty
                        // strings as new local slots, so indexes stay aligned.
                        oBW.Write("");
                        iBytes+=2;
                        iGlobalisedInThis++;
                    }
                    else
                    {
                        oBW.Write(sLit);
                        iBytes+=sLit.Length+1;
                    }
                }
            }
            else
                if(lLiteralsLength>0)
                {
                    // With nothing globalised, the buffer already holds the literals as
                    // length-prefixed strings in index order, so it is copied in one write.
                    oBW.Write(oLitData.GetBuffer(),0,(int)lLiteralsLength);
                    iBytes+=(int)lLiteralsLength;
                }

            // Type entries follow the literals because LoadDict resolves each type key against the
            // literals already loaded.
            if(bTypeTable)
            {
                // Each key is written as "Type-Literal" with its per-type number, the form
                // LoadDict splits back apart.
                oBW.Write(oTypesIdx.Count);
                iBytes+=4;

                int iBreakAt;
                foreach(string sKey in oTypesIdx.Keys)
                {
                    iBreakAt=sKey.LastIndexOf(TYPE_DELIM);
                    oBW.Write(sKey);
                    oBW.Write((int)oTypesIdx[sKey]);
                    iBytes+= 4+sKey.Length+1;
                }
            }
            else
            {
                // A zero type count makes LoadDict turn the type table off.
                oBW.Write(0);
                iBytes+=4;
            }

            return iBytes;
        }

        /// <summary>
        /// Writes tab-separated Type, Text, Freq and Bytes rows; the header is optional so several
        /// dictionaries can append to one output.
        /// </summary>
        public void DumpStats(FileIO oOut,bool bWriteHeader)
        {
            if(bWriteHeader)
            {
                oOut.WriteLine("Stats:");
                oOut.WriteLine("Type"+"\t"+"Text"+"\t"+"Freq"+"\t"+"Bytes");                                
            }
            for(int ii=0;ii<oData.Count;ii++)
            {
                HKomDictEntry oEntry=(HKomDictEntry)oData[ii];            
                // Newlines and carriage returns become spaces so each entry stays on one output
                // line.
                string sText=oEntry.sText.Trim().Replace('\n',' ');
                sText=sText.Replace('\r',' ');
                oOut.WriteLine("{0}\t{1}\t{2}\t{3}",oEntry.sType,sText, oEntry.lFreq, oEntry.lBytes);
            }
        }


        #region Fast Caching Object Access

        /// <summary>
        /// Literal index per [type row, per-type number], filled by OptimiseTypes.
        /// </summary>
        int[,] iTypesCache=null;
        /// <summary>
        /// 1 marks a [type row, per-type number] pair that AddToNonIgnoreList allowed.
        /// </summary>
        byte[,] iTypesIgnCache=null;
        /// <summary>
        /// 1 marks a literal index that AddToNonIgnoreList allowed, used for references that are
        /// not per-type numbers.
        /// </summary>
        byte[]  iLiteralsIgnCache=null;

        /// <summary>
        /// Literal strings in the same layout as iTypesCache, returned by GetCachedTypeLiteral.
        /// </summary>
        string [,] sTypesCache=null;

        /// <summary>
        /// Sorted type names; an entry's position is its row in the cache arrays.
        /// </summary>
        ArrayList oTypesCache=null; // Array list used to access cache kept in iTypesCache/


        /// <summary>
        /// Row indexes of three common types; -1 until OptimiseTypes runs, negative afterwards if
        /// the type is absent.
        /// </summary>
        public int CACHED_TYPE_OpenTagWithParams=-1;
        public int CACHED_TYPE_OpenTag=-1;
        public int CACHED_TYPE_CloseTag=-1;

        /// <summary>
        /// Set by AddToNonIgnoreList; while false, IsSkipTypedElement reports nothing to skip.
        /// </summary>
        bool bDecodeIgnoreMode=false;
        /// <summary>
        /// Makes LoadDict store every loaded string as a new local slot without checking the base,
        /// so nothing is mapped to base indexes.
        /// </summary>
        public bool bLoadAddRegardLess=false;

        #endregion

    }
}
