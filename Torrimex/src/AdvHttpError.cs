namespace Torrimex
{
	/// <summary>
	/// HTTP error codes
	/// </summary>
	public enum AdvHttpError
	{
		/// <summary>
		/// No error
		/// </summary>
		None=0,
		/// <summary>
		/// Some problem with the protocol
		/// </summary>
		Protocol=1,
		/// <summary>
		/// DNS resolulution error
		/// </summary>
		DNS=2,
		/// <summary>
		/// Connection problem
		/// </summary>
		Connect=3,
		/// <summary>
		/// Error receiving
		/// </summary>
		Receiving=4
	}
}
