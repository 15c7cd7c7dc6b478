using System;

namespace Torrimex
{
	/// <summary>
	/// Structured used in server reporting
	/// </summary>
	public struct URLBucketInfo
	{
		/// <summary>
		/// Bucket ID
		/// </summary>
		public int iBucketID;

		/// <summary>
		/// No of lines total
		/// </summary>
		public int iTotalLines;

		/// <summary>
		/// No of lines completed
		/// </summary>
		public int iDoneLines;

		/// <summary>
		/// No of domains in the bucket
		/// </summary>
		public int iDomains;

		/// <summary>
		/// When did it start
		/// </summary>
		public DateTime oStarted;

		/// <summary>
		/// Number of assigned workers
		/// </summary>
		public int iAssignedWorkers;

		/// <summary>
		/// Return false if the bucket is done
		/// </summary>
		public bool bAllDone;

		/// <summary>
		/// Whether the bucket should be unloaded
		/// </summary>
		public bool bUnloadMark;

		/// <summary>
		/// main_type
		/// </summary>
		public string sMainType;

		/// <summary>
		/// How many searches were performed for this bucket (iterations of searches for URLs)
		/// </summary>
		public long lSearches;

		/// <summary>
		/// Number of search iterations
		/// </summary>
		public long lSearchIterations;
		/// <summary>
		/// Get prefetched URL calls
		/// </summary>
		public long lGetPref;
		/// <summary>
		/// Get next URL calls.
		/// </summary>
		public long lGetNext;
		/// <summary>
		/// Return URL calls
		/// </summary>
		public long lPutBack;

		/// <summary>
		/// Average page size for this bucket
		/// </summary>
		public int iAvgPageSize;

		/// <summary>
		/// When did the last valid URL get issued from this bucket
		/// </summary>
		public DateTime oLastGoodURL;
	}
}
