using System;

namespace Torrimex
{
    // this was designed to provide the least space consuming hashtable equivalent for fast but small 
    // hash based store
    public partial class TinyHashtable
    {

        #region Accessors
        // Index back accessor
        public int Count { get { return _iCount; } }
        #endregion


        #region Internal Count

        /// <summary>
        /// Layout of one key record in bKeys: a 4-byte offset of the next record in the chain (0
        /// ends it) followed by an 8-byte hash.
        /// </summary>
        public struct HashItem
        {
            public int iNextOffset;
            public ulong ulHash;

            public HashItem(ulong p_ulHash)
            {
                iNextOffset=0;
                ulHash = p_ulHash;
            }
        }

        /// <summary>
        /// Must match the 12 bytes written by WriteHashItemAt and be set before Init;
        /// GetValueOffset divides by it.
        /// </summary>
        private int KEY_DATA_SIZE; // size for key offset + hash

        private HashItem oItem;

        public bool bUseFastCRC64 = true; // use FastCRC64 or CRC64 by default

        private int _iCount;

        private int VALUE_DATA_SIZE; // value type size...
        
        private int HASH_BITS; // bits allocated for hash calculation...
        /// <summary>
        /// GetHashID shifts left then right by this many bits to keep the low bits as the bucket
        /// index, so it must be 32 - HASH_BITS to stay inside iChainStartOffset.
        /// </summary>
        private int SHIFT_BITS;

        // for lookup
        // we are writing these values directly into 'buffer'.
        // we use 4 bytes of K to store offsets and uint to store 'hashCode' ...
        private int[] iChainStartOffset; // these are byte offsets where chain starts as per hashed value
        private int[] iChainMarkStats; // gives us a histogram of usage!

        // buffers to store raw data in them...
        private int iKeysDataLength = 0; // this is current offset to elements in the 2 repetitive byte structures...
        private byte[] bKeys;

        public float ALLOCATION_FACTOR = 1.2f;


        private byte[] bValues;

        public long lLocateIterations = 0;

        private int iMaxDataElements;

        TinyDataType oDataType = TinyDataType.CRC64;

        private bool bSigned = false;

        /// <summary>
        /// HASH_BITS, KEY_DATA_SIZE and, if iElements is not positive, iMaxDataElements must be set
        /// before this is called.
        /// </summary>
        void Init(int p_VALUE_DATA_SIZE,int iElements, TinyDataType p_oDataType)
        {

            oDataType = p_oDataType;

            // allocate hash storage tables
            iChainStartOffset = new int[(1 << HASH_BITS)];
            iChainMarkStats = new int[(1 << HASH_BITS)];

            // set all chain starts to -1


            for (int j = 0; j < iChainStartOffset.Length; j++)
            {
                iChainStartOffset[j] = -1;
                iChainMarkStats[j] = 0;
            }

          
            switch(p_VALUE_DATA_SIZE)
            { // we can only allow 4 sizes...
                case 1:
                case 2:
                case 4:
                case 8: // use this for long data storage
                    VALUE_DATA_SIZE = p_VALUE_DATA_SIZE;
                    break;
                default:
                    throw new Exception("Unsupported value size of "+p_VALUE_DATA_SIZE+"! Supported are: 1,2,4 and 8!");
            }

            // initial buffer allocation...
            AllocBuffers(iElements>0?iElements:iMaxDataElements);

        }

        public void PrintDistribs()
        {
            for (int i = 0; i < iChainMarkStats.Length; i++)
                if (iChainMarkStats[i] > 0)
                    Console.WriteLine("{0}: {1}", i, iChainMarkStats[i]);

        }

        /// <summary>
        /// Returns a copy of the shared oItem field, so the result is not changed by later reads.
        /// </summary>
        public HashItem ReadHashItemAt(int iOffset)
        {
            oItem.iNextOffset = ReadInt(ref bKeys, iOffset);

            oItem.ulHash = ReadULong(ref bKeys, iOffset + 4);

            return oItem;
        }

        private int ReadInt(ref byte[] bBuffer, int iOffset)
        {

            int iRead;

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    iRead = *((int*)p);
                }
            }


