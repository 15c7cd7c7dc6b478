using System;
using System.Collections;
using System.Threading;

namespace Torrimex
{
    public class Stats
    {
        // called by outside from within thread context to pass incremental data
        public delegate void IncrementalUpdate(string sPeriod, string sGroup, bool bDataShrink);

        // called by outside from within thread context to pass series data
        public delegate void StatsCallBack(Hashtable oValues);

        public void SetIncrementalUpdate(string p_sIncPeriod, string p_sIncGroup, IncrementalUpdate p_oIncrementalUpdate)
        {
            sIncPeriod = p_sIncPeriod;
            sIncGroup = p_sIncGroup;
            oIncrementalUpdate = p_oIncrementalUpdate;
        }


        public int SERIES_MAX_THRESHOLD = 180;
        public float SERIES_SHINK_FACTOR = .2f;

        private Hashtable oGroupsInfo = new Hashtable();
        private Hashtable oIntervals = new Hashtable();
        private ArrayList oPeriodIdx = null;
        private Hashtable oMeasuredVars = new Hashtable();
        private ArrayList oMeasuredVarsIdx = new ArrayList();
        private Hashtable oPeriodLastUpdate = new Hashtable();

        private StatsCallBack oCallBack=null;

        private IncrementalUpdate oIncrementalUpdate = null;
        private string sIncGroup = "";
        private string sIncPeriod = "";


        /// <summary>
        /// One flat list per period, in sorted period-name order; each tick appends iVariables
        /// values in oMeasuredVarsIdx order, so entry k of variable v sits at v + k * iVariables.
        /// </summary>
        private ArrayList[] oSeries=null;
        /// <summary>
        /// Tick stamps for each period, parallel to oSeries: entry k here belongs to the k-th chunk
        /// of iVariables values there.
        /// </summary>
        private ArrayList[] oDates = null;
        
        private Timer oTimer = null;
        private int TIMER_CALLBACK_PERIOD = 1000; // timer callback for recalc
        

        private int iIncCalls = 0;
        /// <summary>
        /// Fixed by the first call to BuildInternalStructs; variables that appear later get no slot
        /// and are never recorded.
        /// </summary>
        private int iVariables = 0; // number of variables collected, so we would know chunk size;

        /// <summary>
        /// The callback is invoked once here, before the timer starts, to learn the variable names,
        /// so it must already work during construction.
        /// </summary>
        public Stats(StatsCallBack p_oCallBack, ArrayList p_oGroupsInfo)
        {
            // this tell us how often we need to record values
            oIntervals.Add("1 Sec", 1);
            oIntervals.Add("10 Secs", 10);
            oIntervals.Add("1 Min", 1 * 60);
            oIntervals.Add("5 Mins", 5 * 60);
            oIntervals.Add("10 Mins", 10 * 60);
            oIntervals.Add("15 Mins", 15 * 60);
            oIntervals.Add("30 Mins", 30 * 60);
            oIntervals.Add("1 Hour", 60 * 60);
            oIntervals.Add("3 Hours", 3 * 60 * 60);
            oIntervals.Add("12 Hours", 12 * 60 * 60);
            oIntervals.Add("Day", 24 * 60 * 60);


            // init
            oSeries = new ArrayList[oIntervals.Count];
            oDates = new ArrayList[oIntervals.Count];
            for (int i = 0; i < oIntervals.Count; i++)
            {
                oSeries[i] = new ArrayList();
                oDates[i] = new ArrayList();

            }


            // set group stuff
            foreach (StatGroupInfo oGInfo in p_oGroupsInfo)
                oGroupsInfo[oGInfo.sGroup] = oGInfo;

            // call-back
            oCallBack = p_oCallBack;
            
            // build internal struct so we know how to field series for different variables
            BuildInternalStructs();
            
            // get timer period from minimal observation window
            TIMER_CALLBACK_PERIOD=GetTimerCallBackPeriod();
            
            // start timer callback
            oTimer = new Timer(new TimerCallback(_TimerCallBack), null, -1, (int)TIMER_CALLBACK_PERIOD);
            // The timer is created stopped (due time -1) and started only here, so the first tick
            // cannot run before every field above is set.
            oTimer.Change(0, (int)TIMER_CALLBACK_PERIOD); // start it with given period
        }

