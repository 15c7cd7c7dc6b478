using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Torrimex
{
/// <summary>
/// One document of an HKom file: its headers, its local dictionary (layered over the shared one)
/// and either its byte code or its raw bytes
/// </summary>
public class HKomDataItem
{
  public HKomDict oLocalDict = null;

  MemoryStream oByteCode = new MemoryStream ();
  public BinaryWriter oByteCodeBW = null;
  public int iByteCodeLen = 0;
  /// <summary>
  /// True when the byte code holds the document's raw bytes
  /// </summary>
  public bool bNoByteCode = false;
  public int iOriginalSize = 0;

  ArrayList oKeys = new ArrayList ();
  ArrayList oValues = new ArrayList ();

  HKomMainByte oByte = new HKomMainByte ( 0 );
  HKomParamByte oParam = new HKomParamByte ( 0 );
  HKomParamValueByte oValue = new HKomParamValueByte ( 0 );

  public HKomDataItem ( HKomDict p_oLocalDict )
  {
    oLocalDict = p_oLocalDict;
    oByteCodeBW = new BinaryWriter ( oByteCode );
  }

  /// <summary>
  /// Empties the item and its local dictionary for the next document
  /// </summary>
  public void Reset ()
  {
    oLocalDict.Reset ();
    oKeys.Clear ();
    oValues.Clear ();
    oByteCode.Position = 0;
    iByteCodeLen = 0;
    bNoByteCode = false;
    iOriginalSize = 0;
  }

  /// <summary>
  /// Takes the document's headers, in their order
  /// </summary>
  public void WriteHeaders ( URLDataItem oItem )
  {
    oKeys.Clear ();
    oValues.Clear ();
    oKeys.AddRange ( oItem.oAllKeys );
    oValues.AddRange ( oItem.oAllValues );
  }

  public void Save ( BinaryWriter oBW )
  {
    oBW.Write ( oKeys.Count );
    for ( int i = 0; i < oKeys.Count; i++ )
    {
      oBW.Write ( (string)oKeys[i] );
      oBW.Write ( (string)oValues[i] );
    }

    oBW.Write ( iOriginalSize );
    oBW.Write ( bNoByteCode );
    oLocalDict.SaveDict ( oBW );
    oBW.Write ( iByteCodeLen );
    oBW.Write ( oByteCode.GetBuffer (), 0, iByteCodeLen );
  }

  /// <summary>
  /// Loads the item written by Save; its local dictionary is layered over oSharedDict
  /// </summary>
  public void Load ( BinaryReader oBR, HKomDict oSharedDict )
  {
    int iHeaders = oBR.ReadInt32 ();
    for ( int i = 0; i < iHeaders; i++ )
    {
      oKeys.Add ( oBR.ReadString () );
      oValues.Add ( oBR.ReadString () );
    }

    iOriginalSize = oBR.ReadInt32 ();
    bNoByteCode = oBR.ReadBoolean ();
    oLocalDict.oBaseDict = oSharedDict;
    oLocalDict.LoadDict ( oBR );

    iByteCodeLen = oBR.ReadInt32 ();
    byte[] bByteCode = oBR.ReadBytes ( iByteCodeLen );
    if ( bByteCode.Length != iByteCodeLen )
      throw new EndOfStreamException ( "Unable to read beyond the end of the stream." );

    oByteCode.Position = 0;
    oByteCodeBW.Write ( bByteCode );
  }

  /// <summary>
  /// Rewrites references to local literals that the shared dictionary holds into references to
  /// the shared ones, so that SaveDict writes "" for them
  /// </summary>
  public void Globalise ( HKomDict oSharedDict )
  {
    if ( bNoByteCode )
      return;

    BinaryReader oBR = new BinaryReader ( new MemoryStream ( oByteCode.ToArray (), 0, iByteCodeLen ) );
    MemoryStream oOut = new MemoryStream ();
    BinaryWriter oBW = new BinaryWriter ( oOut );

    while ( oBR.BaseStream.Position < iByteCodeLen )
    {
      oByte.Load ( oBR );
      // text and comment bytes are never typed, whatever their index type bit says
      if ( oByte.bLocality && (!oByte.bTag || !oByte.bIndexType) && oLocalDict.IsGlobalised ( oByte.GetIndex () ) )
      {
        oByte.bLocality = false;
        oByte.SetIndex ( oLocalDict.GetGlobalIndex ( oByte.GetIndex () ) );
      }
      oByte.Save ( oBW );

      if ( !oByte.bTag || oByte.iType != HKomMainByteType.OpenTagWithParams )
        continue;

      do
      {
        oParam.Load ( oBR );
        if ( oParam.bLocality && !oParam.bIndexType && oLocalDict.IsGlobalised ( oParam.GetIndex () ) )
        {
          oParam.bLocality = false;
          oParam.SetIndex ( oLocalDict.GetGlobalIndex ( oParam.GetIndex () ) );
        }
        oParam.Save ( oBW );

        if ( oParam.bValue )
        {
          oValue.Load ( oBR );
          if ( oValue.bLocality && !oValue.bIndexType && oLocalDict.IsGlobalised ( oValue.GetIndex () ) )
          {
            oValue.bLocality = false;
            oValue.SetIndex ( oLocalDict.GetGlobalIndex ( oValue.GetIndex () ) );
          }
          oValue.Save ( oBW );
        }
      }
      while ( !oParam.bLast );
    }

    oByteCode.Position = 0;
    oByteCodeBW.Write ( oOut.GetBuffer (), 0, (int)oOut.Length );
    iByteCodeLen = (int)oOut.Length;
  }

  /// <summary>
  /// Writes the document as a text record of URLDataBarrel: the delimiter, "Key: value" lines, a
  /// blank line, the body, then two line breaks
  /// </summary>
  public void DeCompress ( BinaryWriter oBW )
  {
    byte[] bBody;
    string sLengthKey = "";

    if ( bNoByteCode )
      bBody = new MemoryStream ( oByteCode.GetBuffer (), 0, iByteCodeLen ).ToArray ();
    else
    {
      bBody = HTMLparser.oByteChars.GetBytes ( RebuildHTML () );

      // the rebuilt HTML may differ in length: the length header that URLDataBarrel.LoadNext reads
      // gets the body's length
      URLDataItem oHeaders = new URLDataItem ();
      for ( int i = 0; i < oKeys.Count; i++ )
        oHeaders.AddHeader ( (string)oKeys[i], (string)oValues[i] );
      sLengthKey = oHeaders.oHeaders.GetInt ( "WebCrawler_ActualLength", -1 ) >= 0 ? "webcrawler_actuallength" : "content-length";
    }

    StringBuilder oSB = new StringBuilder ();
    oSB.Append ( URLDataBarrel.DATA_DELIMITER + Utils.CRLF );
    for ( int i = 0; i < oKeys.Count; i++ )
      oSB.Append ( oKeys[i] + ": " + (((string)oKeys[i]).ToLower () == sLengthKey ? bBody.Length.ToString () : oValues[i]) + Utils.CRLF );
    oSB.Append ( Utils.CRLF );

    oBW.Write ( Encoding.Default.GetBytes ( oSB.ToString () ) );
    oBW.Write ( bBody );
    oBW.Write ( Encoding.Default.GetBytes ( Utils.CRLF + Utils.CRLF ) );
  }

  /// <summary>
  /// Reads the byte code that HKomDict.WriteHTMLChunk wrote back into HTML
  /// </summary>
  string RebuildHTML ()
  {
    BinaryReader oBR = new BinaryReader ( new MemoryStream ( oByteCode.GetBuffer (), 0, iByteCodeLen ) );
    StringBuilder oSB = new StringBuilder ();

    while ( oBR.BaseStream.Position < iByteCodeLen )
    {
      oByte.Load ( oBR );

      // text and comments
      if ( !oByte.bTag )
      {
        oSB.Append ( oLocalDict.GetLiteral ( oByte.GetIndex (), oByte.bLocality ) );
        continue;
      }

      switch ( oByte.iType )
      {
        case HKomMainByteType.ClosedTag:
          oSB.Append ( "</" + oLocalDict.GetLiteralForType ( oByte.bIndexType, oByte.GetIndex (), "CloseTag", oByte.bLocality ) + ">" );
          break;

        case HKomMainByteType.OpenTag:
          oSB.Append ( "<" + oLocalDict.GetLiteralForType ( oByte.bIndexType, oByte.GetIndex (), "OpenTag", oByte.bLocality ) + ">" );
          break;

        default:
          string sTag = oLocalDict.GetLiteralForType ( oByte.bIndexType, oByte.GetIndex (), "OpenTagWithParams", oByte.bLocality );
          oSB.Append ( "<" + sTag );
          do
          {
            oParam.Load ( oBR );
            string sParam = oLocalDict.GetLiteralForType ( oParam.bIndexType, oParam.GetIndex (), "TagParam" + HKomDict.TYPE_DELIM + sTag, oParam.bLocality );
            oSB.Append ( " " + sParam );

            if ( oParam.bValue )
            {
              oValue.Load ( oBR );
              string sValue = oLocalDict.GetLiteralForType ( oValue.bIndexType, oValue.GetIndex (), "TagParamValue" + HKomDict.TYPE_DELIM + sParam, oValue.bLocality );
              // a value that holds both quote chars can only have been read unquoted
              string sQuote = sValue.IndexOf ( '"' ) == -1 ? "\"" : sValue.IndexOf ( '\'' ) == -1 ? "'" : "";
              oSB.Append ( "=" + sQuote + sValue + sQuote );
            }
          }
          while ( !oParam.bLast );
          oSB.Append ( ">" );
          break;
      }
    }

    return oSB.ToString ();
  }
}
}
