/*
 * Value type holding a statistics group name, its unit label and a flag for whether its figures
 * are differences.
 */
using DBDataProvider = System.Data.SqlClient.SqlConnection;
using DBParameter = System.Data.SqlClient.SqlParameter;
using DBCommand = System.Data.SqlClient.SqlCommand;
using DBDataReader = System.Data.SqlClient.SqlDataReader;
using DBDataAdapter = System.Data.SqlClient.SqlDataAdapter;
using DBTransaction = System.Data.SqlClient.SqlTransaction;


namespace Torrimex 
{
/**<summary>StatGroupInfo values.</summary>*/
public struct StatGroupInfo
{
    public string sGroup;
    public string sUnitName; // this is UNIT like rows or bytes
    public bool bDiffMode; // if TRUE we must deal with diff stats

    /// <summary>
    /// The fields are assigned straight from the arguments, with no checks.
    /// </summary>
    public StatGroupInfo(string p_sGroup,string p_sUnitName,bool p_bDiffMode)
    {
        bDiffMode=p_bDiffMode;
        sUnitName=p_sUnitName;
        sGroup=p_sGroup;
    }
}

}
