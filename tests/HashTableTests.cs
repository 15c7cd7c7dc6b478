/*
 * Checks TinyHashtable, whose constructor takes a sample value that fixes the stored value type, a
 * starting size and a model, and the CRC-64 helpers in Hashes.
 */
using System;
using Torrimex;
using Xunit;

namespace Tests
{
	public class HashTableTests
	{
		[Fact]
		public void TinyHashtable_AddGetSetContainsPastFirstAllocation()
		{
			TinyHashtable oTable=new TinyHashtable(0,100,TinyHashtableModel.Small);

			// 5000 keys in a table started at 100 force it to grow past its first allocation.
			for (int i=0;i<5000;i++)
				oTable.Add("key"+i,i*3);

			Assert.Equal(5000,oTable.Count);
			for (int i=0;i<5000;i++)
				Assert.Equal(i*3,(int)oTable.GetValue("key"+i));

			oTable.SetValue("key42",-7);
			Assert.Equal(-7,(int)oTable.GetValue("key42"));
			Assert.True(oTable.Contains("key4999"));
			Assert.False(oTable.Contains("key5000"));
			// Looking up a missing key throws; Contains is the check that does not.
			Assert.Throws<Exception>(() => oTable.GetValue("missing"));

			// the same key again sets its value and is counted once
			oTable.Add("key1",11);
			Assert.Equal(5000,oTable.Count);
			Assert.Equal(11,(int)oTable.GetValue("key1"));

			oTable.Clear();
			Assert.False(oTable.Contains("key1"));
		}

		[Fact]
		public void TinyHashtable_ValueSizeFollowsSample()
		{
			TinyHashtable oBytes=new TinyHashtable((byte)1,10,TinyHashtableModel.Medium);
			oBytes.Add("a",(byte)200);
			Assert.Equal((byte)200,oBytes.GetValue("a"));

			TinyHashtable oShorts=new TinyHashtable((ushort)1,10,TinyHashtableModel.High);
			ulong ulHash=oShorts.GetHash("b");
			// GetHash and GetHashID give the two parts that the lower-level Add and GetValue take,
			// so a key can be hashed once and reused.
			uint uiID=oShorts.GetHashID("b");
			oShorts.Add(ulHash,uiID,(ushort)60000);
			Assert.Equal((ushort)60000,oShorts.GetValue(ulHash,uiID));
		}

		[Fact]
		public void Hashes_AreStableAndHex()
		{
			// CRC-64/XZ check value of "123456789"
			Assert.Equal(0x995DC9BBDF1939FAUL,Hashes.CRC64("123456789"));
			Assert.Equal("995DC9BBDF1939FA",Hashes.GetCRC64Hash("123456789"));
			// GetCRC64Hash gives 16 hex digits, which Hex2Bin turns back into the 8 bytes of the
			// 64-bit value.
			Assert.Equal(8,Utils.Hex2Bin(Hashes.GetCRC64Hash("user@example.com")).Length);
			// FastCRC64 gives the same result for the same input, and a different one when a
			// single letter changes.
			Assert.Equal(Hashes.FastCRC64("abc"),Hashes.FastCRC64("abc"));
			Assert.NotEqual(Hashes.FastCRC64("abc"),Hashes.FastCRC64("abd"));
		}
	}
}
