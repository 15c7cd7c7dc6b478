/*
 * Packs a literal's dictionary index into a code of one to four bytes. The first byte holds a
 * locality flag in bit 0 and a 7-bit index above it. Three index values act as marks that say one,
 * two or three more bytes follow. SetIndex picks the shortest form, Save and Load write and read
 * it, and GetIndex rebuilds the original number.
 */
using System.Collections.Specialized;
using System.IO;

namespace Torrimex
{
internal partial class HKomLiteralByte
{
  const int INDEX_LOCALITY = 1;
  const int INDEX_BITS = 7;
  const int EXTINDEX_BITS = 8;
  const int INDEX_LOCALITY_MAX = 1;
  const int INDEX_MAX = 127;
  const int EXTINDEX_MAX = 255;
  /// <summary>
  /// Index values 125 to 127 are reserved as marks, so only indexes 0 to 124 are stored directly in
  /// the first byte.
  /// </summary>
  const byte EXTENDED_INDEX_MARK = 127;
  const byte SUPER_INDEX_MARK = 126;
  const byte SUPER_DUPER_INDEX_MARK = 125;
  /// <summary>
  /// Equals 125 plus the 255 values of the extended byte; indexes from here up need one of the
  /// super forms.
  /// </summary>
  static int MAX_COMBINED_INDEX = 380;

  BitVector32 oBits;
  BitVector32.Section oLocality;
  BitVector32.Section oIndex;
  BitVector32.Section oExtIndex;
  /// <summary>
  /// Kept outside the bit vector because super indexes can need more than the 16 bits the sections
  /// cover.
  /// </summary>
  int uiSuperIndex;

  public bool bLocality
  {
    get
    {
      return (oBits[oLocality] == 1);
    }
    set
    {
      oBits[oLocality] = value ? 1 : 0;
    }
  }

  /// <summary>
  /// Saves data into BinaryWriter
  /// </summary>
  /// <param name="oBW"></param>
  /// <returns>number of raw bytes used</returns>
  public int Save ( BinaryWriter oBW )
  {
    oBW.Write ( GetByte () );

    switch ( iIndex )
    {
      case EXTENDED_INDEX_MARK:
        oBW.Write ( iExtIndex );
        // Counts the mark byte plus the extended byte.
        return 2;
      case SUPER_INDEX_MARK:
        oBW.Write ( (ushort)uiSuperIndex );
        return 3;
      case SUPER_DUPER_INDEX_MARK:
        Utils.Write24Bits ( oBW, (uint)uiSuperIndex );
        return 4;
    }
    return 1;
  }
 
  /// <summary>
  /// Loads data from BinaryReader
  /// </summary>
  /// <param name="oBR"></param>
  public void Load ( BinaryReader oBR )
  {
    // SetData replaces every bit with this one byte, so the extended index stays zero until the
    // mark calls for the next byte.
    SetData ( oBR.ReadByte () );

    switch ( iIndex )
    {
      case EXTENDED_INDEX_MARK:
        iExtIndex = oBR.ReadByte ();
        break;
      case SUPER_INDEX_MARK:
        uiSuperIndex = oBR.ReadUInt16 ();
        break;
      case SUPER_DUPER_INDEX_MARK:
        uiSuperIndex = Utils.Read24Bits ( oBR );
        break;
    }
  }

  byte iIndex
  {
    get
    {
      return (byte)oBits[oIndex];
    }
    set
    {
      oBits[oIndex] = value;
    }
  }
  byte iExtIndex
  {
    get
    {
      return (byte)oBits[oExtIndex];
    }
    set
    {
      oBits[oExtIndex] = value;
    }
  }

  /// <summary>
  /// Gets index that corresponds to Index Mapping in header
  /// Takes into account extended and super indexes
  /// </summary>
  /// <returns></returns>
  public int GetIndex ()
  {
    switch ( iIndex )
    {
      case EXTENDED_INDEX_MARK:
        // Example: index 200 is stored as mark 127 with extended byte 75, and 75 + 125 gives back
        // 200.
        return iExtIndex + (SUPER_DUPER_INDEX_MARK); //extended index follows
      case SUPER_INDEX_MARK:
      case SUPER_DUPER_INDEX_MARK:
        return uiSuperIndex; //super index follows
      default:
        return iIndex; // normal index will suffuce
    }
  }

  public void SetIndex ( int usIdx )
  {
    // Example: 124 is stored directly, 125 becomes mark 127 with extended byte 0, and 380 takes
    // the two-byte super form.
    if ( usIdx < SUPER_DUPER_INDEX_MARK )
      iIndex = (byte) usIdx;
    else
      if ( usIdx < MAX_COMBINED_INDEX )
      {
        iIndex = EXTENDED_INDEX_MARK;
        iExtIndex = (byte)(usIdx - SUPER_DUPER_INDEX_MARK);
      }
      else
      {
        // 0xFFFF itself and anything above it go to the three-byte form.
        if ( usIdx < 0xFFFF )
          iIndex = SUPER_INDEX_MARK;
        else
          iIndex = SUPER_DUPER_INDEX_MARK;

        uiSuperIndex = usIdx;
      }
  }

  public bool IsExtIndex ()
  {
    return iIndex == EXTENDED_INDEX_MARK;
  }

  public bool IsSuperIndex ()
  {
    return iIndex == SUPER_INDEX_MARK;
  }

  public void SetData ( ushort iValue )
  {
    // Builds a new vector, so a locality flag set before this call is lost.
    oBits = new BitVector32 ( iValue );
  }

  public HKomLiteralByte ( ushort iValue )
  {
    uiSuperIndex = 0;
    // The sections sit in order: locality in bit 0, index in bits 1 to 7, extended index in bits 8
    // to 15.
    oLocality = BitVector32.CreateSection ( INDEX_LOCALITY_MAX );
    oIndex = BitVector32.CreateSection ( INDEX_MAX, oLocality );
    oExtIndex = BitVector32.CreateSection ( EXTINDEX_MAX, oIndex );

    this.SetData ( iValue );
  }

  public HKomLiteralByte ( BinaryReader oBR )
  {
    uiSuperIndex = 0;
    oLocality = BitVector32.CreateSection ( INDEX_LOCALITY_MAX );
    oIndex = BitVector32.CreateSection ( INDEX_MAX, oLocality );
    oExtIndex = BitVector32.CreateSection ( EXTINDEX_MAX, oIndex );

    Load ( oBR );
  }

  public byte GetByte ()
  {
    return (byte)oBits.Data;
  }

  public ushort GetUShort ()
  {
    return (ushort)oBits.Data;
  }
}
}
