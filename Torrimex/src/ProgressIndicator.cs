/*
 * ProgressIndicator counts items, printing a dot at every multiple of iMarkOne and the count at
 * every multiple of ten times that; Done reports the elapsed seconds. PerformanceMonitor gathers
 * named timings: take a start tick with GetMark, pass it to Update to add the elapsed milliseconds
 * to that name's PerfMonObj, then export the totals with MergeIntoQueryString or SaveData.
 */
using System;
using System.Collections;



namespace Torrimex 
{
/**<summary>Progress tracker.</summary>*/
public class ProgressIndicator
{
    public long lCounter=0;
    bool bConOut=true;
    int iMarkOne=10;
    int iMarkTwo=100;

    long lStartTicks=0;

    public ProgressIndicator(int p_iMarkOne)
    {
        iMarkOne=p_iMarkOne;
        // iMarkOne must be non-zero, or the modulo in Count throws DivideByZeroException.
        iMarkTwo=iMarkOne*10;
        lStartTicks=DateTime.Now.Ticks;
    }

    public bool CountOne()
    {
        return(Count(1));

    }

    public void Reset()
    {
        lCounter=0;
        lStartTicks=DateTime.Now.Ticks;
    }

    public bool Count(int iExtra)
    {
        lCounter+=iExtra;

        // Marks fire only when the counter lands exactly on a multiple. With iMarkOne=10, going
        // from 95 by Count(10) to 105 prints nothing.
        if (lCounter%iMarkOne==0)
            if (bConOut) Utils.Write(".");

        if (lCounter%iMarkTwo==0)
        {
            if (bConOut) Utils.Write("{0}",lCounter);
            // The return value is true only at multiples of iMarkTwo, so callers can do periodic
            // work there.
            return(true);
        }
        return(false);
    }

    public void Done()
    {
        if (bConOut) 
        {
            // Ticks are 100 ns units; dividing by TicksPerSecond gives seconds.
            float fSecs=(float)((DateTime.Now.Ticks-lStartTicks)*1.0/TimeSpan.TicksPerSecond);
            Utils.WriteLine(" done: {0} in {1} secs",lCounter,fSecs);
        }
    }
}

/// <summary>
/// A value type, so Update has to copy it out of the table, change it and store it back.
/// </summary>
public struct PerfMonObj
{

	public string sName;
	public long lCount;
	public long lTotalTime;

	public PerfMonObj(string p_sName)
	{
		sName=p_sName;
		lCount=0;
		lTotalTime=0;
	}
}

/**<summary>Performance monitoring object.</summary>*/
public class PerformanceMonitor
{
    Hashtable oSeries=null;
    string sGroupName;
    DateTime oFrom;

    DateTime oTo;


    ~PerformanceMonitor()
    {
        Close();
    }

    /**<summary>Release resources.</summary>*/
    public void Close()
    {
        if (oSeries!=null)
        {
            oSeries.Clear();
            oSeries=null;
        }

    }

    /**<summary>Init object and clear existing.</summary>*/
    public PerformanceMonitor(string p_sGroupName)
    {
        // oSeries is still null here, so this Close call does nothing.
        Close(); 

        sGroupName=p_sGroupName;

        oFrom=DateTime.Now;

        oSeries=new Hashtable();
    }


    /**<summary>What it says on the tin.</summary>*/
    public string MergeIntoQueryString()
    {
        string sQ="";
        foreach(string sName in oSeries.Keys)
        {
            if (sQ.Length>0) sQ+="&";
            PerfMonObj oPM=(PerfMonObj) oSeries[sName];
            // Milliseconds become seconds with three decimals, e.g. 1234 becomes "1.234", using
            // the current culture's decimal separator. Names and values are not URL-encoded.
            sQ+=sName+"="+String.Format("{0:0.000}",oPM.lTotalTime*1.0/1000);
        }

        return(sQ);

    }


    /**<summary>Update perf data.</summary>*/
    public long Update(string sName,long lMarkTime)
    {

        PerfMonObj oPM;

        if (oSeries.Contains(sName))
            oPM=(PerfMonObj) oSeries[sName];
        else
            oPM=new PerfMonObj(sName);


        // Ticks divided by 10000 gives whole milliseconds, truncated; a mark 25000 ticks ago gives
        // 2.
        long lTime=(DateTime.Now.Ticks-lMarkTime)/10000;

        oPM.lTotalTime+=lTime;
        oPM.lCount++;

        // Without this store back, the changes to the struct copy would be lost.
        oSeries[sName]=oPM;

        return(lTime);
    }


    public long GetMark()
    {
        return(DateTime.Now.Ticks);
    }

    /**<summary>Save stats to DB.</summary>*/
    public void SaveData(EasyDB oEasyDB)
    {
        oTo=DateTime.Now;

        try
        {

            // The flag is switched off while the records are written and restored afterwards.
            bool bDisplayQueries=oEasyDB.bMonitorPerformance;
            oEasyDB.bMonitorPerformance=false;

            foreach(PerfMonObj oPM in oSeries.Values)
            {
                try
                {
                    CreatePerfMonRecord(oEasyDB,sGroupName,oPM.sName,oPM.lTotalTime,oPM.lCount,oFrom.ToString(),oTo.ToString());
                }
                catch(Exception e)
                {
                    Utils.WriteLine("Could not save performance metric: "+e.ToString());
                    // After each failed record the error is printed and Utils.ReadLine is called
                    // before the next record.
                    Utils.ReadLine("");
                }
            }

            oEasyDB.bMonitorPerformance=bDisplayQueries;
        }
        catch(Exception e)
        {
            Utils.WriteLine("Could not save perf stats: "+e.ToString());
        }

    }


    /// <summary>
    /// Runs the named query "insert_perfmonitem" with positional values; the times are passed as
    /// DateTime.ToString text.
    /// </summary>
    private void CreatePerfMonRecord(EasyDB oEasyDB,string sGroupName,string sName,long lWorkTime,long lCount,string oFrom,string oTo)
    {
        oEasyDB.ExecQueryByName(
            "insert_perfmonitem", 
            sGroupName,sName,lWorkTime,lCount,oFrom,oTo);

    }
}



}