        /// <summary>
        /// Returns the shortest interval in milliseconds, for example 1000 for "1 Sec"; every other
        /// period is a multiple that ticks on a later callback.
        /// </summary>
        private int GetTimerCallBackPeriod()
        {
            int iPeriodSecs=-1;
            int iLen;

            foreach (string sKey in oIntervals.Keys)
            { 
                iLen=(int)oIntervals[sKey];
                if (iLen < iPeriodSecs || iPeriodSecs==-1)
                    iPeriodSecs = iLen;
            }
    
            if (iPeriodSecs == -1)
                throw new Exception("Timer callback could not be set because there are no periods specified with positive time!");

            return iPeriodSecs * 1000;
        }

        // build internal structs for static indexing later
        private void BuildInternalStructs()
        {
            Hashtable oValues = new Hashtable();

            // get values from callback
            oCallBack(oValues);

            // build indexes and offsets to them
            if (iVariables == 0)
            {

                // Sorting fixes each variable's position so every stored chunk has the same layout
                // regardless of Hashtable key order.
                oMeasuredVarsIdx = new ArrayList(oValues.Keys);
                oMeasuredVarsIdx.Sort();
                for (int i = 0; i < oMeasuredVarsIdx.Count; i++)
                    oMeasuredVars[oMeasuredVarsIdx[i]] = i;

                iVariables = oMeasuredVarsIdx.Count;
            }


     
           // Periods are sorted by name, not length, so oSeries[i] follows this string order;
           // GetPeriodIndex is the only mapping from a name to i.
           oPeriodIdx=new ArrayList(oIntervals.Keys);
       
            oPeriodIdx.Sort();

        }

