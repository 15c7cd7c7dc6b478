using System;

namespace Torrimex
{
	/// <summary>
	/// Action Type
	/// </summary>
	public enum ActionType
	{
		/// <summary>
		/// No action required
		/// </summary>
		None=0,

		/// <summary>
		/// Login action
		/// </summary>
		Login=1,
		/// <summary>
		/// Register action
		/// </summary>
		Register=2,

		/// <summary>
		/// GetURLs action
		/// </summary>
		GetURLs=3,

		/// <summary>
		/// PutURLs action
		/// </summary>
		PutURLs=4,

		/// <summary>
		/// File Upload action
		/// </summary>
		FileUpload=5,

		/// <summary>
		/// File Download action
		/// </summary>
		FileDownload=6,

		/// <summary>
		/// ReGetURLs action
		/// </summary>
		ReGetURLs=7,

		/// <summary>
		/// GetSystemInfo - as in get news
		/// </summary>
		GetSystemInfo=8,

		/// <summary>
		/// Updating user details
		/// </summary>
		UpdateDetails=9,

		/// <summary>
		/// Email password reminder
		/// </summary>
		EmailPassword=10,

		/// <summary>
		/// Change password
		/// </summary>
		ChangePassword=11,

		/// <summary>
		/// Checking connectivity
		/// </summary>
		ConnectivityCheck=12,

		/// <summary>
		/// Uploading DataBarrel
		/// </summary>
		UploadDataBarrel=13,

		/// <summary>
		/// Confirm issued URLs bucket as issued
		/// </summary>
		ConfirmGetURL=14,
		
		/// <summary>
		/// Update statuses of the local URL buckets on the supernode side
		/// </summary>
		UpdateBucketStatus=15,

		/// <summary>
		/// update idle time for this node
		/// </summary>
		UpdateRemoteIdleTime=128,

		/// <summary>
		/// activate profile
		/// </summary>
		ActivateProfile=129,

		/// <summary>
		/// deactivate profile
		/// </summary>
		DeActivateProfile=130

	}
}
