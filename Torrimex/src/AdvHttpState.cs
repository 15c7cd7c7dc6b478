namespace Torrimex
{
	/// <summary>
	/// ADVHttpState
	/// </summary>
	public enum AdvHttpState
	{
		/// <summary>
		/// Idle, not doing anything at the moment
		/// </summary>
		Idle=0,
		/// <summary>
		/// Nmae resolution in progress 
		/// </summary>
		ResolvingDomain=10,
		/// <summary>
		/// Establishing connection..
		/// </summary>
		Connecting=20,
		/// <summary>
		/// Connected
		/// </summary>
		Connected=25,
		/// <summary>
		/// Name resolved
		/// </summary>
		ResolvedDomain=15,
		/// <summary>
		/// Sending request
		/// </summary>
		SendingRequest=30,
		/// <summary>
		/// Waiting for response or receiving it
		/// </summary>
		WaitingForResponse=40,
		/// <summary>
		/// Receiving response
		/// </summary>
		ReceivingResponse=50,
		/// <summary>
		/// All done
		/// </summary>
		Done=60,
		/// <summary>
		/// Request aborted
		/// </summary>
		Aborted=70,
		/// <summary>
		/// Request sent
		/// </summary>
		RequestSent=35

	}
}
