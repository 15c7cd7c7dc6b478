namespace Torrimex
{
	/// <summary>
	/// Query conflict resolution algorythm
	/// </summary>
	public enum OnQueryConflict
	{
		/// <summary>
		/// Abort.
		/// </summary>
		Abort=1,
		/// <summary>
		/// RollBack
		/// </summary>
		RollBack=2,
		/// <summary>
		/// Fail
		/// </summary>
		Fail=3,
		/// <summary>
		/// Ignore error
		/// </summary>
		Ignore=4,
		/// <summary>
		/// Replace error
		/// </summary>
		Replace=5
	}
}
