using System;
using System.Collections.Specialized;
using System.IO;

namespace Torrimex
{
    /////////////////////////////////////////////////////////////////////////////////////
    // Parameter bytefield used in PARAM/VALUE pair descriptor
    // This structure uses variable encoding to specify codebook index:
    // small indexes are kept in the byte itself, larger ones are followed by
    // an extended byte, a 16 bit or a 24 bit index
    /////////////////////////////////////////////////////////////////////////////////////
    partial class HKomParamByte
    {
        // sizes for various fields
        private const int VALUE_BITS=1;
        private const int LAST_BITS=1;
        private const int INDEX_LOCALITY=1;
        private const int INDEX_TYPE=1;
        private const int INDEX_BITS=4;
        /// <summary>
        /// The four one-bit flags and the 4-bit index fill exactly the low byte that GetByte
        /// writes, so the 8-bit extended index sits in bits 8 to 15 and has to be written as its
        /// own byte.
        /// </summary>
        private const int EXTINDEX_BITS=8;

        // max values for fields - calculated based on BitVector32 implementation 
        private const int VALUE_MAX=(1<<VALUE_BITS)-1;
        private const int LAST_MAX=(1<<LAST_BITS)-1;
        private const int INDEX_LOCALITY_MAX=(1<<INDEX_LOCALITY)-1;
        private const int INDEX_TYPE_MAX=(1<<INDEX_TYPE)-1;
        private const int INDEX_MAX=(1<<INDEX_BITS)-1;
        private const int EXTINDEX_MAX=(1<<EXTINDEX_BITS)-1;

        // indexes
        private const Byte EXTENDED_INDEX_MARK=INDEX_MAX;
        private const Byte SUPER_INDEX_MARK=INDEX_MAX-1;
        /// <summary>
        /// The top three index values are reserved as markers: 15 means an extended byte follows,
        /// 14 a 16-bit index and 13 a 24-bit index. That leaves 0 to 12 stored inline, and
        /// MAX_COMBINED_INDEX comes to 13+255=268.
        /// </summary>
        private const Byte SUPER_DUPER_INDEX_MARK=INDEX_MAX-2;

        // maximum codebook value that can be handled
        private static int MAX_COMBINED_INDEX=SUPER_DUPER_INDEX_MARK+EXTINDEX_MAX; // maximum codebook value that can be handled

        // bitvector 32 and links to data sections
        private BitVector32 oBits;
        private BitVector32.Section oValue;
        private BitVector32.Section oLast,oLocality,oIndexType;
        private BitVector32.Section oIndex,oExtIndex;
        private int uiSuperIndex;

        // value bit
        public bool bValue
        {
            get
            {
                return oBits[oValue]==1;
            }
            set
            {
                oBits[oValue]= value ? 1 : 0 ;
            }
        }

        // type bit
        public bool bIndexType
        {
            get
            {
                return oBits[oIndexType]==1;
            }
            set
            {
                oBits[oIndexType]= value ? 1 : 0 ;
            }
        }


        // last bit
        public bool bLast
        {
            get
            {
                return oBits[oLast]==1;
            }
            set
            {
                oBits[oLast]= value ? 1 : 0 ;
            }
        }

        // locality bit
        public bool bLocality
        {
            get
            {
                return oBits[oLocality]==1;
            }
            set
            {
                oBits[oLocality]= value ? 1 : 0 ;
            }
        }


        // very simple save 
        public int Save(BinaryWriter oBW)
        {
            // GetByte keeps only the low 8 bits, so the extended index is written separately
            // below. The return value is the number of bytes written, from 1 to 4.
            oBW.Write(GetByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    oBW.Write(iExtIndex);
                    return 2;
                case (SUPER_INDEX_MARK):
                    // SetIndex picks this marker only for values below 0xffff, so the cast to
                    // UInt16 keeps the whole value. BinaryWriter writes it low byte first.
                    oBW.Write((UInt16)uiSuperIndex);
                    return 3;
                case (SUPER_DUPER_INDEX_MARK):
                    Utils.Write24Bits(oBW,(UInt32)uiSuperIndex);
                    return 4;
                default: // "normal" index
                    return 1;
            }
        }

