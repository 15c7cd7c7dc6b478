namespace Torrimex
{
	/// <summary>
	/// Issued URL bucket status
	/// </summary>
	public enum IssuedURLbucketStatus
	{
		/// <summary>
		/// We have issued URL but have not recieved confirmation
		/// </summary>
		New,
		/// <summary>
		/// We have reveived confirmation that the node has received it
		/// the idea is if node requests it again after this point
		/// we know he got it already and can simply reissue it without 
		/// touching the database structure (as if it's something entierely new)
		/// </summary>
		Confirmed
	}
}
