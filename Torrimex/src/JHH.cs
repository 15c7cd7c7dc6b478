/*
 * Renders a template file into a StringBuilder one line at a time. Lines starting with a single
 * '#' are directives that set variables, include other files, call methods or switch output on and
 * off; all other lines are copied with each ##expr## span replaced by the result of EvalExpr.
 * Variables are looked up by GetVarValue in the request's oCGI values, in method calls, in oVars
 * and then in the hashes given to AddVars. Methods named in templates are found by reflection and
 * cached per name. The public Parse resets all variables afterwards when bClearVarsOnExit is set,
 * so AddVars has to be called again before each Parse.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections;

using DBDataProvider = System.Data.SqlClient.SqlConnection;
using DBParameter = System.Data.SqlClient.SqlParameter;
using DBCommand = System.Data.SqlClient.SqlCommand;
using DBDataReader = System.Data.SqlClient.SqlDataReader;
using DBDataAdapter = System.Data.SqlClient.SqlDataAdapter;
using DBTransaction = System.Data.SqlClient.SqlTransaction;

namespace Torrimex
{

/**<summary>Semi-complex page template engine.</summary>*/
public class JHH
{
    /// <summary>
    /// Holds values set by #define, #urlencode and #htmlencode. GetVarValue checks it before any
    /// hash in oVarsList.
    /// </summary>
    SmartHash oVars=new SmartHash();
    /// <summary>
    /// When true, an unresolved name renders as ##name## (lowercased and trimmed) instead of an
    /// empty string, which also makes it count as defined for #ifdef and #ifndef.
    /// </summary>
    public bool bEmptyVars=false;
    public bool bClearVarsOnExit=true;
    /// <summary>
    /// Extra SmartHash objects from AddVars, searched in the order they were added; the first one
    /// holding the key wins.
    /// </summary>
    ArrayList oVarsList=new ArrayList();

    /// <summary>
    /// Both tables are keyed by the function name exactly as written, so differently cased
    /// spellings get separate entries. One instance per name is reused for every later call, and
    /// ClearVars never empties these caches, so that instance's state lasts across Parse calls.
    /// </summary>
    Hashtable oDynaMethodsCache=new Hashtable();
    Hashtable oDynaTypesCache=new Hashtable();

    /// <summary>
    /// Include depth limit. The top file has depth 0, so includes can nest 10 levels deep and the
    /// next level throws.
    /// </summary>
    private static int MAX_RECURSION=10;

    /**<summary>Parse template.</summary>*/
    public StringBuilder Parse(string sFileName,WebRequest oWebReq)
    {
        // 16384 is only the starting capacity; the builder grows as needed.
        StringBuilder oStringBuilder=new StringBuilder(16384);

        Parse(sFileName,oStringBuilder,oWebReq,0);

        if (bClearVarsOnExit) ClearVars();
        return(oStringBuilder);
    }

    /**<summary>Extra vars hash.</summary>*/
    public void AddVars(SmartHash oExtraVars)
    {
        // The hash is kept by reference, so changes made to it before parsing are seen by lookups.
        oVarsList.Add(oExtraVars);
    }

    /**<summary>Clear all vars.</summary>*/
    private void ClearVars()
    {
        // Fresh objects are created instead of calling Clear, so hashes passed to AddVars are left
        // unchanged for the caller.
        oVars=new SmartHash();
        oVarsList=new ArrayList();
    }

    /**<summary>Execute CGI. Relay on method map!!</summary>*/
    private void ExecCGI(Object oCGI,MethodInfo oMethod,StringBuilder oSB,WebRequest oWebReq,string[] sParams)
    {
        // The target must take exactly (StringBuilder, WebRequest, string[]), in that order, or
        // Invoke throws. The method writes its output straight into oSB, and sParams is null when
        // no parameters were given.
        oMethod.Invoke(oCGI,new Object[]{oSB,oWebReq,sParams});
    }