        // load which goes along with it thr 
        public void Load(BinaryReader oBR)
        {
            // The header byte must be loaded first because the switch reads the marker from it.
            // Load then reads exactly the extra bytes Save wrote for that marker.
            SetData(oBR.ReadByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    iExtIndex=oBR.ReadByte();
                    break;
                case (SUPER_INDEX_MARK):
                    uiSuperIndex=oBR.ReadUInt16();
                    break;
                case (SUPER_DUPER_INDEX_MARK):
                    uiSuperIndex=Utils.Read24Bits(oBR);
                    break;
            }
        }

        // parameter
        private byte iIndex
        {
            get { return (byte)oBits[oIndex]; }
            set { oBits[oIndex]=value; }
        }

        // extended parameter
        private byte iExtIndex
        {
            get { return (byte)oBits[oExtIndex]; }
            set { oBits[oExtIndex]=value; }
        }

        // get index
        public int GetIndex()
        {
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    // This reverses the subtraction in SetIndex: an extended byte of 87 gives back
                    // 87+13=100.
                    return iExtIndex+SUPER_DUPER_INDEX_MARK;
                case (SUPER_INDEX_MARK):
                case (SUPER_DUPER_INDEX_MARK):
                    // uiSuperIndex is meaningful only under these two markers. Setting a small
                    // index later does not clear it.
                    return uiSuperIndex;
                default:
                    return iIndex;
            }
        }

        // set ignex- will use right values for main, extended, using 24 bit codebook if needed
        public void SetIndex(int usIdx)
        {
            // Ranges are 0 to 12 inline, 13 to 267 in the extended byte, 268 to 0xfffe as 16 bits,
            // and 0xffff and above as 24 bits.
            if (usIdx<SUPER_DUPER_INDEX_MARK)
                iIndex=(byte)usIdx;
            else if (usIdx<MAX_COMBINED_INDEX)
            {
                // INDEX_MAX is the same value as EXTENDED_INDEX_MARK. For example, 100 stores an
                // extended byte of 87, and extended bytes stay within 0 to 254.
                iIndex=INDEX_MAX;
                iExtIndex=(byte)(usIdx-SUPER_DUPER_INDEX_MARK);
            }
            else
            {
                // 0xffff itself does not take the 16-bit form and goes to 24 bits.
                if (usIdx<0xffff)
                    iIndex=SUPER_INDEX_MARK;
                else
                    iIndex=SUPER_DUPER_INDEX_MARK;

                uiSuperIndex=usIdx;
            }
        }

        // check if extended index is used
        public bool IsExtIndex()
        {
            // INDEX_MAX is the extended marker, so this is true only for the extended-byte form.
            return (iIndex==INDEX_MAX);
        }

        // check if 2 byte index is used
        public bool IsSuperIndex()
        {
            // This is true only for the 16-bit form. The 24-bit form returns false here.
            return (iIndex==SUPER_INDEX_MARK);
        }

        // set all bits at once
        public void SetData(UInt16 iValue)
        {
            oBits=new BitVector32(iValue);
        }

        // create parameter byte with predefined value
        public HKomParamByte(UInt16 iValue)
        {
            uiSuperIndex=0;

            // Chained sections are laid out from bit 0 upward: Value bit 0, Last bit 1, Locality
            // bit 2, IndexType bit 3, Index bits 4 to 7, ExtIndex bits 8 to 15. Reordering these
            // calls changes every stored byte.
            oValue=BitVector32.CreateSection(VALUE_MAX);
            oLast=BitVector32.CreateSection(LAST_MAX,oValue);
            oLocality=BitVector32.CreateSection(INDEX_LOCALITY_MAX,oLast);
            oIndexType=BitVector32.CreateSection(INDEX_TYPE_MAX,oLocality);
            oIndex=BitVector32.CreateSection(INDEX_MAX,oIndexType);
            oExtIndex=BitVector32.CreateSection(EXTINDEX_MAX,oIndex);

            SetData(iValue);
        }