            return iRead;

        }

        private uint ReadUInt(ref byte[] bBuffer, int iOffset)
        {

            uint uiRead;

            // grab memory block
            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    uiRead = *((uint*)p);

                }
            }


            return uiRead;

        }

        private short ReadShort(ref byte[] bBuffer, int iOffset)
        {
            short siRead;

            // grab memory block
            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    siRead = *((short*)p);

                }
            }

            return siRead;
        }

        private ushort ReadUShort(ref byte[] bBuffer, int iOffset)
        {

            ushort usRead;

            // grab memory block
            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    usRead = *((ushort*)p);

                }
            }


            return usRead;
        }


        private ulong ReadULong(ref byte[] bBuffer, int iOffset)
        {

            ulong ulRead;

            unsafe
            {
                // fix location of the data based on bBuffer passed
                fixed (byte* p = &bBuffer[iOffset])
                {
                    // read data into ulong
                    ulRead = (ulong)(*((long*)p));
                }
            }


            return ulRead;
        }

        private long ReadLong(ref byte[] bBuffer, int iOffset)
        {

            long lRead;

            unsafe
            {
                // fix location of the data based on bBuffer passed
                fixed (byte* p = &bBuffer[iOffset])
                {
                    // read data into long
                    lRead = *((long*)p);
                }
            }


            return lRead;
        }


        private void WriteInt(ref byte[] bBuffer, int iOffset, int iValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((int*)p) = iValue;
                }

            }
        }

        private void WriteUInt(ref byte[] bBuffer, int iOffset, uint iValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((int*)p) = (int)iValue;
                }

            }
        }

        private void WriteShort(ref byte[] bBuffer, int iOffset, short iValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((short*)p) = iValue;
                }

            }
        }

        private void WriteUShort(ref byte[] bBuffer, int iOffset, ushort iValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((ushort*)p) = iValue;
                }

            }
        }


        private void WriteULong(ref byte[] bBuffer, int iOffset, ulong ulValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((long*)p) = (long)ulValue;
                }

            }
        }

        private void WriteLong(ref byte[] bBuffer, int iOffset, long lValue)
        {

            unsafe
            {
                fixed (byte* p = &bBuffer[iOffset])
                {
                    *((long*)p) = lValue;
                }

            }
        }

        /// <summary>
        /// Writes the same 4 + 8 byte layout that ReadHashItemAt and LocateItem read.
        /// </summary>
        private void WriteHashItemAt(int iOffset, HashItem oItem)
        {
            WriteInt(ref bKeys, iOffset, oItem.iNextOffset);

            WriteULong(ref bKeys, iOffset + 4, oItem.ulHash);

        }

        private int GetKeyOffsetEnd()
        {
            return iKeysDataLength;
        }

                #endregion

        #region Construction
        public TinyHashtable(object oSample, int iElements, TinyHashtableModel oModel)
        {
            // value type of the sample sets the size of stored values
            if (oSample is byte)
                VALUE_DATA_SIZE = 1;
            else if (oSample is short || oSample is ushort)
                VALUE_DATA_SIZE = 2;
            else if (oSample is long || oSample is ulong)
                VALUE_DATA_SIZE = 8;
            else
                VALUE_DATA_SIZE = 4;

            bSigned = oSample is short || oSample is int || oSample is long;

            switch (oModel)
            {
                case TinyHashtableModel.Small:
                    HASH_BITS = 8;
                    break;
                case TinyHashtableModel.Medium:
                    HASH_BITS = 16;
                    break;
                case TinyHashtableModel.Bits20:
                case TinyHashtableModel.High:
                    HASH_BITS = 20;
                    break;
                default:
                    // larger models are capped at 24 bits: two int arrays of 2^32 entries would not fit in memory
                    HASH_BITS = 24;
                    break;
            }

            SHIFT_BITS = 32 - HASH_BITS;
            KEY_DATA_SIZE = 12;
            iMaxDataElements = 1000;

            Init(VALUE_DATA_SIZE, iElements, TinyDataType.CRC64);
        }
        #endregion

        #region Add
        public void Add(ulong ulHash, uint uiHashID, object oValue)
        {
            int iNewOffset = iKeysDataLength;
            int iLastFound = -1;

            if (iNewOffset + KEY_DATA_SIZE > bKeys.Length)
                AllocBuffers((int)(iMaxDataElements * ALLOCATION_FACTOR) + 1);

            // an item with this hash is already there: just set its value
            int iKeyOffset = LocateItem(ulHash, uiHashID, ref iLastFound, iNewOffset);
            if (iKeyOffset != -1)
            {
                WriteValue(iKeyOffset, oValue);
                return;
            }

            if (iChainStartOffset[uiHashID] == -1)
                iChainStartOffset[uiHashID] = iNewOffset;

            WriteHashItemAt(iNewOffset, new HashItem(ulHash));
            WriteValue(iNewOffset, oValue);

            iKeysDataLength += KEY_DATA_SIZE;
            iChainMarkStats[uiHashID]++;
            _iCount++;
        }

        // allow user to add items with no indication of HashID and set hash
        public void Add(string sKey,object iValue)
        {
            // Two keys with the same 64-bit hash are treated as one item, since only the hash is
            // compared.
            Add(GetHash(sKey), GetHashID(sKey), iValue);
        }
        #endregion


        #region SetValue
        public void SetValue(ulong ulHash, uint uiHashID, object oValue)
        {

            // locate item...
            int iKeyOffset = LocateItem(ulHash, uiHashID);

            // see if we located it...
            if (iKeyOffset == -1)
                throw new Exception("Item was not found!");

            // write it out
            WriteValue(iKeyOffset, oValue);

        }

        public void SetValue(string sKey, object oValue)
        {
            ulong ulHash = GetHash(sKey);

            int iKeyOffset = LocateItem(ulHash, GetHashID(sKey));


            if (iKeyOffset == -1)
                throw new Exception("Item '"+sKey+"' was not found!");

            WriteValue(iKeyOffset, oValue);
        }
        #endregion

        #region Destruction

        ~TinyHashtable()
        {
            Close();
        }


        public void Close()
        {
            // free memory
            iChainStartOffset = null;
            iChainMarkStats = null;
            bKeys = null;
            bValues = null;
            

        }
        #endregion

        #region GetValue

        public object GetValue(ulong ulHash, uint uiHashID)
        {
           int iKeyOffset=LocateItem(ulHash,  uiHashID);

            // see if we located it...
            if (iKeyOffset==-1)
                throw new Exception("Item was not found!");

            // return value
            return ReadValue(iKeyOffset);
        }

        public object GetValue(string sKey)
        {
            ulong ulHash = GetHash(sKey);
            int iKeyOffset = LocateItem(ulHash, GetHashID(sKey));


            if (iKeyOffset == -1)
                throw new Exception("Item '" + sKey + "' was not found!");


            return ReadValue(iKeyOffset);

        }


        #endregion


        #region Clear
        /// <summary>
        /// Buffers keep their size and old bytes; only the chain heads and the counters reset, so
        /// all items become unreachable.
        /// </summary>
        public void Clear()
        {
            // reset index
            iKeysDataLength = 0;

            // set # of elements to zero
            _iCount = 0;

            // reset # of iterations count
            lLocateIterations = 0;

            // clear all refs
            if (iChainStartOffset != null)
                for (int i = 0; i < iChainStartOffset.Length; i++)
                {
                    iChainStartOffset[i] = -1;

                    if (iChainMarkStats != null)
                        iChainMarkStats[i] = 0;
                }
        }
       
        // sets the value of the item at specified iOffset
        private void WriteValue(int iKeyOffset, object iValue)
        {
            int iValueOffset = GetValueOffset(iKeyOffset);

            switch(VALUE_DATA_SIZE)
            {
                case 1:
                bValues[iValueOffset] = (byte)iValue;
                break;
               
                case 2:
                    if (bSigned)
                        WriteShort(ref bValues, iValueOffset, (short)iValue);
                    else
                        WriteUShort(ref bValues, iValueOffset, (ushort)iValue);
                break;
               
                case 4:
                if (bSigned)
                    WriteInt(ref bValues, iValueOffset, (int)iValue);
                else
                    WriteUInt(ref bValues, iValueOffset, (uint)iValue);
                break;
                
                case 8:
                if (bSigned)
                    WriteLong(ref bValues, iValueOffset, (long)iValue);
                else
                    WriteULong(ref bValues, iValueOffset, (ulong)iValue);
                break;

                default:
                    throw new Exception("Unsupported value size!");

            }

        }


        public uint GetHashID(object sKey)
        {
            // Keeps the low (32 - SHIFT_BITS) bits of the key's GetHashCode as the bucket index;
            // for example with SHIFT_BITS 20 the result lies in 0..4095.
            return (uint)(sKey.GetHashCode() << SHIFT_BITS) >> SHIFT_BITS;
        }

        // reads value at the specified offset as VALUE_DATA_SIZE data type
        private object ReadValue(int iKeyOffset)
        {
            int iValueOffset = GetValueOffset(iKeyOffset);

            switch (VALUE_DATA_SIZE)
            {
                case 1:
                    return bValues[iValueOffset];
              
                case 2:
                    if (bSigned)
                        return ReadShort(ref bValues, iValueOffset);

                    return ReadUShort(ref bValues, iValueOffset);

                case 4:
                    if (bSigned)
                        return ReadInt(ref bValues, iValueOffset);

                    return ReadUInt(ref bValues, iValueOffset);
                
                case 8:
                    if (bSigned)
                        return ReadLong(ref bValues, iValueOffset);

                    return ReadULong(ref bValues, iValueOffset);

                default:
                    throw new Exception("Unsupported value size!");

            }

        }


        private int ReadValueAt(int iOffset)
        {
            return ReadInt(ref bValues,iOffset);
            
        }

        private void WriteValueAt(int iOffset, int iValue)
        {
            WriteInt(ref bValues,iOffset, iValue);

        }

        /// <summary>
        /// Grows both buffers to iElementsNum records, copying existing bytes to the front; a
        /// smaller count than the current data would fail in CopyTo.
        /// </summary>
        private void AllocBuffers(int iElementsNum)
        {

            byte[] t=null;

            if (bKeys == null)
                bKeys = new byte[iElementsNum * KEY_DATA_SIZE];
            else
            {
                t = new byte[bKeys.Length];
                bKeys.CopyTo(t, 0);
                bKeys = null;

                bKeys = new byte[iElementsNum * KEY_DATA_SIZE];
                t.CopyTo(bKeys, 0);

            }


            if (bValues == null)
                bValues = new byte[iElementsNum * (VALUE_DATA_SIZE)];
            else
            {
                t = null;

                t = new byte[bValues.Length];
                bValues.CopyTo(t, 0);
                
                bValues = null;

                bValues = new byte[iElementsNum * (VALUE_DATA_SIZE)];
                t.CopyTo(bValues, 0);

                t = null;
            }


            iMaxDataElements = iElementsNum;

            t = null;

        }

        // key passed here must be an aligned to KeyDataSize
        private int GetValueOffset(int iKeyOffset)
        {
            // Values are stored in record order: key offset 24 with 12-byte records and 4-byte
            // values gives value offset 8, the third value.
            return iKeyOffset * VALUE_DATA_SIZE / KEY_DATA_SIZE;
        }
        #endregion

        #region Locations
        /// <summary>
        /// return true if contains the specified key
        /// </summary>
        /// <param name="sKey"></param>
        /// <returns></returns>
        public bool Contains(string sKey)
        {
            return (LocateItem(GetHash(sKey), GetHashID(sKey)) == -1)?false:true;

        }

        /// <summary>
        /// return true if contains the specified key
        /// </summary>
        /// <param name="ulHash"></param>
        /// <param name="uiHashID"></param>
        /// <returns></returns>
        public bool Contains(ulong ulHash, uint uiHashID)
        {
            return (LocateItem(ulHash, uiHashID) == -1) ? false : true;

        }


        #endregion

        #region HashMath

        public ulong GetHash(string sKey)
        {
            if (bUseFastCRC64)
            	return Hashes.FastCRC64(sKey); // default is to use this one...
            else
                return Hashes.CRC64(sKey);
        }

        #endregion

        #region Locate
        // return -1 if not found
        // returns offset in the BUFFER to value
        // does not return data pointer 
        public int LocateItem(ulong ulHash, uint uiHashID)
        {
            int iLastFound=-1;

            return LocateItem(ulHash, uiHashID, ref iLastFound, -1);

        }


        // pass -1 to iNewOffset in order not to update the last item in set pointing to another (new)
        // bucket
        // fastest locate thing--
        private int LocateItem(ulong ulHash, uint uiHashID, ref int iLastFoundOffset, int iNewOffset)
        {
            // uiHashID must be below the table size; the chain starts at the byte offset stored
            // for that bucket.
            int iOffset = iChainStartOffset[uiHashID]; // as per hash
            // first item does not exist -- we are first!
            if (iOffset == -1)
                return -1;

            iLastFoundOffset = -1;

            int iOffsetFromPos=0;
            ulong ulTmpHash=0;

            while (true)
            {


                // grab memory block
                unsafe
                {
                    fixed (byte* p = &bKeys[iOffset])
                    {
                        lLocateIterations++;
                        iOffsetFromPos=*((int*)p);

                        fixed (byte* p2 = &bKeys[iOffset+4])
                        {
                            ulTmpHash=(ulong)(*((long*)p2));
                            // compare items
                            if (ulTmpHash == ulHash)
                            {
                                // match...

                                iLastFoundOffset = iOffset;

                                return iOffset;
                            }

                            // A next offset of 0 ends the chain, so a record at offset 0 can only
                            // be a chain head, never linked to from another record.
                            if (iOffsetFromPos==0)
                            { // next item matches as zero -> means no such item
                                // item not found and we reached end of list of items

                                // update end of the chain to start point at new offset...
                                if (iNewOffset!=-1)
                                    *((int*)p) = iNewOffset;
                             
                                break;
                            }
                        }

                        // move offset to the next item in our chain
                        iOffset = iOffsetFromPos;

                    }

                }

            }

            // On a miss this is the tail record of the chain, for appending.
            iLastFoundOffset = iOffset;

            return -1;
        }


        #endregion

        #region Optimise
        public void Optimise()
        {
        }

        private void OptimiseBucket(int iBucket)
        {
        }
        #endregion


    }
}
