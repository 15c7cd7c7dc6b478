namespace Torrimex {
	/// <summary>
	/// Log types
	/// </summary>
	public enum LogTypes {
		/// <summary>
		/// Crtitcal
		/// </summary
		CriticalError=0,
				/// <summary>
		/// Error
		/// </summary
		Error=1,
				/// <summary>
		/// Warning
		/// </summary
		Warning=2,
		/// <summary>
		/// Message
		/// </summary>
		Message=3
	}	
}