    /**<summary>Execute CGI function.</summary>*/
    private void ExecFunc(string sFunction,WebRequest oWebReq,StringBuilder oSB)
    {
        // sFunction is a comma list: the first non-empty token is "Type.Method" and the rest are
        // string parameters. For example " Page.Menu , top, , 3" gives sFuncName "Page.Menu",
        // sCLSname "Page" and sParams {"top","3"}, because empty tokens are dropped.
        bool bFound=false;

        string sCLSname="";


        string sFuncName="";
        ArrayList oParamsList=new ArrayList();

        int iParamNo=0;

        foreach(string sParam in sFunction.Trim().Split(','))
        {
            if (sParam.Trim()=="") continue;

            if (++iParamNo==1) 
            {
                sFuncName=sParam.Trim();
                // Without a dot sCLSname stays empty and every type is scanned. Matching still
                // needs Type.Method, though, so a dotless name never matches and ends in the
                // not-found exception.
                if (sFuncName.IndexOf(".")!=-1) sCLSname=sFuncName.Substring(0,sFuncName.IndexOf("."));
            } else
                oParamsList.Add(sParam.Trim());

        }
        string[] sParams=null;
        // sParams stays null rather than becoming an empty array.
        if (oParamsList.Count>0) sParams=(string[]) oParamsList.ToArray(typeof(string));

        // we cache method here
        if (oDynaTypesCache.Contains(sFuncName) && oDynaMethodsCache.Contains(sFuncName))
        {
            ExecCGI(oDynaTypesCache[sFuncName],(MethodInfo) oDynaMethodsCache[sFuncName],oSB,oWebReq,sParams);
            bFound=true;
        } else
        {
        // search manually
        ArrayList oAssemblies=new ArrayList(Assembly.GetEntryAssembly().GetReferencedAssemblies());
        oAssemblies.Add(Assembly.GetEntryAssembly().GetName());

        foreach(AssemblyName oType in oAssemblies)
        {
            // This is a substring test, so any assembly whose full name contains "System" or
            // "mscorlib" anywhere is skipped.
            if (oType.FullName.IndexOf("System")!=-1 || oType.FullName.IndexOf("mscorlib")!=-1) continue;
            Assembly oAssembly=Assembly.Load(oType.FullName);

            foreach(Type jT in oAssembly.GetTypes())
            {
                if (bFound) break;
                string sType=jT.Name;

                // support for different CLS
                if (sCLSname!="" && sCLSname.ToLower()!=sType.ToLower()) continue;


                // we've got a type here
                foreach(MethodInfo oMethod in jT.GetMethods())
                {
                    if (bFound) break;


                    // Only the method name is compared. With overloads, the first one GetMethods
                    // returns is invoked, whatever its parameters.
                    string sTheMethod=sType+"."+(string) oMethod.Name;

                    // we found method to execute
                    if (sTheMethod.ToLower()==sFuncName.ToLower())
                    {
                        // Needs a public parameterless constructor. The instance is created once
                        // and cached for all later calls of this name, even when the method is
                        // static.
                        Object oCGI=Activator.CreateInstance(jT);
                        oDynaTypesCache[sFuncName]=oCGI;
                        oDynaMethodsCache[sFuncName]=oMethod;
                        ExecCGI(oCGI,oMethod,oSB,oWebReq,sParams);
                        bFound=true;


                    }
                }
            }

        }
        }

        // Inside Parse, this exception is caught by the parse loop, which logs it and stops
        // reading the current file.
        if (!bFound)
        {
            Utils.WriteLine("Could not find CGI method '"+sCLSname+"' to execute!");
            throw new Exception("Can't find CGI method to execute!");
        }
    }

