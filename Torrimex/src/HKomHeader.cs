using System;
using System.IO;

namespace Torrimex
{
/// <summary>
/// Header of an HKom file: magic letters and version, then the document count and sizes
/// </summary>
public class HKomHeader
{
  static char[] MAGIC_LETTERS = { 'H', 'K' };
  static string VERSION = ((int)HKomVersions.Version10) + ".0";

  /// <summary>
  /// Number of documents, 0 if unknown
  /// </summary>
  public uint uiDocs = 0;
  public ulong ulOriginalFileSize = 0;
  public ulong ulGlobalDictSize = 0;
  public ulong ulHeadersSize = 0;
  public ulong ulByteCodeSize = 0;
  public ulong ulLocalDictSize = 0;
  public ulong ulUncompressedSize = 0;

  public void WriteHeader ( BinaryWriter oBW )
  {
    Utils.WriteHeader ( oBW, MAGIC_LETTERS, VERSION );
    oBW.Write ( uiDocs );
    oBW.Write ( ulOriginalFileSize );
    oBW.Write ( ulGlobalDictSize );
    oBW.Write ( ulHeadersSize );
    oBW.Write ( ulByteCodeSize );
    oBW.Write ( ulLocalDictSize );
    oBW.Write ( ulUncompressedSize );
  }

  /// <summary>
  /// Throws if the data is not an HKom header
  /// </summary>
  public void ReadHeader ( BinaryReader oBR )
  {
    Utils.ReadHeader ( oBR, MAGIC_LETTERS, VERSION );
    uiDocs = oBR.ReadUInt32 ();
    ulOriginalFileSize = oBR.ReadUInt64 ();
    ulGlobalDictSize = oBR.ReadUInt64 ();
    ulHeadersSize = oBR.ReadUInt64 ();
    ulByteCodeSize = oBR.ReadUInt64 ();
    ulLocalDictSize = oBR.ReadUInt64 ();
    ulUncompressedSize = oBR.ReadUInt64 ();
  }
}
}
