using System;

namespace Torrimex
{
	/// <summary>
	/// Version
	/// </summary>
	public enum AdvHttpVersion
	{
		/// <summary>
		/// HTTP 10
		/// </summary>
		HttpVersion10=1,
		/// <summary>
		/// HTTP 11
		/// </summary>
		HttpVersion11=2
	}
}