    /**<summary>Handle templating.</summary>*/
    private void Parse(string sFileName,StringBuilder oSB,WebRequest oWebReq,int iRecur)
    {
        // Thrown before the try below, so the including file's catch handles it. That file stops
        // at its #include line while the files above it carry on.
        if (iRecur>MAX_RECURSION) throw new Exception("Maximum recursion reached!");

        FileIO oFIO=new FileIO();
        oFIO.BUFFER_SIZE=4096;

        // One level of conditional state: bIgnore suppresses lines, bIfMode marks an open block,
        // and bIfValSet records whether the condition held. Nothing is stacked, so an inner #endif
        // turns output back on even inside a false outer block.
        bool bIgnore=false;
        bool bIfMode=false;
        bool bIfValSet=true;


        try
        {
            // If the file can't be opened, the catch below logs it and the file adds no output.
            oFIO.OpenFileForReading(sFileName);

            string sLine="";
            while(oFIO.ReadLine(ref sLine))
            {
                    // Trimming removes all indentation from the output and lets indented
                    // directives work.
                    sLine=sLine.Trim();
                // "#word" is a directive, while a line starting with "##" is treated as text
                // holding expressions. A lone "#" is copied as text.
                if (sLine.Length>1 && sLine[0]=='#' && sLine[1]!='#') // preprocessor section
                {
                        bool bFound=true;
                        // The command is the run of letters after '#', and the value is the
                        // trimmed rest. For example "#define title Home" gives sCommand "define"
                        // and sValue "title Home".
                        int i=1;
                        for(;i<sLine.Length;i++)
                            if (!(Char.IsLetter(sLine[i]))) 
                            {
                                break;
                            }

                        string sCommand=sLine.Substring(1,i-1);
                        string sValue=sLine.Substring(i,sLine.Length-i).Trim();
                        bFound=true;


                        // This switch runs even while lines are being ignored, so #else and #endif
                        // can end a skipped block. As a result #urlencode and #htmlencode also
                        // take effect inside skipped blocks.
                        switch(sCommand.Trim().ToLower())
                        {
                            // not defined
                        case "ifndef":
                            {
                                bIfMode=true;
                                // #ifndef shows the block when the name resolves to an empty
                                // string.
                                if (GetVarValue(sValue.Trim(),oWebReq)=="")
                                {
                                    bIfValSet=true;
                                    bIgnore=false;
                                } else
                                {bIfValSet=false; bIgnore=true;}

                                break;
                            }
                            // defined
                        case "ifdef":
                            {
                                bIfMode=true;                               
                                if (GetVarValue(sValue.Trim(),oWebReq)!="") 
                                {
                                    bIfValSet=true;
                                    bIgnore=false;
                                }
                                else {bIfValSet=false; bIgnore=true;}
                                break;
                            }
                            // url encoded
                        case "urlencode":
                            {
                                // Takes exactly two single-space-separated tokens, "source
                                // target": source is resolved, URL-encoded and stored under
                                // target. Any other token count is silently ignored.
                                string[] sTmp=sValue.Trim().Split(' ');
                                if (sTmp.Length==2) oVars.SetKey(sTmp[1].Trim(),Utils.UrlEncode(GetVarValue(sTmp[0].Trim(),oWebReq)));
                                    break;
                            }   
                            // html encoded
                        case "htmlencode":
                            {
                                string[] sTmp2=sValue.Trim().Split(' ');
                                if (sTmp2.Length==2)
                                {		
                                    HTMLparser oTheParser=new HTMLparser();
                                    oVars.SetKey(sTmp2[1].Trim(),oTheParser.ChangeToEntities(GetVarValue(sTmp2[0].Trim(),oWebReq)));
                                }
                                break;
                            }
                            // if processing
                        case "if":
                            {
                                bIfMode=true;
                                // Any non-empty EvalExpr result counts as true, and that includes
                                // the error messages EvalExpr returns for bad expressions.
                                if (EvalExpr(sValue.Trim(),oWebReq)!="") 
                                {
                                    bIfValSet=true;
                                    bIgnore=false;
                                }
                                else
                                {
                                    bIfValSet=false;
                                    bIgnore=true;
                                }
                                break;
                            }
                            // else statement for IF processing
                        case "else":
                            {
                                // bIfValSet starts as true, so an #else with no #if before it
                                // switches output off until an #endif follows one.
                                if (bIfValSet)
                                    bIgnore=true;
                                else 
                                    bIgnore=false;

                                break;
                            }
                            // end of IF block
                        case "endif":
                            {
                                if (bIfMode)
                                {
                                    bIfMode=false;
                                    bIgnore=false;
                                }

                                break;
                            }

                        default:
                            // Marks the command as not handled here, so the check below lets the
                            // second switch see it.
                            bFound=false;
                            break;

                        }
                    
                        // Skips the second switch for conditional commands already handled, and
                        // for every directive inside an ignored block.
                        if (bIgnore || bFound) continue;

                        switch(sCommand.Trim().ToLower())
                        {
                        // include
                        case "include":
                            {
                                sValue=sValue.Replace("\"",""); // remove quotes
                                sValue=sValue.Replace("'",""); // remove single quotes
                                // The include path is relative to the current file's directory.
                                // The included file shares oSB and the variables, so its #define
                                // values remain set afterwards.
                                string sIncFile=Path.Combine(Path.GetDirectoryName(sFileName),sValue);
                                Parse(sIncFile,oSB,oWebReq,iRecur+1);

                                break;
                            }
                            // define var
                        case "define":
                            {
                                // The first space splits the name from the value, and a name with
                                // no value is set to "true". For example "#define debug" stores
                                // debug = "true".
                                int iSpace=sValue.IndexOf(' ');
                                
                                if (iSpace==-1) 
                                    oVars.SetKey(sValue,"true");
                                else                                
                                    oVars.SetKey((sValue.Substring(0,iSpace)).Trim(),(sValue.Substring(iSpace,sValue.Length-iSpace)).Trim());

                                break;
                            }
                            // invoke CGI
                        case "call":
                            {
                                ExecFunc(sValue,oWebReq,oSB);
                                break;
                            }
                            // undefine var
                        case "undef":
                            {
                                // Removes the key directly from oHash after lowercasing it, to
                                // match how SmartHash stores keys by default.
                                oVars.oHash.Remove(sValue.Trim().ToLower());
                                break;
                            }
                        // Unknown directives produce no output.
                        default:
                            bFound=true;
                            break;

                        }
                } else
                {
                        // if we're ignoring lines, skip further processing
                        if (bIgnore) continue;

                        // Lines of two characters or fewer can't hold a ##..## pair and are copied
                        // as they are.
                        if (sLine.Length>2)
                        {

                            // go through characters and search for variables
                            int iVarCount=0;
                            int iPos=-1;

                            // An opening "##" moves i3 past itself and records iPos. The loop's
                            // own increment then skips the character at iPos, which iVarCount+1
                            // makes up for. Trace for "Hi ##name##!": iPos=5, then a, m, e give
                            // iVarCount=3, and the closing ## takes Substring(5,4)="name". An
                            // unclosed "##" drops the rest of the line.
                            for(int i3=0;i3<sLine.Length;i3++)
                            {

                                // found var
                                if (sLine[i3]=='#' && (i3+1)<sLine.Length && sLine[i3+1]=='#')
                                {
                                    if (iPos==-1)
                                    {
                                        i3+=2;
                                        iPos=i3;
                                    }
                                    else
                                    {
                                        string sVar=sLine.Substring(iPos,iVarCount+1).Trim();
                                        oSB.Append(EvalExpr(sVar,oWebReq));
                                        iPos=-1;
                                        iVarCount=0;
                                        i3++;
                                    }

                                    continue;
                                } 

                                if (iPos!=-1) iVarCount++; else oSB.Append(sLine[i3]);
                            }

                        } else
                            oSB.Append(sLine);

                        // Every output line, blank or not, ends with Utils.CRLF, so the original
                        // line endings are replaced.
                        oSB.Append(Utils.CRLF);
                }
                
            }
        }
        catch(Exception e)
        {
            // Anything already appended stays in oSB; only the rest of this file is lost.
            Utils.WriteLine("Failed to parse JHH file due to: "+e.ToString());
        }
        finally
        {
            if (oFIO!=null)
            {
                oFIO.CloseFile();
                oFIO=null;
            }
        }

    }

