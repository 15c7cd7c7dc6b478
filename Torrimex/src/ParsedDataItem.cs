using System.Text;

namespace Torrimex
{
	/// <summary>
	/// Text and headers parsed out of a crawled document
	/// </summary>
	public class ParsedDataItem
	{
		public SmartHash oHeaders=new SmartHash();
		public StringBuilder oText=new StringBuilder();
	}
}
