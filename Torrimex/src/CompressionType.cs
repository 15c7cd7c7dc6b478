using System.Security;
using System.Security.Cryptography;

namespace Torrimex
{
	/// <summary>
	/// Compression type
	/// </summary>
	public enum CompressionType
	{
		/// <summary>
		/// Plain
		/// </summary>
		Plain=1,
		/// <summary>
		/// GZIP
		/// </summary>
		GZIP=2,
		/// <summary>
		/// ZIP
		/// </summary>
		ZIP=3,
		/// <summary>
		/// BZIP2
		/// </summary>
		BZIP2=4,
		/// <summary>
		/// RAR
		/// </summary>
		RAR=5
	}
}
