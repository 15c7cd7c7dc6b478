/*
 * Parses robots.txt text for one user agent, collecting disallowed path prefixes and a crawl
 * delay, then answers whether a URL may be fetched. Wildcard rules apply until a section naming
 * this agent appears. At that point earlier paths are discarded and only that section's rules
 * count. Parsing stops at the first user-agent line that follows a rule in the agent's own
 * section.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

using DBDataProvider = System.Data.SqlClient.SqlConnection;
using DBParameter = System.Data.SqlClient.SqlParameter;
using DBCommand = System.Data.SqlClient.SqlCommand;
using DBDataReader = System.Data.SqlClient.SqlDataReader;
using DBDataAdapter = System.Data.SqlClient.SqlDataAdapter;
using DBTransaction = System.Data.SqlClient.SqlTransaction;

namespace Torrimex 
{
    /** <summary>
    Represent a Robots.txt file, built from its text representation.
    This class parses the text data and can also answer queries
    about a specific URL.
    </summary>*/
    public class RobotsTXT
    {
        /// <summary>
        /// The lazy first group ends at the first colon. For example "Disallow: /tmp/ # x" gives
        /// "Disallow" and " /tmp/ # x" before trimming and comment removal.
        /// </summary>
        private static Regex oHeaderRegEx=new Regex("(.*?):(.*)");

        /// <summary>
        /// Matched as a substring of each User-agent value, so "mybot" also matches "mybot-news".
        /// An empty agent matches every value.
        /// </summary>
        private string sUserAgent=null;

        /**<summary>Delay between site fetches.</summary>*/
        private int iSiteFetchDelay=-1;

        /**<summary>Good default.</summary>*/
        public static int DEFAULT_DELAY_PER_SITE=1;

        /**<summary>DO NOT allow more than 120sec delay per site due to its ridiculous!</summary>*/
        private const int MAX_DELAY_PER_SITE=120;

        /// <summary>
        /// Lowercased prefixes, stored with any trailing slash removed.
        /// </summary>
        private ArrayList oDisallowedPaths=null;

        /**<summary>Shortcut (disallow: /).</summary>*/
        private bool bEverythingDisallowed=false;


        public DateTime oExpiryDate;
        public string sDomain="";


        public RobotsTXT(string p_sUserAgent,string p_sDomain,DateTime p_oExpiryDate,string sData)
        {
            sUserAgent=p_sUserAgent.ToLower();
            sDomain=p_sDomain;
            oExpiryDate=p_oExpiryDate;

            oDisallowedPaths=new ArrayList();

            ProcessRobotsData(sData);
        }


        ~RobotsTXT()
        {
            if (oDisallowedPaths!=null)
            {
                oDisallowedPaths.Clear();
                oDisallowedPaths=null;
            }
        }


        /**<summary>Load RobotsTXT from text data.</summary>*/
        public void ProcessRobotsData(string sData)
        {

            Match oMatch;

            // bRelevantMatch means the current rules apply to us, and bOwnMatch means a section
            // naming our agent was seen. bDisAllowEver means a rule line has appeared since the
            // last User-agent line, so the next User-agent starts a new section.
            bool bRelevantMatch=false;
            bool bDisAllowEver=false;
            bool bOwnMatch=false;

            foreach(string sLine in sData.Split((char) '\n',(char) '\r'))
            {
                if (sLine.Trim()=="") continue;

                // Lines of 200 characters or more with no colon in their first 50 characters are
                // skipped.
                if (sLine.Length>=200 && sLine.IndexOf(":",0,50)==-1) // skip over long lines
                    continue;

                oMatch = oHeaderRegEx.Match(sLine);
                if (oMatch.Success) 
                {
                    // Match the access type.
                    string sHeaderName = oMatch.Groups[1].Value.ToLower().Trim();

                    // Match the instructions.
                    string sHeaderValue = oMatch.Groups[2].Value.Trim();

                    // strip off comments
                    if (sHeaderValue.IndexOf("#")!=-1)
                        sHeaderValue=sHeaderValue.Substring(0,sHeaderValue.IndexOf("#")).Trim();



                    switch(sHeaderName)
                    {
                        //When we find our header, check to see if it is us.
                        case "user-agent":
                            // stop parsing here as our own section's rules have been read (the loop is the last thing done)
                            if (bOwnMatch && bDisAllowEver) return;

                            // "*" turns rules on only while no section for our agent has been
                            // seen.
                            if (sHeaderValue=="*")
                            {
                                if (!bOwnMatch)
                                    bRelevantMatch=true;
                            } else {
                                // Our own section resets the path list and the disallow-all
                                // shortcut, but not the crawl delay.
                                if (sHeaderValue.ToLower().Trim().IndexOf(sUserAgent)!=-1) 
                                {
                                    bRelevantMatch=true;
                                    bOwnMatch=true;
                                    bEverythingDisallowed=false;
                                    oDisallowedPaths.RemoveRange(0,oDisallowedPaths.Count); // clear existing list
                                } else
                                if (bDisAllowEver) // a new section, not one more agent line of the same one
                                    bRelevantMatch=false;

                            }

                            if (bDisAllowEver) bDisAllowEver=false;


                            break;

                            //If it is us then add the paths to the list
                        case "disallow":
                            bDisAllowEver=true;

                            // An empty Disallow value allows everything and is ignored.
                            if (bRelevantMatch && sHeaderValue!="")
                                if (sHeaderValue=="/")
                                    bEverythingDisallowed=true; 
                                else
                                {
                                    // "/private/" is stored as "/private", and that prefix also
                                    // blocks "/privateer".
                                    if (sHeaderValue[sHeaderValue.Length-1]=='/') 
                                        sHeaderValue=sHeaderValue.Substring(0,sHeaderValue.Length-1);
                                    oDisallowedPaths.Add(sHeaderValue.ToLower());
                                }
                            break;

                            // grab crawl delay
						case "crawl-delay":
							// Crawl-delay also counts as a rule line. Only whole numbers parse;
							// "0.5" is ignored.
							bDisAllowEver=true;
							try
							{
							    int iTmp=Int32.Parse(sHeaderValue);
							    // A delay from a section that doesn't apply is used only when no
							    // delay has been set yet.
							    if (bRelevantMatch)
							        iSiteFetchDelay=iTmp;
							    else
							    if (iSiteFetchDelay==-1)
							        iSiteFetchDelay=iTmp;
							}
							catch{}
                            break;
                    }



                }
            }
        }

        /**<summary>Return TRUE if URL is within a legal path.</summary>*/
        public bool CheckURL(string sURL)
        {
            // Returns false when everything is disallowed or the delay is over 120.
            if (bEverythingDisallowed) return(false);
            if (iSiteFetchDelay>MAX_DELAY_PER_SITE) return(false); // block sites with huge delays

            Uri oURL=null;

            try
            {
                // Needs an absolute URL; a relative or malformed string makes the constructor
                // throw, which counts as not allowed.
                oURL=new Uri(sURL);
            }
            catch
            {
                return(false);
            }


            // The lowercased path plus query is compared by prefix: "/tmp" blocks "/tmp/a.html?x".
            string sPath=oURL.PathAndQuery.ToLower();


            for(int i=0;i<oDisallowedPaths.Count;i++)
            {
                string sDict=(string) oDisallowedPaths[i];

                if (sPath.Length<sDict.Length) continue;

                // compare sub string
                if (sPath.Substring(0,sDict.Length)==sDict) 
                    return(false);
            }

            return(true);
        }


        /**<summary>Return current delay per site (use defaults if none found).</summary>*/
        public int GetDelay()
        {
            return(GetDelay(DEFAULT_DELAY_PER_SITE));
        }

        /**<summary>Get current delay with your own default.</summary>*/
        public int GetDelay(int iDEFAULT_DELAY_PER_SITE)
        {
            // -1 means no delay was read; values above 120 are capped.
            if (iSiteFetchDelay==-1) return(iDEFAULT_DELAY_PER_SITE);
            if (iSiteFetchDelay>MAX_DELAY_PER_SITE) return(MAX_DELAY_PER_SITE);
            return(iSiteFetchDelay);
        }
    }

}
