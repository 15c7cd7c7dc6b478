using System;
using System.IO;

namespace Tests
{
	/// <summary>
	/// A fresh temporary folder for a test
	/// </summary>
	public static class TestFiles
	{
		public static string NewDir()
		{
			string sDir=Path.Combine(Path.GetTempPath(),"backend-tests",Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			return sDir;
		}
	}
}
