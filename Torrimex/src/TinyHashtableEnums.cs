using System;
using System.Security;

namespace Torrimex
{
	/// <summary>
	/// Tiny data types
	/// </summary>
	public enum TinyDataType
	{
		/// <summary>
		/// Char
		/// </summary>
		Char=0,
		
		/// <summary>
		/// Byte
		/// </summary>
		Byte=1,
		/// <summary>
		/// Int
		/// </summary>
		Int=2,

		/// <summary>
		/// UInt
		/// </summary>
		UInt=3,
		
		/// <summary>
		/// Short
		/// </summary>
		Short=4,
		
		/// <summary>
		/// UShort
		/// </summary>
		UShort=5,
		
		/// <summary>
		/// Long
		/// </summary>
		Long=6,
		
		/// <summary>
		/// ULong
		/// </summary>
		ULong=7,
		
		/// <summary>
		/// ThreeBytes
		/// </summary>
		ThreeBytes=8,

		/// <summary>
		/// CRC64 hash keys
		/// </summary>
		CRC64=9
	}


	/// <summary>
	/// Model of a hashtable
	/// </summary>
	public enum TinyHashtableModel
	{
		/// <summary>
		/// Small 256 point
		/// </summary>
		Small=0,

		/// <summary>
		/// Medium 65536 point
		/// </summary>
		Medium=1,
		/// <summary>
		/// Large 16777216 point
		/// </summary>
		Big=2,
		/// <summary>
		/// Hueg 4294967296 point
		/// </summary>
		Enormous=3,
		/// <summary>
		/// More efficient Hueg 4294967296 point
		/// </summary>
		TwelveIncher=4,
		/// <summary>
		/// Primary two bytes, since in the case of EVSARIA IDs, the first byte is always 0 and sharted 16 bit of the remaining bytes is a bucket ID..
		/// 20 bit hashtable
		/// </summary>
		Bits20=5,
		/// <summary>
		/// High 1048576 point
		/// </summary>
		High=6

	}
}
