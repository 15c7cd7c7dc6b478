namespace Torrimex
{
	/// <summary>
	/// Priority for actions on the queue (this is RELATIVE to other actions not absolute - as such it means how often one will be promoted compared to other actions that are at lower position in the queue)
	/// because these numbers are smaller - smaller is better (i.e. closer to the top)
	/// Default is Normal=50
	/// </summary>
	public enum ActionPriority
	{
		/// <summary>
		/// high priority
		/// </summary>
		Urgent=25,
		/// <summary>
		/// normal priority
		/// </summary>
		Normal=50,
		/// <summary>
		/// low priority
		/// </summary>
		Low=75,
		/// <summary>
		/// long wait before processing
		/// </summary>
		Deferred=100
	}
}
