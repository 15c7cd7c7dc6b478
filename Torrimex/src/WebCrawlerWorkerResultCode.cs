namespace Torrimex
{
	/// <summary>
	/// Webcrawler worker result code
	/// </summary>
	public enum WebCrawlerWorkerResultCode
	{
		/// <summary>
		/// Emtpy result, will not count towards number of processed URLs
		/// </summary>
		EmptyResult=-1,
		/// <summary>
		/// DownloadedSuccessfully
		/// </summary>
		DownloadedSuccessfully=0,
		/// <summary>
		/// BlockedByRobotsTXT
		/// </summary>
		BlockedByRobotsTXT=10,
		/// <summary>
		/// NotSupportedContentType
		/// </summary>
		NotSupportedContentType=20,
		/// <summary>
		/// RedirectionBlockedByRobotsTXT
		/// </summary>
		RedirectionBlockedByRobotsTXT=30,
		/// <summary>
		/// CutBecausePageTooBig
		/// </summary>
		CutBecausePageTooBig=40,
		/// <summary>
		/// TooManyRedirects
		/// </summary>
		TooManyRedirects=50,
		/// <summary>
		/// ProtocolError
		/// </summary>
		ProtocolError=60,
		/// <summary>
		/// NameResolutionFailure
		/// </summary>
		NameResolutionFailure=70,
		/// <summary>
		/// Timeout
		/// </summary>
		Timeout=80,
		/// <summary>
		/// Unknown failure
		/// </summary>
		UnknownFailure=90,
		/// <summary>
		/// Failed to decompress
		/// </summary>
		FailedToDecompress=100,
		/// <summary>
		/// File Connect failure
		/// </summary>
		ConnectFailure=110,
		/// <summary>
		/// Too many retries
		/// </summary>
		TooManyRetries=120,
		/// <summary>
		/// Robots request return 200
		/// </summary>
		RobotsHeadRequestSuccess=130,
		/// <summary>
		/// Banned domain name
		/// </summary>
		BannedDomainName=140

	}
}
