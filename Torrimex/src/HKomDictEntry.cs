namespace Torrimex
{
    /// <summary>
    /// Statistics entry of HKomDict: how often a text of a type was seen and its bytes
    /// </summary>
    public class HKomDictEntry
    {
        /// <summary>
        /// Texts this long or longer are keyed by their CRC64
        /// </summary>
        public static int MIN_SIZE_FOR_CHECKSUM=32;

        public long lFreq=0;
        public string sType="";
        public string sText="";
        public long lBytes=0;
        public ulong ulCheckSum=0;
    }
}
