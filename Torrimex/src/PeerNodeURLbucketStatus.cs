namespace Torrimex
{
	/// <summary>
	/// PeerNodeURLbucketStatus - the status of the assigned bucket 
	/// </summary>
	public enum PeerNodeURLbucketStatus
	{
		/// <summary>
		/// Brand new from server
		/// </summary>
		New,
		/// <summary>
		/// Crawlers are currently in the process
		/// </summary>
		InProgress,
		/// <summary>
		/// Finished
		/// </summary>
		Completed,
		/// <summary>
		/// Something went wrong - overall error
		/// </summary>
		Buggered,
		/// <summary>
		/// Someone cheated, timelimits were off or some other way tampered with
		/// </summary>
		TamperedWith,
		/// <summary>
		/// This has been prepared for transfer to Supernode. if transfer breaks the bucket returns
		/// to completed
		/// </summary>
		PreparedForTrasfer,
		/// <summary>
		/// currently being transfered
		/// </summary>
		TransferInProgress,
		/// <summary>
		/// all data transfered - as a double safe guard we'll see how many URls get rejected as a
		/// result of upload - if any does not upload the entire bucket waits..
		/// </summary>
		Rejected

	}
}