        /// <summary>
        /// Runs on a thread-pool thread each TIMER_CALLBACK_PERIOD; exceptions are logged and
        /// swallowed so one bad tick does not stop later ticks.
        /// </summary>
        private void _TimerCallBack(object sender)
        {

            // make sure that callback is defines...
            if (oCallBack != null)
            {
                try
                {

                    Hashtable oValues=new Hashtable();
                    DateTime oDateNow = DateTime.Now;

                    // call-back will provide values
                    oCallBack(oValues);
                    // Used as the last-update time only for a period seen for the first time;
                    // lSecsDiff is then negative, so the series empty test decides.
                    DateTime oDateLast=DateTime.Now; // we will compare it with oDateNow just in case we did not correctly record first record

                    int iIntervalSecs;

                    // do update on each series...
                    for (int i=0;i<oPeriodIdx.Count;i++)
                    {
                        string sPeriod=(string)oPeriodIdx[i];

                        iIntervalSecs=(int)oIntervals[sPeriod];

                        if (!oPeriodLastUpdate.Contains(sPeriod))
                            oPeriodLastUpdate[sPeriod] = oDateNow;
                        else
                            oDateLast = (DateTime)oPeriodLastUpdate[sPeriod];

                        // secs are already set - get 100 nanosecs into seconds
                        long lSecsDiff = (oDateNow.Ticks - oDateLast.Ticks - iIntervalSecs*TimeSpan.TicksPerSecond) / TimeSpan.TicksPerSecond;

                        // do update if this is right moment re period for this one item
                        // or if the period is the same as timer callback then just set everything
                        // also if this is the first one

                        if (lSecsDiff >= 0  || iIntervalSecs==TIMER_CALLBACK_PERIOD/1000 || oSeries[i].Count==0)
                        {
                            // values and date stamp go in together, never while a caller reads
                            bool bDataShrink;
                            lock (this) bDataShrink=UpdateSeries(i, oValues, oDateNow);
                            oPeriodLastUpdate[sPeriod] = oDateNow;

                            if (oIncrementalUpdate != null && sIncPeriod == sPeriod)
                            {
                                // notify of the change, treating the first few calls as full refreshes
                                if (++iIncCalls < 10)
                                    bDataShrink = true;

                                if (bDataShrink)
                                    oIncrementalUpdate(sIncPeriod, sIncGroup, bDataShrink);
                                else
                                    oIncrementalUpdate(sIncPeriod, sIncGroup, bDataShrink);
                            }
                            
                           
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    Utils.WriteLine("Stats exception: "+e.ToString());
                }
            }

        }

        private int GetPeriodIndex(string sPeriod)
        {
            for (int i=0;i<oPeriodIdx.Count;i++)
                if ((string)oPeriodIdx[i] == sPeriod) return i;
            
            throw new Exception("Period "+sPeriod+" was not found!");
        }

        // return true if data was shrank due to reaching threshold
        private bool UpdateSeries(int iSeriesIdx, Hashtable oValues, DateTime oDateStamp)
        {

            int i;

            // When the callback returns a different variable count, the chunk layout still uses
            // the original sorted list; missing variables get null and extra ones are dropped.
            if (oMeasuredVars.Count != oValues.Count)
            {
                try
                {
                    foreach (string sVar in oValues.Keys)
                        if (!oMeasuredVarsIdx.Contains(sVar))
                        {
                        }
                }
                catch (Exception e)
                {
                    Utils.WriteLine("We had an irregularity in Stats object -- number of given vars ("+oValues.Count+
                        ")was not the same as number of expected vars ("+oMeasuredVars.Count+
                        "). We tried to check which ones but failed to do so due to: "+e.ToString());

                }
            }



    
            for(i=0;i<oMeasuredVarsIdx.Count;i++)
                if (oValues.Contains(oMeasuredVarsIdx[i]))
                    oSeries[iSeriesIdx].Add(oValues[oMeasuredVarsIdx[i]]);
                else
                    oSeries[iSeriesIdx].Add(null);

            // record date stamp for this...
            oDates[iSeriesIdx].Add(DateTime.Now.Ticks);



            // see if we need to shift series
            if (oDates[iSeriesIdx].Count >= SERIES_MAX_THRESHOLD)
            {
                // With the defaults 180 * 0.2 = 36 oldest entries are dropped once a series
                // reaches 180, leaving 144.
                int iShift = (int)(SERIES_MAX_THRESHOLD * SERIES_SHINK_FACTOR);

                // we need to shuffle the ...

                lock (this)
                {

                    oDates[iSeriesIdx].RemoveRange(0, iShift);
                    // Values are removed in whole chunks so the remaining entries stay aligned
                    // with oDates.
                    oSeries[iSeriesIdx].RemoveRange(0, iShift * iVariables);

                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// Returns period names ordered by length in seconds. The reference comparison matches only
        /// the boxed value already stored in oIntervals, which works because the list holds those
        /// same boxes.
        /// </summary>
        public ArrayList GetPeriods()
        {
            ArrayList a_Ret = new ArrayList(oIntervals.Values);
            a_Ret.Sort();

            ArrayList oFinalPeriods=new ArrayList();

            // looking for titles...
            foreach (object oObj in a_Ret)
                foreach (string s in oIntervals.Keys)
                    if (oObj==oIntervals[s])
                        oFinalPeriods.Add(s);

            return oFinalPeriods;
        }

        /// <summary>
        /// Maps each variable of the group, with the "group-" prefix removed, to its position in a
        /// stored chunk. Names without '-' reuse the group parsed from the previous name.
        /// </summary>
        public Hashtable GetVars(string sPeriod, string p_sGroup)
        {
            Hashtable oGroupVars = new Hashtable();

            if (oIntervals.Contains(sPeriod))
            {
                string sGroup="";
                string sVar="";
                int iPos;

                // go thru variables and get them all matching group name...
                foreach (string sS in oMeasuredVars.Keys)
                {
                    iPos = sS.IndexOf('-');
                    if (iPos != -1)
                        sGroup = sS.Substring(0, iPos);

                    if (p_sGroup != sGroup)
                        continue;

                    // get rid of group name...
                    sVar=sS.Substring(iPos+1,sS.Length-iPos-1);

                    // build vars list 
                    oGroupVars[sVar] = oMeasuredVars[sS];
                }
            }


            return oGroupVars;
        }
        /// <summary>
        /// gets all available groups for the specified period...
        /// </summary>
        /// <param name="sPeriod"></param>
        /// <returns></returns>
        public ArrayList GetGroups(string sPeriod)
        {
            Hashtable oGroupVars = new Hashtable();


            if (oIntervals.Contains(sPeriod))
            {
                string sGroup="";
                int iPos;

                // go thru variables and get them all matching group name...
                foreach (string sS in oMeasuredVars.Keys)
                {
                    // a.group-variable
                    //      ^

                    // get position of end of group name...
                    iPos = sS.IndexOf('-');
                    // get actual group name...
                    if (iPos != -1)
                        sGroup = sS.Substring(0, iPos);
      

                    // add it to the list if this is new group...
                    if (!oGroupVars.Contains(sGroup))
                        oGroupVars[sGroup] = 0;
                    else
                        oGroupVars[sGroup] = ((int)oGroupVars[sGroup] + 1);
                }
            }


            // return only keys
           
            return new ArrayList(oGroupVars.Keys); 
        }


  

        /// <summary>
        /// retrieves series for the specified variable
        /// </summary>
        /// <param name="sPeriod"></param>
        /// <param name="sGroup">specify group otherwise variable name is going to be ambigious</param>
        /// <param name="sVar"></param>
        /// <param name="oDate"></param>
        /// <param name="iStartFrom"></param>
        /// <returns></returns>
        public ArrayList GetSeries(string sPeriod, string sGroup, string sVar, ArrayList oDate,int iStartFrom)
        {
            // iStartFrom counts chunks (ticks), not list entries. The timer does not change the
            // series while they are read.
            lock (this)
            return GetSeries(GetPeriodIndex(sPeriod), GetVarPos(sGroup,sVar), IsDiffModeOn(sGroup), oDate, iStartFrom);
        }

        private bool IsDiffModeOn(string sGroup)
        {
            if (oGroupsInfo.Contains(sGroup))
                return ((StatGroupInfo)oGroupsInfo[sGroup]).bDiffMode; // reporting in difference mode
            else
                throw new Exception("No such group available - " + sGroup);
        }

        public string GetUnitsName(string sGroup)
        {
            if (oGroupsInfo.Contains(sGroup))
                return ((StatGroupInfo)oGroupsInfo[sGroup]).sUnitName;
            else
                throw new Exception("No such group available - " + sGroup);
        }

        private int GetVarPos(string sGroup, string sVar)
        {
            string sLookVar=sGroup+"-"+sVar;
            if (oMeasuredVars.Contains(sLookVar))
                return (int)oMeasuredVars[sLookVar];
            else
                throw new Exception("Could not find variable " + sVar+" in group "+sGroup);
        }

        /// <summary>
        /// In diff mode each result is the change from the previous tick divided by the seconds
        /// between them, so the first tick in range gives no value unless iStartFrom &gt; 0
        /// supplies the previous entry.
        /// </summary>
        private ArrayList GetSeries(int iPeriod, int iVarPos, bool bDiff, ArrayList oDate,int iStartFrom)
        {
            ArrayList arRet=new ArrayList();
            int iDateCount=0;
            int i;

            object oObj;
            object oObjLast=null;
            long lDateLast=0;
            long lDate = 0;
            string sCompareType = "";

            // Position of this variable in tick iStartFrom: with 5 variables, position 2 and
            // iStartFrom 3, this is 2 + 3 * 5 = 17.
            int iBasePos = iVarPos + iStartFrom * (iVariables);

            // we need to look at one entry in the past so that calculation would work...
            if (bDiff)
            {
                try
                {
                    if (oSeries[iPeriod].Count>iVarPos)
                        sCompareType = oSeries[iPeriod][iVarPos].GetType().ToString().ToLower(); // get type to do some math faster

                    if (iStartFrom>0)
                    {
                        // get new 0 element, so we could start math operation
                        oObjLast = oSeries[iPeriod][(iVarPos) + (iStartFrom-1) * (iVariables)];
                        lDateLast=(long)oDates[iPeriod][iStartFrom-1];
                    }
                }
                catch (Exception e)
                {
                    Utils.WriteLine("Exception: " + e.ToString());
                }
            }
     

            int iSecs=1;
            bool bSkipped=false; 
        
            
            
            for (i = iBasePos; i < oSeries[iPeriod].Count; i += iVariables)
            {
                bSkipped = false;

                try
                {

                    oObj = oSeries[iPeriod][i];
                    lDate=(long)oDates[iPeriod][iStartFrom+iDateCount];
 

                    if (bDiff && oObjLast!=null)
                    {
                        iSecs=1;
                        try
                        {
                            // get it as number of seconds (nano-secs portion)
                            iSecs=(int)((lDate-lDateLast)/TimeSpan.TicksPerSecond);
                        }
                        catch
                        {
                        // skip division by zero
                        }

                        // sanity check
                        if (iSecs<=0)
                            iSecs=1;

                        arRet.Add(SubtractObjects(sCompareType, oObj, oObjLast,iSecs));
                    }
                    else if (!bDiff)
                        arRet.Add(oObj);
                    else
                        bSkipped=true;

                        // Runs for every entry, including the one skipped in diff mode, so the
                        // next difference has a base.
                        oObjLast = oObj;
                        lDateLast=lDate;
                }
                catch
                { // no item then insert -1 (temporary functionality)
                    arRet.Add(-1);
                }

                // record the dates
                if (oDate != null && iDateCount < oDates[iPeriod].Count && !bSkipped)
                    oDate.Add(lDate);

                iDateCount++;
            }

            if (oDate != null && oDate.Count != arRet.Count)
                throw new Exception("Number of data items and date items is not the same!");

            return arRet;

        }


        /// <summary>
        /// Only integer types are handled; anything else, including null values, gives -1. Integer
        /// division drops fractions, so a change of 5 over 2 s gives 2.
        /// </summary>
        private object SubtractObjects(string sType, object oObj1, object oObj2,int iInterval)
        {
            try
            {

                // best to make it inline with CastToDouble!

                switch (sType)
                { // we need to do switch in order as much as possible to get values as close to original
                    // as we can, kind of bastardised...
                    case "system.int16":
                        return (short)((short)oObj1 - (short)oObj2)/iInterval;
                    case "system.uint16":
                        return (ushort)((ushort)oObj1 - (ushort)oObj2) / iInterval;
                    case "system.int32":
                        return ((int)oObj1 - (int)oObj2) / iInterval;
                    case "system.uint32":
                        return ((uint)oObj1 - (uint)oObj2) / (uint)iInterval;
                    case "system.int64":
                        return ((long)oObj1 - (long)oObj2) / iInterval;
                    case "system.uint64":
                        return ((ulong)oObj1 - (ulong)oObj2) / (uint)iInterval;
                    default:
                        throw new Exception("Unsupported type " + sType + " for object substruction!");
                }


            }
            catch
            {
                return -1;
            }

        }

        /// <summary>
        /// Returns -1 for unsupported types, which cannot be told apart from a real -1.
        /// </summary>
        public double CastToDouble(object oObj1)
        {
            string sType = oObj1.GetType().ToString().ToLower();

            try
            {

                // best to make it inline with SubtractObjects!

                switch (sType)
                { // we need to do switch in order as much as possible to get values as close to original
                    // as we can, kind of bastardised...
                    case "system.int16":
                        return (short)oObj1;
                    case "system.uint16":
                        return (ushort)oObj1;
                    case "system.int32":
                        return (int)oObj1;
                    case "system.uint32":
                        return (uint)oObj1;
                    case "system.int64":
                        return (long)oObj1;
                    case "system.uint64":
                        return (ulong)oObj1;

                    default:
                        throw new Exception("Unsupported type " + sType + " for object substruction!");
                }


            }
            catch
            {
                return -1;
            }

        }


        /// <summary>
        /// Stops the timer if the object is collected without ShutDown; call ShutDown explicitly to
        /// stop sampling at a known time.
        /// </summary>
        ~Stats()
        {
            ShutDown();
        }

        public void ShutDown()
        {
            // kill timer callback
            try
            {
                if (oTimer != null)
                {
                    oTimer.Change(-1, -1);
                    oTimer.Dispose();
                    oTimer = null;
                }    
            }
            catch
            { }
        }


    }
}
