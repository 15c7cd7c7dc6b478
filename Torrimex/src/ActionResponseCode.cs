using System.IO;

namespace Torrimex
{
	/// <summary>
	/// ActionResponseCode
	/// </summary>
	public enum ActionResponseCode
	{
		/// <summary>
		/// All done
		/// </summary>
		AllDone=1,
		/// <summary>
		/// In processing queue, busy try later
		/// </summary>
		BusyTryLater=2,
		/// <summary>
		/// File uploaded
		/// </summary>
		FileSubmissionOK=3,
		/// <summary>
		/// Not Authorised
		/// </summary>
		NotAuthorised=4,
		/// <summary>
		/// Not Registered
		/// </summary>
		NotRegistered=5, 
		/// <summary>
		/// Bad HTTP response
		/// </summary>
		BadResponse=6,
		
		/// <summary>
		/// Bad request
		/// </summary>
		BadRequest=7,

		/// <summary>
		/// Incorrect version
		/// </summary>
		InCorrectVersion=8,

		/// <summary>
		/// Not supported action
		/// </summary>
		NotSupportedAction=9,
		
		/// <summary>
		/// Internal error
		/// </summary>
		InternalError=10,

		/// <summary>
		/// No more URls avilable
		/// </summary>
		NoMoreURLsAvailable=11,

		/// <summary>
		/// Already registered
		/// </summary>
		AlreadyRegistered=12,

		/// <summary>
		/// Connectivity problem
		/// </summary>
		ConnectivityProblem=13,

		/// <summary>
		/// Needs improving
		/// </summary>
		PasswordTooWeak=14,

		/// <summary>
		/// File submission rejected
		/// </summary>
		Rejected=15,

		/// <summary>
		/// Go away cheeky
		/// </summary>
		FUCKOFF=69

	}

}
