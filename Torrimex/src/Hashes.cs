using System;
using System.Text;

namespace Torrimex
{
	/// <summary>
	/// CRC64 hashes (ECMA-182 polynomial, reflected), the same from run to run
	/// </summary>
	public class Hashes
	{
		static ulong[] ulTable = MakeTable(0xC96C5795D7870F42);

		static ulong[] MakeTable(ulong ulPoly)
		{
			ulong[] ulT = new ulong[256];

			for (int i = 0; i < 256; i++)
			{
				ulong ulCRC = (ulong)i;

				for (int j = 0; j < 8; j++)
					ulCRC = ((ulCRC & 1) == 1) ? (ulCRC >> 1) ^ ulPoly : ulCRC >> 1;

				ulT[i] = ulCRC;
			}

			return ulT;
		}

		static ulong Update(ulong ulCRC, byte bData)
		{
			return ulTable[(ulCRC ^ bData) & 0xFF] ^ (ulCRC >> 8);
		}

		/// <summary>
		/// CRC64 of the UTF-8 bytes of the string
		/// </summary>
		public static ulong CRC64(string sData)
		{
			ulong ulCRC = ulong.MaxValue;

			foreach (byte bData in Encoding.UTF8.GetBytes(sData))
				ulCRC = Update(ulCRC, bData);

			return ~ulCRC;
		}

		/// <summary>
		/// CRC64 of the string's 16-bit chars (low byte, then high byte), with no encoding step
		/// </summary>
		public static ulong FastCRC64(string sData)
		{
			ulong ulCRC = ulong.MaxValue;

			for (int i = 0; i < sData.Length; i++)
			{
				ulCRC = Update(ulCRC, (byte)sData[i]);
				ulCRC = Update(ulCRC, (byte)(sData[i] >> 8));
			}

			return ~ulCRC;
		}

		/// <summary>
		/// CRC64 as 16 hex digits, 8 bytes once through Utils.Hex2Bin
		/// </summary>
		public static string GetCRC64Hash(string sData)
		{
			return CRC64(sData).ToString("X16");
		}
	}
}
