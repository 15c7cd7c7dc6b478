using System;
using System.IO;
using Torrimex;
using Xunit;

namespace Tests
{
	[CollectionDefinition("Console",DisableParallelization=true)]
	public class ConsoleCollection
	{
	}

	/// <summary>
	/// Tests that read what goes to the console, run alone
	/// </summary>
	[Collection("Console")]
	public class ConsoleTests
	{
		[Fact]
		public void ProgressIndicator_MarksEveryTenthAndHundredth()
		{
			StringWriter oOut=new StringWriter();
			TextWriter oOld=Console.Out;
			Console.SetOut(oOut);
			try
			{
				ProgressIndicator oPI=new ProgressIndicator(10);
				int iBigMarks=0;
				for (int i=0;i<250;i++)
					if (oPI.CountOne())
						iBigMarks++;
				Assert.Equal(2,iBigMarks);
				Assert.False(oPI.Count(5));
				Assert.Equal(255,oPI.lCounter);
				oPI.Reset();
				Assert.Equal(0,oPI.lCounter);
			}
			finally
			{
				Console.SetOut(oOld);
			}
			Assert.Equal(".........."+"100"+"..........200.....",oOut.ToString());
		}
	}
}
