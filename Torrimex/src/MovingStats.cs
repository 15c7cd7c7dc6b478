using System;


namespace Torrimex
{
    /// <summary>
    /// Sums per-second counts held in fixed arrays of MAX_SECONDS slots; iPos is the newest slot.
    /// </summary>
    public class MovingStats
    {
        public int MAX_SECONDS = 60;
        public int MOVE_WATER_MARK = 30; // defines how far past have we moved since last sum call

        private long[] lTimeFrom = null;
        private long[] lTimeTo = null;
        private int[] iData = null;

        private int iPos = 0;
 

        public MovingStats()
        {
            // Array sizes come from MAX_SECONDS at construction; changing it afterwards does not
            // resize them.
            lTimeTo = new long[MAX_SECONDS];
            lTimeFrom = new long[MAX_SECONDS];
            iData = new int[MAX_SECONDS];
        }

        ~MovingStats()
        {
            lTimeTo = null;
            lTimeFrom = null;
            iData = null;
        }

        private bool IsSameSecond(long lTicks1, long lTicks2)
        {
            if (lTicks1 / TimeSpan.TicksPerSecond == lTicks2 / TimeSpan.TicksPerSecond)
                return true;

            return false;

            
        }

        /// <summary>
        /// Adds value to the slot of the current second; a new second takes the next slot, and when
        /// slots run out the newest MOVE_WATER_MARK of them move to the front
        /// </summary>
        public void Add(int iValue)
        {
            long lNow = DateTime.Now.Ticks;

            if (iPos > 0 && IsSameSecond(lTimeFrom[iPos], lNow))
            {
                iData[iPos] += iValue;
                lTimeTo[iPos] = lNow;
                return;
            }

            iPos++;

            if (iPos >= iData.Length)
            {
                Array.Copy(lTimeFrom, iData.Length - MOVE_WATER_MARK, lTimeFrom, 1, MOVE_WATER_MARK);
                Array.Copy(lTimeTo, iData.Length - MOVE_WATER_MARK, lTimeTo, 1, MOVE_WATER_MARK);
                Array.Copy(iData, iData.Length - MOVE_WATER_MARK, iData, 1, MOVE_WATER_MARK);
                iPos = MOVE_WATER_MARK + 1;
            }

            lTimeFrom[iPos] = lNow;
            lTimeTo[iPos] = lNow;
            iData[iPos] = iValue;
        }

        /// <summary>
        /// Walks back from iPos summing slots whose start time is within the last p_iLastSeconds;
        /// p_iMilliSecs is the span between the newest and oldest included slot end, or 1000 when
        /// nothing is summed.
        /// </summary>
        public void GetRecentSum(int p_iLastSeconds, out int p_iMilliSecs, out int p_iSum)
        {
            int iSum=0;
            int iMilliSecs = 1000;

            // go thru all of stuff moving back from current position
            // to see if anything falls into timeframe period


            try
            {

                long lTicks = DateTime.Now.AddSeconds(-p_iLastSeconds).Ticks;


                int p;
                long lStart, lEnd;

                // security window to avoid index bombing...
                if (iPos > 0 && iPos < iData.Length)
                {

                    p = iPos;
                    lEnd = lTimeTo[iPos];
                    lStart = lTimeTo[iPos]; // set default to sharing the same second and no milli secs


                    for (; p >= 0; p--)
                    {

                        // stop if we are out of range...
                        if (lTimeFrom[p] < lTicks)
                        {
                            break;
                        }

                        iSum += iData[p];
                        lStart = lTimeTo[p];

                    }

                    // Ticks to milliseconds: 10,000 ticks per ms, so 25,000,000 ticks give 2500.
                    // With nothing summed the span stays 1000.
                    if (p < iPos)
                        iMilliSecs = (int)((lEnd - lStart) / 10000);

                }
            }
            catch(Exception e)
            {
                Utils.WriteLine("MovingStats error (non-fatal but values could be wrong): "+e.ToString());
            }

            p_iMilliSecs = iMilliSecs;
            p_iSum = iSum;
        }

    }
}