    /**<summary>Evaluate a (tiny) expression.</summary>
    Supported: <br/>
    var, or<br/>
    var = value ^ match_value ^ else_value ^ empty_value
    */
    public string EvalExpr(string sExpr,WebRequest oWebReq)
    {
        // Parts are not trimmed, so spaces around '^' end up in the compared and returned strings;
        // only the variable name is trimmed by GetVarValue. For example "lang^=^en^English^Other"
        // returns "English" when lang is "en", otherwise "Other". With four parts a mismatch gives
        // "", and with three parts the result is "true" or "".
        string[] s=sExpr.Split('^');
        if (s.Length<=1) 
        {
            return(GetVarValue(sExpr,oWebReq));	
        }
        else
            if (s.Length==5 || s.Length==4 || s.Length==3)
            {
                string sTheVar=GetVarValue(s[0],oWebReq);
            
                bool bMatch=true;

                switch(s[1])
                {
                    case "=":
                        // The comparison is exact and case-sensitive against the stored value.
                        if (sTheVar!=s[2]) bMatch=false;
                        break;
                    default:
                        // Error messages are returned as text, so they appear in the page output.
                        return("Error: expression can't be evaluated due to unsupported op: "+s[1]);
                }

                if (s.Length==3)
                    if (!bMatch) 
                        return(""); 
                    else 
                        return("true");
                else
                    if (!bMatch) 
                    {
                        if (s.Length==5)
                            return(s[4]); 
                        else 
                            return("");
                    }
                    else
                        return(s[3]);
            }


        // Reached with exactly two parts or more than five.
        return("Error: expression can't be evaluated due to syntax error!");
    }

    /**<summary>Get the variable value, even if it's a CGI call.</summary>*/
    public string GetVarValue(string p_sVar,WebRequest oWebReq)
    {
        // Lowercasing also applies to '&' calls, so their parameters reach the method in
        // lowercase. Lookup order is: '_' request value, '&' call, oVars, then oVarsList.
        string sVar=p_sVar.ToLower().Trim();
        if (sVar.Length>0)
        {
            // page variable
            if (sVar[0]=='_' && oWebReq.oCGI.Contains(sVar.Substring(1,sVar.Length-1))) 
                return(oWebReq.oCGI.GetString(sVar.Substring(1,sVar.Length-1)));

            // invoke CGI
            if (sVar[0]=='&') 
            {
                StringBuilder oTmpSB=new StringBuilder();
                ExecFunc(sVar.Substring(1,sVar.Length-1),oWebReq,oTmpSB);
                return(oTmpSB.ToString());
            }

            // normal variable
            if (oVars.Contains(sVar)) return(oVars.GetString(sVar));

            for(int i=0;i<oVarsList.Count;i++)
            {
                SmartHash oExtraVars=(SmartHash) oVarsList[i];
                if (oExtraVars.Contains(sVar)) return(oExtraVars.GetString(sVar));
            }
        }

        // An empty name ends up here too, giving "" or "####".
        if (!bEmptyVars) return(""); else return("##"+sVar+"##");
    }



}

}
