/*
 * Packs two 16-bit halves into one int and splits them again. For example MakeInt(1,2)=65538,
 * which splits back to 1 and 2. A first half of 0x8000 or more makes the int negative, and
 * GetIntPart1 still recovers it because the cast to ushort keeps the low 16 bits.
 */
using DBDataProvider = System.Data.SqlClient.SqlConnection;
using DBParameter = System.Data.SqlClient.SqlParameter;
using DBCommand = System.Data.SqlClient.SqlCommand;
using DBDataReader = System.Data.SqlClient.SqlDataReader;
using DBDataAdapter = System.Data.SqlClient.SqlDataAdapter;
using DBTransaction = System.Data.SqlClient.SqlTransaction;


namespace Torrimex 
{
/**<summary>General purpose number manipulation.</summary>*/
public class Numbers
{
	static int INT_SECOND_PART_MASK = 0xFFFF;

	public static int MakeInt(ushort iDocIDpart1,ushort iDocIDpart2)
	{
		return ((iDocIDpart1 << 16)+iDocIDpart2);
	}

	public static ushort GetIntPart1(int iValue)
	{
		return((ushort)(iValue >> 16));

	}

	public static ushort GetIntPart2(int iValue)
	{
		return((ushort)(iValue & INT_SECOND_PART_MASK));
	}

}


}
