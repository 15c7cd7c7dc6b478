namespace Torrimex
{
	/// <summary>
	/// Tells which documents are HTML that HKom can parse
	/// </summary>
	public class DataFilter_HTML
	{
		public bool IsSupportedContentType(string sContentType)
		{
			return sContentType=="text/html" || sContentType=="application/xhtml+xml";
		}
	}
}
