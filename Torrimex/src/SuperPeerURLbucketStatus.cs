namespace Torrimex
{
	/// <summary>
	/// SuperPeerURLbucketStatus - the status of the assigned bucket 
	/// </summary>
	public enum SuperPeerURLbucketStatus
	{
		/// <summary>
		/// Brand new
		/// </summary>
		New,
		/// <summary>
		/// Has been issued but no confirmation
		/// </summary>
		Issued,
		/// <summary>
		/// The worker returned the results
		/// </summary>
		Returned,
		/// <summary>
		/// Processed
		/// </summary>
		Processed,
		/// <summary>
		/// Bucket has been illegally tampered with (looks like they all deferred - normally it means the computer has been either turned off or wasn't idle!)
		/// </summary>
		Buggered

	}
}
