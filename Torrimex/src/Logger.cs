/*
 * Static logger that appends timestamped lines to a text file under the startup directory and,
 * optionally, echoes them to the console. Overloads without a module name build a location tag
 * from the call stack. Every level goes through Log(type, module, message) and then the private
 * Log(line), which reports its own failures through Utils.WriteLine instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

using DBProvider = System.Data.SqlClient.SqlConnection;


namespace Torrimex 
{
/**<summary>Global logger.</summary>*/
public class Logger
{
	/// <summary>
	/// Relative path, combined with Utils.GetStartUpDirectory on every write. If the "logs" folder
	/// is missing, File.Create throws and the entry only reaches Utils.WriteLine.
	/// </summary>
	public static string sFileName=Path.Combine("logs","system.txt");
	public static bool bConsoleOutput=true;

	private Logger()
	{
	}

	/**<summary>Log an error entry.</summary>*/
	public static void Error(string sModule,string sMsg)
	{
		Log(LogTypes.Error,sModule,sMsg);
	}
	public static void CriticalError(string sModule,string sMsg)
	{
		Log(LogTypes.CriticalError,sModule,sMsg);
	}
	public static void Warning(string sModule,string sMsg)
	{
		Log(LogTypes.Warning,sModule,sMsg);
	}



	/**<summary>Same as above but without module (automatic)</summary>*/
	public static void Error(string sMsg)
	{
		Log(LogTypes.Error,GetCallersID(),sMsg);
	}
	public static void CriticalError(string sMsg)
	{
		Log(LogTypes.CriticalError,GetCallersID(),sMsg);
	}
	public static void Warning(string sMsg)
	{
		Log(LogTypes.Warning,GetCallersID(),sMsg);
	}
	public static void Message(string sMsg)
	{
		Log(LogTypes.Message,GetCallersID(),sMsg);
	}
	/// <summary>
	/// StackFrame(2) skips this method and the overload that called it, so it points at the code
	/// that called Error, Warning and the rest. It has to be called directly from those overloads.
	/// Without debug symbols the file name is empty and the line is 0.
	/// </summary>
	private static string GetCallersID()
	{
		string sCallersName="";

		try
		{
			// we try to get the caller code location so we would make our logs easier to trace
			System.Diagnostics.StackFrame oCallerFrame = new System.Diagnostics.StackFrame(2,true);

			// get the method
			string sMethod=oCallerFrame.GetMethod().ToString();

			// get the filename
			string sFileName=oCallerFrame.GetFileName();
	
			// line number
			int iLine=oCallerFrame.GetFileLineNumber();

			sCallersName="["+Path.GetFileName(sFileName)+" line "+iLine+": "+sMethod+"] ";
		}
		catch(Exception e)
		{
			sCallersName="(Unknown code location due to "+e.Message+")";
		}

		return(sCallersName);
	}

	/**<summary>Log a message.</summary>*/
	public static void Log(LogTypes oLogType,string sModule,string sMsg)
	{
		// LogTypes.Message has no case, so such lines carry no level label: "[time] module:
		// message".
		string sLine="["+System.DateTime.Now.ToString()+"] ";
		switch(oLogType)
		{
			case LogTypes.CriticalError:
				sLine=sLine+"Critical Error in ";
				break;
			case LogTypes.Error:
				sLine=sLine+"Error in ";
				break;
			case LogTypes.Warning:
				sLine=sLine+"Warning from ";
				break;
		}

		sLine=sLine+sModule+": "+sMsg+"\n";

		Log(sLine);
	}


	/**<summary>Log entry to main log file.</summary>*/
	private static void Log(string sLine)
	{
		try
		{
			string sOut=Utils.GetStartUpDirectory()+Path.DirectorySeparatorChar+sFileName;

			// The file is created empty first because FileMode.Open below fails when the file
			// doesn't exist.
			if (!File.Exists(sOut))
			{
				// ensure the file is accessible first
				using(FileStream A=File.Create(sOut)){}
			}


			// The file is opened and closed for each entry, then the stream seeks to the end so
			// the bytes are appended.
			FileStream LogST=new FileStream(sOut,FileMode.Open,FileAccess.Write,FileShare.Read,1024);
			byte[] bLog = Encoding.Default.GetBytes(sLine);
			
			LogST.Seek(0, SeekOrigin.End);
			LogST.Write(bLog,0,bLog.Length);
			LogST.Close();
			LogST=null;


            // sLine already ends in "\n", so the console shows an extra blank line. The echo is
            // skipped if the file write threw.
            if (bConsoleOutput) Console.WriteLine(sLine);
		}
		catch(Exception e)
		{
			Utils.WriteLine("Can't log entry: "+e.ToString());
		}
	}

}


}