        // create parameter byte using input file (the sections are laid out first)
        public HKomParamByte(BinaryReader oBR) : this((UInt16)0)
        {
            Load(oBR);
        }

        // get 8 bits
        public byte GetByte()
        {
            // This truncates to the low byte, which drops the extended index.
            return (byte)oBits.Data;
        }

        // get 16 bits
        public UInt16 GetUShort()
        {
            // The high byte of this value carries the extended index.
            return (UInt16)oBits.Data;
        }        
    }

    /////////////////////////////////////////////////////////////////////////////////////
    // Parameter bytefield used both in VALUEs and in REPEAT-PARAM-RUN sequences
    // This structure uses variable encoding for its parameters
    // SEE COMMENTS IN HKomParamByte for encoding - class below is similar except it doesnt have LAST bit
    /////////////////////////////////////////////////////////////////////////////////////
    partial class HKomParamValueByte
    {
        // sizes for various fields
        private const int INPLACE_BITS=1;
        private const int INDEX_LOCALITY=1;
        private const int INDEX_TYPE=1;
        private const int INDEX_BITS=5;
        /// <summary>
        /// The three one-bit flags plus the 5-bit index fill the low byte, and the extended index
        /// again sits in bits 8 to 15.
        /// </summary>
        private const int EXTINDEX_BITS=8;

        // max values for fields - calculated based on BitVector32 implementation 
        private const int INPLACE_MAX=(1<<INPLACE_BITS)-1;
        private const int INDEX_LOCALITY_MAX=(1<<INDEX_LOCALITY)-1;
        private const int INDEX_TYPE_MAX=(1<<INDEX_TYPE)-1;
        private const int INDEX_MAX=(1<<INDEX_BITS)-1;
        private const int EXTINDEX_MAX=(1<<EXTINDEX_BITS)-1;

        // indexes
        private const Byte EXTENDED_INDEX_MARK=INDEX_MAX;
        private const Byte SUPER_INDEX_MARK=INDEX_MAX-1;
        /// <summary>
        /// The markers are 31, 30 and 29, which leaves 0 to 28 inline. MAX_COMBINED_INDEX comes to
        /// 29+255=284.
        /// </summary>
        private const Byte SUPER_DUPER_INDEX_MARK=INDEX_MAX-2;

        // maximum codebook value that can be handled
        private static int MAX_COMBINED_INDEX=SUPER_DUPER_INDEX_MARK+EXTINDEX_MAX; // maximum codebook value that can be handled

        // bitvector 32 and links to data sections
        private BitVector32 oBits;
        private BitVector32.Section oInPlace;
        private BitVector32.Section oLocality,oIndexType;
        private BitVector32.Section oIndex,oExtIndex;
        private int uiSuperIndex;

        // in-place bit
        public bool bInPlace
        {
            get
            {
                return oBits[oInPlace]==1;
            }
            set
            {
                oBits[oInPlace]= value ? 1 : 0 ;
            }
        }

        // locality bit
        public bool bLocality
        {
            get
            {
                return oBits[oLocality]==1;
            }
            set
            {
                oBits[oLocality]= value ? 1 : 0 ;
            }
        }


        // very simple save 
        public int Save(BinaryWriter oBW)
        {
            // The layout and byte counts follow HKomParamByte, with only the marker values
            // differing.
            oBW.Write(GetByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    oBW.Write(iExtIndex);
                    return 2;
                case (SUPER_INDEX_MARK):
                    oBW.Write((UInt16)uiSuperIndex);
                    return 3;
                case (SUPER_DUPER_INDEX_MARK):
                    Utils.Write24Bits(oBW,(UInt32)uiSuperIndex);
                    return 4;
                default: // "normal" index
                    return 1;
            }
        }

        // load which goes along with it thr 
        public void Load(BinaryReader oBR)
        {
            // The marker in the loaded byte decides how many more bytes are read, so this call
            // must come before the switch.
            SetData(oBR.ReadByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    iExtIndex=oBR.ReadByte();
                    break;
                case (SUPER_INDEX_MARK):
                    uiSuperIndex=oBR.ReadUInt16();
                    break;
                case (SUPER_DUPER_INDEX_MARK):
                    uiSuperIndex=Utils.Read24Bits(oBR);
                    break;
            }
        }

        // parameter
        private byte iIndex
        {
            get { return (byte)oBits[oIndex]; }
            set { oBits[oIndex]=value; }
        }

        // extended parameter
        private byte iExtIndex
        {
            get { return (byte)oBits[oExtIndex]; }
            set { oBits[oExtIndex]=value; }
        }


        // type bit
        public bool bIndexType
        {
            get
            {
                return oBits[oIndexType]==1;
            }
            set
            {
                oBits[oIndexType]= value ? 1 : 0 ;
            }
        }

        // get index
        public int GetIndex()
        {
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    // An extended byte of 10 gives back 10+29=39.
                    return iExtIndex+SUPER_DUPER_INDEX_MARK;
                case (SUPER_INDEX_MARK):
                case (SUPER_DUPER_INDEX_MARK):
                    return uiSuperIndex;
                default:
                    return iIndex;
            }
        }

        // set ignex- will use right values for main, extended, using 24 bit codebook if needed
        public void SetIndex(int usIdx)
        {
            // Ranges are 0 to 28 inline, 29 to 283 in the extended byte, 284 to 0xfffe as 16 bits,
            // and 0xffff and above as 24 bits.
            if (usIdx<SUPER_DUPER_INDEX_MARK)
                iIndex=(byte)usIdx;
            else if (usIdx<MAX_COMBINED_INDEX)
            {
                iIndex=INDEX_MAX;
                iExtIndex=(byte)(usIdx-SUPER_DUPER_INDEX_MARK);
            }
            else
            {
                if (usIdx<0xffff)
                    iIndex=SUPER_INDEX_MARK;
                else
                    iIndex=SUPER_DUPER_INDEX_MARK;

                uiSuperIndex=usIdx;
            }
        }

        // check if extended index is used
        public bool IsExtIndex()
        {
            return (iIndex==INDEX_MAX);
        }

        // check if 2 byte index is used
        public bool IsSuperIndex()
        {
            return (iIndex==SUPER_INDEX_MARK);
        }

        // set all bits at once
        public void SetData(UInt16 iValue)
        {
            oBits=new BitVector32(iValue);
        }

        // create parameter byte with predefined value
        public HKomParamValueByte(UInt16 iValue)
        {
            uiSuperIndex=0;

            // The layout is InPlace bit 0, Locality bit 1, IndexType bit 2, Index bits 3 to 7 and
            // ExtIndex bits 8 to 15. Changing this order changes the stored format.
            oInPlace=BitVector32.CreateSection(INPLACE_MAX);
            oLocality=BitVector32.CreateSection(INDEX_LOCALITY_MAX,oInPlace);
            oIndexType=BitVector32.CreateSection(INDEX_TYPE_MAX,oLocality);
            oIndex=BitVector32.CreateSection(INDEX_MAX,oIndexType);
            oExtIndex=BitVector32.CreateSection(EXTINDEX_MAX,oIndex);

            SetData(iValue);
        }

        // create parameter byte using input file (the sections are laid out first)
        public HKomParamValueByte(BinaryReader oBR) : this((UInt16)0)
        {
            Load(oBR);
        }

        // get 8 bits
        public byte GetByte()
        {
            // Only the low byte is returned, and the extended index is written by Save.
            return (byte)oBits.Data;
        }

        // get 16 bits
        public UInt16 GetUShort()
        {
            return (UInt16)oBits.Data;
        }        
    }

    /////////////////////////////////////////////////////////////////////////////////////
    // Parameter bytefield used in special VALUE area for hypercube decoding
    // This structure uses variable encoding to specify values
    // SEE COMMENTS IN HKomParamByte for encoding - class below is similar except it doesnt have LAST bit, but has TYPE bit
    /////////////////////////////////////////////////////////////////////////////////////
    partial class HKomMainByte
    {
        // sizes for various fields
        private const int TAG_BITS=1;
        private const int TYPE_BITS=2;
        private const int INDEX_LOCALITY=1;
        private const int INDEX_TYPE=1;
        private const int INDEX_BITS=3;
        /// <summary>
        /// The widths 1+2+1+1+3 fill the low byte. The 3-bit index leaves very little inline room.
        /// </summary>
        private const int EXTINDEX_BITS=8;

        // max values for fields - calculated based on BitVector32 implementation 
        private const int TAG_MAX=(1<<TAG_BITS)-1;
        private const int TYPE_MAX=(1<<TYPE_BITS)-1;
        private const int INDEX_LOCALITY_MAX=(1<<INDEX_LOCALITY)-1;
        private const int INDEX_MAX=(1<<INDEX_BITS)-1;
        private const int INDEX_TYPE_MAX=(1<<INDEX_TYPE)-1;
        private const int EXTINDEX_MAX=(1<<EXTINDEX_BITS)-1;

        // indexes
        private const Byte EXTENDED_INDEX_MARK=INDEX_MAX;
        private const Byte SUPER_INDEX_MARK=INDEX_MAX-1;
        /// <summary>
        /// The markers are 7, 6 and 5, which leaves only 0 to 4 inline. MAX_COMBINED_INDEX comes to
        /// 5+255=260.
        /// </summary>
        private const Byte SUPER_DUPER_INDEX_MARK=INDEX_MAX-2;

        // maximum codebook value that can be handled
        private static int MAX_COMBINED_INDEX=SUPER_DUPER_INDEX_MARK+EXTINDEX_MAX; // maximum codebook value that can be handled

        // bitvector 32 and links to data sections
        private BitVector32 oBits;
        private BitVector32.Section oTag,oType;
        private BitVector32.Section oLocality,oIndexType;
        private BitVector32.Section oIndex,oExtIndex;
        private int uiSuperIndex;

        // tag bit
        public bool bTag
        {
            get
            {
                return oBits[oTag]==1;
            }
            set
            {
                oBits[oTag]= value ? 1 : 0 ;
            }
        }

        // type bit
        public bool bIndexType
        {
            get
            {
                return oBits[oIndexType]==1;
            }
            set
            {
                oBits[oIndexType]= value ? 1 : 0 ;
            }
        }

        // locality bit
        public bool bLocality
        {
            get
            {
                return oBits[oLocality]==1;
            }
            set
            {
                oBits[oLocality]= value ? 1 : 0 ;
            }
        }


        // very simple save 
        public int Save(BinaryWriter oBW)
        {
            // The return value is the number of bytes written, as in HKomParamByte: 1 inline, 2
            // extended, 3 for 16-bit and 4 for 24-bit.
            oBW.Write(GetByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    oBW.Write(iExtIndex);
                    return 2;
                case (SUPER_INDEX_MARK):
                    oBW.Write((UInt16)uiSuperIndex);
                    return 3;
                case (SUPER_DUPER_INDEX_MARK):
                    Utils.Write24Bits(oBW,(UInt32)uiSuperIndex);
                    return 4;
                default: // "normal" index
                    return 1;
            }
        }

        // load which goes along with it thr 
        public void Load(BinaryReader oBR)
        {
            // The marker must be read first because it decides which extra bytes follow.
            SetData(oBR.ReadByte());
            switch(iIndex)
            {
                case (EXTENDED_INDEX_MARK):
                    iExtIndex=oBR.ReadByte();
                    break;
                case (SUPER_INDEX_MARK):
                    uiSuperIndex=oBR.ReadUInt16();
                    break;
                case (SUPER_DUPER_INDEX_MARK):
                    uiSuperIndex=Utils.Read24Bits(oBR);
                    break;
            }
        }


        // codebook type
        public HKomMainByteType iType
        {
            // The type field is two bits wide, so only enum values 0 to 3 fit.
            get { return (HKomMainByteType)(oBits[oType]); }
            set { oBits[oType]=(byte)value; }
        }

        // parameter
        private byte iIndex
        {
            get { return (byte)oBits[oIndex]; }
            set { oBits[oIndex]=value; }
        }

        // extended parameter
        private byte iExtIndex
        {
            get { return (byte)oBits[oExtIndex]; }
            set { oBits[oExtIndex]=value; }
        }

        // get index
        public int GetIndex()
        {
            // An extended byte of 20 gives back 20+5=25. The three markers are distinct, so the
            // order of the tests does not change the result.
            if ((iIndex==SUPER_INDEX_MARK)||(iIndex==SUPER_DUPER_INDEX_MARK))
                return uiSuperIndex;
            else if (iIndex==EXTENDED_INDEX_MARK)
                return (iExtIndex+SUPER_DUPER_INDEX_MARK);
            else
                return iIndex;
        }

        // set index- will use right values for main, extended, using 24 bit codebook if needed
        public void SetIndex(int usIdx)
        {
            // Ranges are 0 to 4 inline, 5 to 259 in the extended byte, 260 to 0xfffe as 16 bits,
            // and 0xffff and above as 24 bits.
            if (usIdx<SUPER_DUPER_INDEX_MARK)
                iIndex=(byte)usIdx;
            else if (usIdx<MAX_COMBINED_INDEX)
            {
                iIndex=EXTENDED_INDEX_MARK;
                iExtIndex=(byte)(usIdx-SUPER_DUPER_INDEX_MARK);
            }
            else
            {
                if (usIdx<0xffff)
                    iIndex=SUPER_INDEX_MARK;
                else
                    iIndex=SUPER_DUPER_INDEX_MARK;

                uiSuperIndex=usIdx;
            }
            
        }
       
        // check if extended index is used
        public bool IsExtIndex()
        {
            return (iIndex==EXTENDED_INDEX_MARK);
        }

        // check if 2 byte index is used
        public bool IsSuperIndex()
        {
            return (iIndex==SUPER_INDEX_MARK);
        }


        // set all bits at once
        public void SetData(UInt16 iValue)
        {
            oBits=new BitVector32(iValue);
        }

        // create parameter byte with predefined value
        public HKomMainByte(UInt16 iValue)
        {
            uiSuperIndex=0;

            // The layout is Tag bit 0, Type bits 1 to 2, Locality bit 3, IndexType bit 4, Index
            // bits 5 to 7 and ExtIndex bits 8 to 15. Changing this order changes the stored
            // format.
            oTag=BitVector32.CreateSection(TAG_MAX);
            oType=BitVector32.CreateSection(TYPE_MAX,oTag);
            oLocality=BitVector32.CreateSection(INDEX_LOCALITY_MAX,oType);
            oIndexType=BitVector32.CreateSection(INDEX_TYPE_MAX,oLocality);
            oIndex=BitVector32.CreateSection(INDEX_MAX,oIndexType);
            oExtIndex=BitVector32.CreateSection(EXTINDEX_MAX,oIndex);

            SetData(iValue);
        }

        // create parameter byte using input file (the sections are laid out first)
        public HKomMainByte(BinaryReader oBR) : this((UInt16)0)
        {
            Load(oBR);
        }

        // get whole byte out
        public byte GetByte()
        {
            // This class has no 16-bit getter, so the extended index reaches a stream only through
            // Save.
            return (byte)oBits.Data;
        }
    }
  
}
