// Stand-in for the external rar.exe that FileIO runs to unpack .rar files. It does only what
// FileIO asks of it, "rar e <archive> <dir>": every file of the archive is extracted into <dir>
// without its path, through the SharpCompress package, which reads RAR. Exit code 0 on success.
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;

namespace Rar
{
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length!=3 || args[0]!="e")
			{
				Console.Error.WriteLine("usage: rar e <archive> <dir>");
				return 1;
			}

			try
			{
				Directory.CreateDirectory(args[2]);

				ExtractionOptions oOptions=new ExtractionOptions();
				oOptions.ExtractFullPath=false;
				oOptions.Overwrite=true;

				using(RarArchive oArchive=RarArchive.Open(args[1]))
					foreach(RarArchiveEntry oEntry in oArchive.Entries)
						if(!oEntry.IsDirectory)
							oEntry.WriteToDirectory(args[2],oOptions);

				return 0;
			}
			catch(Exception e)
			{
				Console.Error.WriteLine("Could not extract "+args[1]+": "+e.Message);
				return 2;
			}
		}
	}
}
