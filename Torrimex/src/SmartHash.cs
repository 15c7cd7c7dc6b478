/*
 * String map over a Hashtable whose keys are lowercased while bLowerCase is true, which makes
 * lookups case-insensitive. Values are stored as strings, and GetInt parses them when read.
 * Changing bLowerCase after keys are added only changes how later keys are normalized.
 */
using System;
using System.Collections;


namespace Torrimex 
{
/**<summary>String Manipulation (use this instead of HashTable).</summary>*/
public class SmartHash
{
    public bool bLowerCase=true;
    public Hashtable oHash=null;  

    public SmartHash()
    {
        oHash=new Hashtable();
    }

    ~SmartHash()
    {
    }

    /**<summary>Assign hash, overwrite existing.</summary>*/
    public void SetKey(string sKey,string sValue)
    {
        // Overwrites any existing value; a null key throws because ToLower is called on it.
        oHash[bLowerCase?sKey.ToLower():sKey]=sValue;
    }

    public void SetKey(string sKey,int iValue)
    {
        oHash[bLowerCase?sKey.ToLower():sKey]=iValue.ToString();
    }

    public bool Contains(string sKey)
    {
        return(oHash.Contains(bLowerCase?sKey.ToLower():sKey));
    }

    public string GetString(string sKey)
    {
        return(GetString(sKey,""));
    }

    public int GetInt(string sKey)
    {
        // -1 is returned when the key is missing or its value isn't an int.
        return(GetInt(sKey,-1));
    }

    public string GetString(string sKey,string sDefaultValue)
    {
        string sKeyWork=bLowerCase?sKey.ToLower():sKey;
            
        if (oHash.Contains(sKeyWork)) return((string) oHash[sKeyWork]);
        return(sDefaultValue);
    }

    /// <summary>
    /// Missing keys and text that int.Parse rejects, such as "12a", both give the default.
    /// </summary>
    public int GetInt(string sKey,int iDefaultValue)
    {
        string sKeyWork=bLowerCase?sKey.ToLower():sKey;
        try
        {   
            if (oHash.Contains(sKeyWork)) 
                return(int.Parse((string) oHash[sKeyWork]));
        }
        catch
        {
        }

        return(iDefaultValue);
    }
}



}
