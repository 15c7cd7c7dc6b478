using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Torrimex
{
/// <summary>
/// Compresses crawled-page archives into byte code backed by local and shared dictionaries, and can
/// decompress them again. Instances hold per-run state (dictionary, chunk table, abort flag), so
/// one instance should run one job at a time.
/// </summary>
public class HKom
{
  private int iOriginalSize = 0;
  public static bool bDebug = false;
  private HTMLparser oHP = new HTMLparser ();
  public HKomDict oDict = null;
  public int MIN_GLOBAL_CHUNK_LENGTH = 7;
  public static int GLOBAL_DICT_CAPACITY = 100000;
  public static int LOCAL_DICT_CAPACITY = 300;
  /// <summary>
  /// Zero or below means no limit. The loops compare against it in slightly different ways, so the
  /// exact cut-off item differs between passes.
  /// </summary>
  public int MAX_COUNT = -1;
  public int MAX_CONSEQ_ERRORS = 10000;
  public bool bCountFreq = true;
  public bool bConsole = true;
  public bool bLowMem = false;
  Hashtable ParamValueStats = new Hashtable ();
  /// <summary>
  /// Holds hashes of every chunk seen once. A second sighting promotes the chunk into the global
  /// dictionary.
  /// </summary>
  TinyHashtable oGlobalChunks = new TinyHashtable (0, 100000, TinyHashtableModel.Enormous);
  long lGlobalMatchedBytes = 0;
  public bool bGlobalise = false;
  /// <summary>
  /// Set by the progress callback or by too many consecutive errors, which abort only the file
  /// they happen in. Every processing loop checks it before the next item.
  /// </summary>
  public bool bAbort = false;
  ProgressCallBack oCallBack = null;
  /// <summary>
  /// Defines how often the Compression process will give up the CPU power.
  /// Less than 0 - no wake up (default)
  /// </summary>
  public static int WORK_SLICE = -1;
  /// <summary>
  /// Time to sleep if WORK_SLICE != -1
  /// </summary>
  public static int WORK_DELAY = 30;

  /// <summary>
  /// Return true to request an abort. The value is stored into bAbort on every call, so returning
  /// false after an earlier true clears the request.
  /// </summary>
  public delegate bool ProgressCallBack ( int iPass, int iTotal, int iCurrent );
  /// <summary>
  /// Sets the CallBack that will be called at the end of every portion processed
  /// </summary>
  /// <param name="p_oCallBack"></param>
  public void SetCallBack ( ProgressCallBack p_oCallBack )
  {
    oCallBack = p_oCallBack;
  }

  /// <summary>
  /// Called with these parameters
  ///  iPass == 0 - Compress html from DB into data file
  ///  iPass == 1 - Globalise data file
  ///  iPass == 2 - Globalise uncompressed data file
  /// </summary>
  /// <param name="iPass"></param>
  /// <param name="iTotal"></param>
  /// <param name="iCurrent"></param>
  private void CallBack ( int iPass, int iTotal, int iCurrent )
  {
    if ( oCallBack != null )
      bAbort = oCallBack ( iPass, iTotal, iCurrent );
  }

  public HKom ()
  {
    // Switches this thread to the invariant culture so number and text formatting does not depend
    // on the machine's locale. This affects the whole calling thread, not only this object.
    Thread.CurrentThread.CurrentCulture = new CultureInfo ( "" );
  }

  ~HKom ()
  {
    // Also run from the finalizer, so Close must tolerate being called twice. Each field is nulled
    // after release for that reason.
    Close ();
  }

  public void Close ()
  {
    if ( oDict != null )
    {
      oDict.Close ( true /* lock */);
      oDict = null;
    }

    if ( ParamValueStats != null )
    {
      ParamValueStats.Clear ();
      ParamValueStats = null;
    }

    if ( oGlobalChunks != null )
    {
      oGlobalChunks.Clear ();
      oGlobalChunks.Close ();
      oGlobalChunks = null;
    }
  }


  /// <summary>
  /// Replaces the chunk table and per-parameter statistics so that counts from an earlier file
  /// cannot promote chunks in the next one.
  /// </summary>
  void ResetStats ()
  {
    if ( ParamValueStats != null )
    {
      ParamValueStats.Clear ();
      ParamValueStats = null;
    }
    ParamValueStats = new Hashtable ();

    if ( oGlobalChunks != null )
    {
      oGlobalChunks.Clear ();
      oGlobalChunks.Close ();
      oGlobalChunks = null;
    }
    oGlobalChunks = new TinyHashtable (0, 100000, TinyHashtableModel.Big );
    oGlobalChunks.bUseFastCRC64 = true;
    lGlobalMatchedBytes = 0;
  }

  /// <summary>
  /// Tries to read a HKom file Header using a BinaryReader
  /// </summary>
  /// <returns></returns>
  public static bool IsHKomFile ( BinaryReader p_oBR )
  {
    // Any exception while reading the header counts as "not an HKom file". The reader's position
    // is left wherever the read stopped.
    try
    {
      HKomHeader oHKH = new HKomHeader ();
      oHKH.ReadHeader ( p_oBR );
      return true;
    }
    catch { return false; }
  }

  /// <summary>
  /// Tries to read a HKom file Header using a file name
  /// </summary>
  /// <returns></returns>
  public static bool IsHKomFile ( string sFileName )
  {
    if ( !File.Exists ( sFileName ) )
      return false;

    FileIO oIn = new FileIO ();
    oIn.OpenFileForBinaryReading ( sFileName );
    bool res = IsHKomFile ( oIn.oBR );
    oIn.CloseFile ();
    return res;
  }


  /// <summary>
  /// Prepares data for reading / loading a Global dictionary
  /// The dictionary can only be updated using GlobaliseFiles / GlobaliseFile
  /// </summary>
  /// <param name="sDictTemp"> if bLowMem is true, defines where SharedDictionary
  /// will write the temporary Raw Literal file </param>
  public void PrepareGlobalDict ( string sDictTemp )
  {
    ResetStats ();

    // The shared dictionary starts from the seed file and is then opened for additions.
    // CompressFile sets it back to read-only when no globalisation pass follows.
    oDict = new HKomDict ( GLOBAL_DICT_CAPACITY, true );
    if ( bLowMem )
    {
      // In low-memory mode, raw literals are pinned to a temporary file instead of being kept in
      // memory. The caller must close oLitFile.
      oDict.bLowMem = true;
      oDict.bLitPinMode = true;
      oDict.oLitFile = new FileIO ();
      oDict.oLitFile.OpenNewFileForWriting ( sDictTemp);
    }
    oDict.LoadFromFile ( "@hkomdict.txt" );
    oDict.bReadOnly = false;
  }


  /// <summary>
  /// Reads uncompressed data file into memory, detects frequently matched data then writes compressed version
  /// </summary>
  /// <returns></returns>
  public void GlobaliseFile ( HKomHeader oHKH, FileIO oIn, string sOutFile )
  {

    FileIO oOut = new FileIO ();
    oOut.OpenNewFileForWriting ( sOutFile );
    // The header records the final literal count, so the dictionary must not change after this
    // point. Items are only looked up against it from here on.
    oHKH.ulGlobalDictSize = (ulong)oDict.GetNumberOfLiterals ();
    oHKH.WriteHeader ( oOut.oBW );

    oDict.SaveDict ( oOut.oBW );

    ProgressIndicator oPI = new ProgressIndicator ( 100 );
    if ( bConsole )
      Utils.Write ( "Globalising {0} docs: ", oHKH.uiDocs );


    oDict.ResetStats ();
    // Each item gets a small local dictionary layered over the shared one. The same item object is
    // Reset and reused for every document.
    HKomDict oSharedDictCompressed = new HKomDict ( oDict, LOCAL_DICT_CAPACITY, false);
    HKomDataItem oItem = new HKomDataItem ( oSharedDictCompressed );

    DateTime oLastPause = DateTime.Now;
    int iCount;
    for ( iCount = 0; iCount < oHKH.uiDocs; iCount++ )
    {
      if ( bAbort )
      {
        break;
      }
      if ( bConsole )
        oPI.CountOne ();

      if ( iCount > 0 && iCount % 100 == 0 )
        CallBack ( 2 /* globalise uncompressed processed */, (int)oHKH.uiDocs, iCount );

      if ( iCount >= MAX_COUNT && MAX_COUNT > 0 )
      {
        break;
      }

      // When WORK_SLICE is positive, the thread sleeps WORK_DELAY ms once more than WORK_SLICE ms
      // have passed since the last pause. For example, with 500 and 30 it yields for 30 ms roughly
      // every half second.
      if ( WORK_SLICE > 0 && DateTime.Compare ( DateTime.Now, oLastPause.AddMilliseconds ( WORK_SLICE ) ) > 0 )
      {
        Thread.Sleep ( WORK_DELAY );
        oLastPause = DateTime.Now;
      }

      try
      {
        oItem.Reset();
        GlobaliseItem ( oItem, oIn.oBR, oOut.oBW );
      }
      catch ( Exception x )
      {
        // Running out of input ends the pass quietly. This is detected by the exception message
        // text, so a localised runtime message would not match. Any other error skips the item.
        if ( x.Message.IndexOf ( "Unable to read beyond the end of the stream." ) != -1 )
        {
          break;
        }

        Utils.WriteLine ( "Failed to globalise item #{0} due to {1}", iCount, x.ToString () );
      }
    }

    if ( bConsole )
      oDict.PrintDictStats ();
    oOut.CloseFile ();
  }


  /// <summary>
  /// Decompresses oItem and saves result into oBW
  /// </summary>
  /// <param name="oItem"></param>
  /// <param name="oBR"></param>
  void DeCompressItem ( HKomDataItem oItem, BinaryReader oBR, BinaryWriter oBW)
  {
    oItem.Load ( oBR, oDict );
    oItem.DeCompress ( oBW );
  }

  /// <summary>
  /// Loads item from stream
  /// Processes its local dict for global matches
  /// </summary>
  /// <param name="oItem"> item to process </param>
  /// <param name="oBR"> stream to load from </param>
  /// <returns></returns>
  void GlobalisePreProcessedItem ( HKomDataItem oItem, BinaryReader oBR )
  {
    // Accumulates across the pass. GlobalisePreProcessedFile zeroes it first and later writes it
    // into the header.
    oItem.Load ( oBR, oDict );
    iOriginalSize += oItem.iOriginalSize;

    GlobaliseDictionary ( oItem );
  }

  /// <summary>
  /// This method stores all unique literals in oDict and their byte codes in oSharedCompressed
  /// This allows us to add match headers and builds proper global dict 
  /// </summary>
  /// <param name="oItem"></param>
  void GlobaliseDictionary ( HKomDataItem oItem )
  {
    string sData;

    // Only literals of this item's local dictionary are offered. Literals already resolved through
    // the shared dictionary never reach CheckChunk.
    for ( int i = 0; i < oItem.oLocalDict.GetNumberOfLiterals (); i++ )
    {
      /* dict stores all unigue literals */
      sData = oItem.oLocalDict.GetRawLiteral ( i );
      CheckChunk ( sData, oDict );
    }
  }

  /// <summary>
  /// Decompresses oItem then checks it against oSharedDict
  /// Finds chunks that matches between 2 dictionaries
  /// Removes them from oItem
  /// Adds them to oDict, which will acknowledge shared dict when 
  /// doing final binary save
  /// </summary>
  /// <param name="oItem"></param>
  /// <param name="oDict"></param>
  /// <param name="p_oBW"></param>
  void GlobaliseItem ( HKomDataItem oItem, BinaryReader oBR, BinaryWriter oBW )
  {
    oItem.Load ( oBR, oDict );

    // Items whose local dictionary has no globalised entries are saved back unchanged.
    if ( oItem.oLocalDict.IsGlobalised () )
      oItem.Globalise ( oDict );

    oItem.Save ( oBW );
  }

  /// <summary>
  /// Writes content of URLDatItem in Raw (uncompressed) format to BinaryWriter
  /// </summary>
  /// <param name="oItem"></param>
  /// <param name="oBW"></param>
  /// <returns></returns>
  public int WriteRawData ( HKomDataItem oHItem, URLDataItem oItem, BinaryWriter oBW )
  {
    // The shared buffer is always rewritten from position 0. The returned length, not the stream
    // length, tells the caller how many bytes are valid, because a longer earlier item may leave
    // stale bytes after it.
    oBW.BaseStream.Position = 0;

    oHItem.WriteHeaders ( oItem );
    // literals of a compression attempt that was given up are not saved with the raw bytes
    oHItem.oLocalDict.Reset ();

    oHItem.oByteCodeBW.BaseStream.Position = 0;
    oHItem.oByteCodeBW.Write ( oItem.bData, 0, oItem.bData.Length );
    oHItem.iByteCodeLen = (int)oHItem.oByteCodeBW.BaseStream.Position;
    // Marks the payload as the original bytes, so decompression copies it out instead of
    // interpreting it as byte code.
    oHItem.bNoByteCode = true;
    oHItem.Save ( oBW );

    return (int)oBW.BaseStream.Position;
  }

  public void DeCompressFiles ( ArrayList oFiles )
  {
    int iPos = 0;

    foreach ( string s in oFiles )
    {
      try
      {
        Utils.Write ( "Decompressing file {0}: {1} out of {2}...\n",
          Path.GetFileName ( s ), ++iPos, oFiles.Count );

        DateTime oTime = DateTime.Now;
        DeCompressFile ( s, Path.Combine ( Path.GetDirectoryName ( s ),
          Path.GetFileNameWithoutExtension ( s ) + ".txt" ) );
        Utils.WriteLine ( "" );
        Utils.WriteLine ( "Time taken: {0} secs", (DateTime.Now.Ticks - oTime.Ticks) * 0.0000001 );
      }
      catch ( Exception x )
      {
        Utils.WriteLine ( "Exception in file " + Path.GetFileName ( s ) + ": " + x.ToString () );
      }
    }
  }


  /// <summary>
  /// Decompresses uncompressed data file that stores compressed global dictionary
  /// </summary>
  /// <param name="sFileName"></param>
  /// <param name="sOutFile"></param>
  public void DeCompressFile ( string sFileName, string sOutFile )
  {
    FileIO oIn = new FileIO ();
    oIn.OpenFileForBinaryReading ( sFileName );
    FileIO oOut = new FileIO ();
    oOut.OpenNewFileForWriting ( sOutFile );


    HKomHeader oHKH = new HKomHeader ();
    oHKH.ReadHeader ( oIn.oBR );

    oDict = new HKomDict ( GLOBAL_DICT_CAPACITY, true );

    ProgressIndicator oPI = new ProgressIndicator ( 100 );

    oDict.LoadDict ( oIn.oBR );
    Utils.Write ( "DeCompressing {0} docs: ", oHKH.uiDocs );

    oDict.ResetStats ();
    HKomDataItem oItem;
    int iCount = 0;
    HKomDict oSharedDictCompressed = new HKomDict ( oDict, LOCAL_DICT_CAPACITY, false );
    oItem = new HKomDataItem ( oSharedDictCompressed );
    while ( true )
    {
      // A document count of 0 means unknown: items are read until the end-of-stream exception
      // stops the loop.
      if ( oHKH.uiDocs == 0 ) iCount++;
      else if ( iCount++ >= oHKH.uiDocs ) break;

      if ( iCount > MAX_COUNT && MAX_COUNT > 0 )
      {
        break;
      }

      if ( bConsole )
        oPI.CountOne ();

      try
      {
        oItem.Reset();
        DeCompressItem ( oItem, oIn.oBR, oOut.oBW );
      }
      catch (Exception x)
      {
        if ( IsFatalException ( x, iCount ) )
          break;
      }
    }

    oIn.CloseFile();
    oOut.CloseFile();
  }

  public static bool IsFatalException ( Exception oEx, int iCount )
  {
    // End of stream is fatal but expected, so nothing is logged. Compressed-stream CRC errors and
    // out-of-range indexes are also fatal, because later items can no longer be located reliably.
    // Other errors only skip the item.
    if ( oEx.Message.IndexOf ( "Unable to read beyond the end of the stream." ) != -1 )
    {
      return true;
    }

    bool bFatal = false;
    Utils.WriteLine ( "Failed to Decompress item #{0} due to error: {1}", iCount, oEx.ToString () );

    if ( oEx.Message.IndexOf ( "input stream crc error" ) != -1 )
      bFatal = true;
    if ( oEx.Message.IndexOf ( "Index was outside the bounds of the array" ) != -1 )
      bFatal = true;

    if ( bFatal )
      Utils.WriteLine ( "FATAL Error - aborting decompression!" );

    return bFatal;
  }


  /// <summary>
  /// Writes all headers: HEADER + DICTIONARY
  /// </summary>
  /// <param name="oBW"></param>
  public void WriteHeaderWithGlobalDictionary ( BinaryWriter oBW )
  {
    HKomHeader oHKH = new HKomHeader ();
    oHKH.WriteHeader ( oBW );
    oDict.SaveDict ( oBW );
  }

  /// <summary>
  /// Reset Add Mode for Global Dictionary
  /// </summary>
  /// <param name="bMode"></param>
  public void SetGlobalDictReadMode ( bool bMode )
  {
    if ( oDict != null )
      oDict.bReadOnly = bMode;
  }

 

  /// <summary>
  /// Decompresses uncompressed data file that stores non-compressed global dictionary,
  /// then decides on most frequently matched chunks withing dictionary and compresses 
  /// it using global compression algorithm
  /// </summary>
  /// <param name="sFileName"></param>
  /// <param name="sOutFile"></param>
  /// <returns>true if processed not aborted</returns>
  public bool GlobalisePreProcessedFile ( string sFileName, string sFinalFile )
  {
    FileIO oIn = new FileIO ();
    oIn.OpenFileForBinaryReading ( sFileName );

    HKomHeader oHKH = new HKomHeader ();
    try
    {
      oHKH.ReadHeader ( oIn.oBR );
      oDict = new HKomDict ( GLOBAL_DICT_CAPACITY, true );
      oDict.LoadDict ( oIn.oBR );
    }
    catch
    {
      // the caller's loop goes on to the next file, so this one is released first
      oIn.CloseFile ();
      throw;
    }
    // The first item's position, just past the header and dictionary. The second pass seeks back
    // here.
    long lMarker = oIn.oBR.BaseStream.Position;

    ProgressIndicator oPI = new ProgressIndicator ( 100 );
    HKomDict oSharedDictCompressed;
    uint iCount = 0;

    oSharedDictCompressed = new HKomDict ( oDict, LOCAL_DICT_CAPACITY, false );
    HKomDataItem oItem = new HKomDataItem ( oSharedDictCompressed );

    int iLastError = 0;
    bool bErrorAbort = false;
    DateTime oLastPause = DateTime.Now;
    int iCallback = 0;
    iOriginalSize = 0;
    while ( true )
    {
      iCallback++;

      if ( bAbort )
      {
        break;
      }

      // Stops at end of stream, because the header's document count is not used in this pass.
      if ( oIn.oBR.BaseStream.Position >= oIn.oBR.BaseStream.Length )
      {
        break;
      }
      if ( iCount >= MAX_COUNT && MAX_COUNT > 0 )
      {
        break;
      }

      if ( iCallback > 0 && iCallback % 100 == 0 )
        CallBack ( 1, (int)oIn.oBR.BaseStream.Length, (int)oIn.oBR.BaseStream.Position );


      if ( bConsole )
        oPI.CountOne ();

      if ( WORK_SLICE  > 0 && DateTime.Compare ( DateTime.Now, oLastPause.AddMilliseconds ( WORK_SLICE ) ) > 0 )
      {
        Thread.Sleep ( WORK_DELAY );
        oLastPause = DateTime.Now;
      }
      try
      {
        oItem.Reset();
        GlobalisePreProcessedItem ( oItem, oIn.oBR );
        // Only consecutive failures count. Any success resets the counter, and more than
        // MAX_CONSEQ_ERRORS in a row aborts the whole file.
        iLastError = 0;
        iCount++;

      }
      catch ( Exception x )
      {
        iLastError++;
        if ( iLastError > MAX_CONSEQ_ERRORS )
        {
          Utils.WriteLine ( "Too many consequitive errors during globalisation process!" );
          bAbort = bErrorAbort = true;
          break;
        }

        if ( x.Message.IndexOf ( "Unable to read beyond the end of the stream." ) != -1 )
        {
          break;
        }

        Utils.WriteLine ( "Failed to globalise item #{0} due to {1}", iCount, x.ToString () );
      }
    }

    if ( !bAbort )
    {
      // The first pass fixes the document count and original size. GlobaliseFile then rereads the
      // same items, now against the enlarged dictionary, and writes the final file.
      oHKH.uiDocs = iCount;
      oHKH.ulOriginalFileSize = (uint)iOriginalSize;
      oIn.oBR.BaseStream.Seek ( lMarker, SeekOrigin.Begin );
      GlobaliseFile ( oHKH, oIn, sFinalFile );
    }

    oIn.CloseFile();
    bool bDone = !bAbort;
    // too many errors abort this file only, so the next file starts afresh
    if ( bErrorAbort )
      bAbort = false;
    return bDone;
  }

  /// <summary>
  /// Compresses oFile and saves as outFile
  /// </summary>
  /// <param name="oFile"> handle to uncompressed data </param>
  /// <param name="sOutFile"> file to write compressed data to </param>
  /// <returns> true if process not aborted</returns>
  public bool CompressFile ( string sFileName, string sOutFile, string sFinalFile )
  {
    FileInfo oFI = new FileInfo ( sFileName );

    PrepareGlobalDict ( Path.Combine ( Path.GetDirectoryName ( sFinalFile ), "gdict_tmp.hk" ) );
    URLDataBarrel oOut, oIn;
    oIn = new URLDataBarrel ( sFileName );
    oOut = new URLDataBarrel ();
    oOut.OpenNewFileForWriting ( sOutFile );
    URLDataBarrel oIndex = new URLDataBarrel ();

    HKomHeader oHKH = new HKomHeader ();
    oHKH.ulOriginalFileSize = (ulong)oFI.Length;
    // Without globalisation the header and dictionary go straight into the output, and the
    // dictionary is frozen so every item encodes against the same saved literals. With
    // globalisation, sOutFile is only an intermediate file without a header, and GlobaliseFile
    // writes the header to sFinalFile.
    if ( !bGlobalise )
    {
      oHKH.WriteHeader ( oOut.oFile.oBW );

      oDict.SaveDict ( oOut.oFile.oBW );
      oDict.bReadOnly = true;
    }

    URLDataItem oItem;
    DataFilter_HTML oDFH = new DataFilter_HTML ();

    ProgressIndicator oPI = new ProgressIndicator ( 100 );
    DateTime oLastPause = DateTime.Now;

    int iCnt = 0;
    int iCntSkip = 0;
    int iCallback = 0;

    // One memory buffer is reused for every item. oBR and oBW share it, and each item overwrites
    // it from position 0.
    MemoryStream oMS = new MemoryStream ();

    BinaryReader oBR = new BinaryReader ( oMS );
    BinaryWriter oBW = new BinaryWriter ( oMS );


    int iErrorCount = 0;
    try
    {
      HKomDict oSharedDictCompressed = new HKomDict ( oDict, LOCAL_DICT_CAPACITY, false );

      DateTime oLast = DateTime.Now;
      long lUncompressed = 0;

      HKomDataItem oHItem = new HKomDataItem ( oSharedDictCompressed );

      while ( (oItem = oIn.LoadNext ()) != null )
      {
        // The counter is incremented before the abort and callback checks, so the callback fires
        // on every 100th item read, including skipped ones.
        if ( iCallback++ >= MAX_COUNT && MAX_COUNT > 0 )
        {
          break;
        }

        if ( bAbort )
        {
          break;
        }

        if ( iCallback > 0 && iCallback % 100 == 0 )
          CallBack ( 0, (int)oIn.oFile.oBR.BaseStream.Length, (int)oIn.oFile.oBR.BaseStream.Position );

        if ( WORK_SLICE > 0 && DateTime.Compare ( DateTime.Now, oLastPause.AddMilliseconds ( WORK_SLICE ) ) > 0 )
        {
          Thread.Sleep ( WORK_DELAY );
          oLastPause = DateTime.Now;
        }

        if ( bConsole && oPI.CountOne () )
        {
          Utils.Write ( "({0} skipped/{1} parsed/{2} KB chunks/ {3} GDictEn / {4} secs / {5} KB)",
            iCntSkip, iCnt, lGlobalMatchedBytes / 1024, oDict.GetNumberOfLiterals (),
            (DateTime.Now.Ticks - oLast.Ticks) / TimeSpan.TicksPerSecond, lUncompressed / 1024 );
          oLast = DateTime.Now;
          lUncompressed = 0;
        }

        lUncompressed += oItem.bData.Length;

        try
        {
          oHItem.Reset();
          if ( DecideCompression ( oHItem, oOut, oDFH, oItem, oBR, oBW, oMS ) )
          {
            iCnt++;
            // Both success and raw storage reset the error run. Only exceptions escaping
            // DecideCompression count toward the limit.
            iErrorCount = 0;
            continue;
          }

          iErrorCount = 0;
        }
        catch ( Exception x )
        {
          Utils.WriteLine ( "Failure inside doc parse loop: " + x.ToString () );
          iErrorCount++;
          // More than 50 consecutive failures leaves the main loop through the outer catch. The
          // header statistics and file closing below still run.
          if ( iErrorCount > 50 )
            throw new Exception ( "Too many consequitive errors during compression!" );
        }

        iCntSkip++;
      }
    }
    catch ( Exception x )
    {
      Utils.WriteLine ( "Failure inside main loop: " + x.ToString () );
    }

    // The temporary output carries no global dictionary yet. GlobaliseFile overwrites this with
    // the real literal count.
    oHKH.ulGlobalDictSize = 0;
    // The count includes documents stored raw, because every document occupies one item in the
    // output.
    oHKH.uiDocs = (uint)(iCntSkip + iCnt);

    oHKH.ulHeadersSize = (ulong)oDict.lHeadersSize;
    oHKH.ulByteCodeSize = (ulong)oDict.lByteCodeSize;
    oHKH.ulLocalDictSize = (ulong)oDict.lLiteralsSize;
    oHKH.ulUncompressedSize = (ulong)oDict.lUncompressedSize;

    if ( oOut != null )
      oOut.CloseFile ();

    if ( oIn != null )
      oIn.CloseFile ();

    if ( bLowMem && oDict.oLitFile != null )
      oDict.oLitFile.CloseFile ();

    if ( oDict.bStats )
    {
      FileIO oStat = new FileIO ();
      string sFileStat = Path.Combine ( Path.GetDirectoryName ( sOutFile ), "dict.txt" );
      bool bExist = File.Exists ( sFileStat );
      oStat.OpenFileForWriting ( sFileStat );
      oDict.DumpStats ( oStat, bExist );
      if ( oStat != null )
        oStat.CloseFile ();
    }



    if ( oIndex != null )
      oIndex.CloseFile ();

    if ( bConsole )
    {
      Utils.WriteLine ( "\nGlobally matched chunks that can save: {0} bytes\n",
        Utils.MakeNiceNumber ( lGlobalMatchedBytes ) );
      oDict.PrintDictStats ();
    }

    if ( !bAbort && bGlobalise )
    {
      FileIO oInNow = new FileIO ();
      oInNow.OpenFileForBinaryReading ( sOutFile );
      GlobaliseFile ( oHKH, oInNow, sFinalFile );
      oInNow.CloseFile ();
      // now remove temp file
      try
      {
        // The intermediate file is deleted only after the final file has been written. A failed
        // delete is logged, not thrown.
        if ( File.Exists ( oOut.sFileName ) )
          File.Delete ( oOut.sFileName );
      }
      catch
      {
        Utils.WriteLine ( "Failed to delete temporary file {0}", oOut.sFileName );
      }
    }
    return !bAbort;
  }

  /// <summary>
  /// Decides if chunk of data should be comressed with global algorithm or stored raw,
  /// and does whatever is necessary.
  /// </summary>
  /// <param name="oDataOut"></param>
  /// <param name="oItem"></param>
  /// <param name="oBR"></param>
  /// <param name="oBW"></param>
  /// <param name="oMS"></param>
  /// <returns></returns>
  public bool DecideCompression ( HKomDataItem oHItem, URLDataBarrel oDataOut,
    DataFilter_HTML oDFH, URLDataItem oItem, BinaryReader oBR, BinaryWriter oBW, MemoryStream oMS )
  {
    int iLen = -1;
    oHItem.iOriginalSize = oItem.bData.Length;
    // Only these result codes with a supported content type are parsed. Everything else, including
    // parse failures or a -1 from CompressItem, is stored raw, so every input document still
    // produces exactly one output item.
    switch ( oItem.oResultCode )
    {
      case WebCrawlerWorkerResultCode.EmptyResult:
      case WebCrawlerWorkerResultCode.DownloadedSuccessfully:
      case WebCrawlerWorkerResultCode.CutBecausePageTooBig:
      case WebCrawlerWorkerResultCode.ProtocolError:
        try
        {
          if ( oDFH.IsSupportedContentType ( oItem.sContentType ) )
          {
            iLen = CompressItem ( oHItem, oItem, oBW );
            if ( iLen != -1 )
            {
              oDataOut.WriteDataItem ( oMS, iLen );
              return true;
            }
          }
        }
        catch
        {
          // An exception while compressing falls through to raw storage instead of failing the
          // document.
          break;
        }
        break;
    }
    oDict.AddEntry ( "Skipped-Documents", oItem.bData.Length, "Document" );
    iLen = WriteRawData ( oHItem, oItem, oBW );

    oDataOut.WriteDataItem ( oMS, iLen );
    return false;
  }


  /// <summary>
  /// Globalises all raw files in list of files
  /// </summary>
  /// <param name="oFiles"></param>
  public void GlobaliseFiles ( ArrayList oFiles )
  {
    // compressing a raw file with globalisation on globalises it
    bGlobalise = true;
    CompressFiles ( oFiles );
  }

  /// <summary>
  /// Globalises all dictionaries in list of Parser Outpur files
  /// </summary>
  /// <param name="oFiles"></param>
  public void GlobalisePreProcessedFiles ( ArrayList oFiles )
  {
    int iPos = 0;

    foreach ( string s in oFiles )
    {
      try
      {
        Utils.Write ( "Doing file {0}: {1} out of {2}...\n",
          Path.GetFileName ( s ), ++iPos, oFiles.Count );

        DateTime oTime = DateTime.Now;
        string sFile2 = Path.Combine ( Path.GetDirectoryName ( s ),
          Path.GetFileNameWithoutExtension ( s ) + "_parsed_gb.hk" );
        GlobalisePreProcessedFile ( s, Path.Combine ( Path.GetDirectoryName ( s ),
          Path.GetFileNameWithoutExtension ( s ) + "_parsed.gz" ) );
        Utils.WriteLine ( "" );
        Utils.WriteLine ( "Time taken: {0} secs", (DateTime.Now.Ticks - oTime.Ticks) * 0.0000001 );
      }
      catch ( Exception x )
      {
        Utils.WriteLine ( "Exception in file " + Path.GetFileName ( s ) + ": " + x.ToString () );
        Utils.ReadLine ( "" );
      }
    }
  }

  /// <summary>
  /// Gets size of original data processed
  /// </summary>
  /// <returns></returns>
  public int GetOriginalSize ()
  {
    return iOriginalSize;
  }


  /// <summary>
  /// Compresses all raw files in list of files
  /// </summary>
  /// <param name="oFiles"></param>
  public void CompressFiles ( ArrayList oFiles )
  {
    int iPos = 0;

    foreach ( string s in oFiles )
    {
      try
      {
        // Skips outputs of earlier runs, which end in "_parsed", so they are not compressed a
        // second time.
        if ( s.IndexOf("_parsed") != -1 )
        {
          continue;
        }
        Utils.Write ( "Doing file {0}: {1} out of {2}...\n",
          Path.GetFileName ( s ), ++iPos, oFiles.Count );

        DateTime oTime = DateTime.Now;
        string sFile2 = Path.Combine ( Path.GetDirectoryName ( s ),
          Path.GetFileNameWithoutExtension ( s ) + "_parsed.hk" );
        CompressFile ( s, sFile2, Path.Combine ( Path.GetDirectoryName ( s ),
          Path.GetFileNameWithoutExtension ( s ) + "_parsed.gz" ) );
        Utils.WriteLine ( "" );
        Utils.WriteLine ( "Time taken: {0} secs", (DateTime.Now.Ticks - oTime.Ticks) * 0.0000001 );
      }
      catch ( Exception x )
      {
        Utils.WriteLine ( "Exception in file " + Path.GetFileName ( s ) + ": " + x.ToString () );
        Utils.ReadLine ( "" );
      }
    }
  }



  /// <summary>
  /// Compresses URLDataItem and stores compressed HK item into buffer, starting
  /// at Position 0 (caller needs to keep note of buffer length)
  /// </summary>
  /// <param name="oItem"></param>
  /// <param name="p_oBW"></param>
  /// <returns>raw length used or -1 if should use non-compressed instead</returns>
  public int CompressItem ( HKomDataItem oHItem, URLDataItem oItem, BinaryWriter p_oBW)
  {
    // Writes from position 0 of the shared buffer. The returned length is the valid byte count.
    p_oBW.BaseStream.Position = 0;

    try
    {
      HTMLchunk oP;

      if ( oDict.bStats )
        oDict.AddEntry ( "HTML-Documents", oItem.bData.Length, "Document" );

      oHItem.WriteHeaders ( oItem );

      oHItem.oByteCodeBW.BaseStream.Position = 0;
      oHP.bReturnSplitWords = false;
      oHP.Init ( oItem.bData );
      oHP.SetChunkHashMode ( false );

      Uri oBaseURI = null;
      try
      {
        // The response URL takes priority over the original URL. If neither parses as a URI, -1
        // sends the document to raw storage.
        oBaseURI = new Uri ( oItem.sResponseURL != "" ? oItem.sResponseURL : oItem.sOriginalURL );
      }
      catch ( UriFormatException )
      {
        return -1;
      }
      SetDefaultCharset ();
      SetCharSet ( oItem, oItem.sCharset );

      bool bScript = false;

      DateTime oCutOff = DateTime.Now;

      while ( (oP = oHP.ParseNext ( bScript )) != null )
      {
        oP.Finalise ();

        switch ( oP.oType )
        {
          case HTMLchunkType.CloseTag:
            // The cheap first-letter test avoids two string compares for most tags. Text inside
            // script and style is parsed without HTML tag recognition until the matching close
            // tag.
            if ( oP.sTag.Length > 0 && oP.sTag[0] == 's' )
            if ( oP.sTag == "script" || oP.sTag == "style" )
            {
              bScript = false;
              oHP.bReturnSplitWords = false;
            }
            oHItem.oLocalDict.WriteHTMLChunk ( oHItem.oByteCodeBW, oP );
            break;
          case HTMLchunkType.OpenTag:
            if ( oP.sTag.Length > 0 && oP.sTag[0] == 's' )
            if ( oP.sTag == "script" || oP.sTag == "style" )
              bScript = true;

            oHItem.oLocalDict.WriteHTMLChunk ( oHItem.oByteCodeBW, oP );
            break;
          case HTMLchunkType.Text:
          case HTMLchunkType.Comment:
            // Empty text and comment chunks are dropped and never reach the byte code.
            if ( oP.iHTMLen > 0 )
              oHItem.oLocalDict.WriteHTMLChunk ( oHItem.oByteCodeBW, oP );
            break;
        }
      }

      oHItem.iByteCodeLen = (int)oHItem.oByteCodeBW.BaseStream.Position;
      oHItem.Save ( p_oBW );

      int iRes = (int)p_oBW.BaseStream.Position;
      // A result is rejected only when it is both over 5000 bytes and more than 10% larger than
      // the input. For example, a 10000-byte page giving 11001 bytes goes raw, while a 3000-byte
      // page giving 4900 bytes is kept.
      if ( iRes > 5000 && iRes > oItem.bData.Length * 1.1) //not more than 10% larger and not more than 5k
      {
        return -1;
      }

      // Dictionary literals are offered for globalisation only after the size check, so rejected
      // documents never feed the global dictionary.
      if ( bGlobalise )
        GlobaliseDictionary ( oHItem );
      return iRes;
    }
    catch ( Exception x )
    {
      Utils.WriteLine ( "Could not parse item due to: {0}", x.ToString () );
    }

    return -1;
  }


  /// <summary>
  /// Checks that chunk is not fixed with enough matches to be shared between different
  /// files
  /// </summary>
  /// <param name="sData"></param>
  /// <returns>true if chunk matched in memory with high enough frequency and substituted
  /// with dictionary reference</returns>
  bool CheckChunk ( string sData, HKomDict oDict )
  {
    if ( !bGlobalise)
      return false;

    // Chunks shorter than MIN_GLOBAL_CHUNK_LENGTH (7 by default) are never shared. A chunk's first
    // sighting is only recorded, and the second and later sightings add it to the dictionary. The
    // result is true for those later sightings.
    if ( sData.Length >= MIN_GLOBAL_CHUNK_LENGTH )
    {
      ulong ulHash = oGlobalChunks.GetHash ( sData );
      uint uiID = oGlobalChunks.GetHashID ( sData );

      if ( !oGlobalChunks.Contains ( ulHash, uiID ) )
        oGlobalChunks.Add ( ulHash, uiID, 0 );
      else
      {
        bool bExist = false;
        oDict.AddLiteralWithHash ( sData, ref bExist, false, ulHash );
        return true;
      }
    }

    return false;
  }


  /// <summary>
  /// Adds URL to oURLs, resolves relative links with oBaseUri
  /// </summary>
  /// <param name="?"></param>
  /// <returns></returns>
  string AddURL ( string sURL, Uri oBaseUri, Hashtable oURLs, ArrayList oLocalURLs )
  {
    try
    {
      // The fragment is dropped so that links differing only after '#' resolve to the same entry.
      if ( sURL.IndexOf ( '#' ) != -1 )
        sURL = sURL.Substring ( 0, sURL.IndexOf ( '#' ) );

      Uri oURL = new Uri ( oBaseUri, sURL.Trim (), true );

      // Only http links are recorded. Other schemes and unparsable links return an empty string.
      if ( oURL.Scheme == "http" )
      {
        if ( !oURLs.Contains ( oURL.AbsoluteUri ) )
        {
          // The value stored with each URL is its insertion order. The first URL gets 0.
          oURLs.Add ( oURL.AbsoluteUri, oURLs.Count );
          oLocalURLs.Add ( oURL.AbsoluteUri );

        }
        return oURL.AbsoluteUri;
      }
    }
    catch { }

    return "";
  }


  /// <summary>
  /// Get CharSet from oItem.sCharset or sData
  /// If not found - use default
  /// </summary>
  void SetCharSet ( URLDataItem oItem, string sData )
  {
  }

  void SetDefaultCharset ()
  {
  }

}
}
