namespace Torrimex {
	/// <summary>
	/// This controls status of the webcrawler threads
	/// </summary>
	public enum WebCrawlerWorkerStatus {
		/// <summary>
		/// Starving worker - either hungry or done already
		/// </summary>
		Starving=0,
		/// <summary>
		/// Delay
		/// </summary>
		ExecutingDelay=10,
		/// <summary>
		/// Resolving IP
		/// </summary>
		ResolvingDNS=20,
		/// <summary>
		/// Sending request started, receiving/waiting for response
		/// </summary>
		WaitingForResponse=30,
		/// <summary>
		/// Receiving response
		/// </summary>
		ReceivingData=40,
		/// <summary>
		/// Done.
		/// </summary>
		Finished=50,
		/// <summary>
		/// Request has timed out, object being closed
		/// </summary>
		TimedOut=60,
		/// <summary>
		/// Can be used by the webcrawler content classifier to signal it's getting headers
		/// </summary>
		ReceivingHeaders=70,
		/// <summary>
		/// Awaiting for retry (buffer exeeded etc.)
		/// </summary>
		RetryRequest=80,
		/// <summary>
		/// Establishing connection..
		/// </summary>
		Connecting=90,
		/// <summary>
		/// Sending request
		/// </summary>
		SendingRequest=100
	}
}
