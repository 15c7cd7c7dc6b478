using System;
using System.Collections;
using System.Text;

namespace Torrimex
{
	/// <summary>
	/// Splits the bytes of an HTML page into tags, text and comments. Each byte stands for one
	/// char (ISO-8859-1), so text in any charset comes back byte for byte.
	/// </summary>
	public class HTMLparser
	{
		/// <summary>
		/// ISO-8859-1: maps bytes 0-255 to chars 0-255 and back
		/// </summary>
		public static Encoding oByteChars=Encoding.GetEncoding(28591);

		public bool bReturnSplitWords=false;

		bool bChunkHashMode=false;

		string sHTML="";
		int iPos=0;

		// last open tag, whose close tag ends script mode
		string sLastOpenTag="";

		/// <summary>
		/// Starts parsing of a new page
		/// </summary>
		public void Init(byte[] bHTML)
		{
			sHTML=oByteChars.GetString(bHTML);
			iPos=0;
			sLastOpenTag="";
		}

		public void SetChunkHashMode(bool p_bChunkHashMode)
		{
			bChunkHashMode=p_bChunkHashMode;
		}

		/// <summary>
		/// Returns the next chunk, or null at the end of the page. With bScript set, everything up
		/// to the close tag of the last open tag (script or style) comes back as text.
		/// </summary>
		public HTMLchunk ParseNext(bool bScript)
		{
			if(iPos>=sHTML.Length)
				return null;

			int iStart=iPos;

			if(bScript && sLastOpenTag!="")
			{
				int iEnd=sHTML.IndexOf("</"+sLastOpenTag,iPos,StringComparison.OrdinalIgnoreCase);
				if(iEnd==-1)
					iEnd=sHTML.Length;

				if(iEnd>iPos)
					return MakeChunk(HTMLchunkType.Text,iStart,iPos=iEnd);
			}

			char cNext=(iPos+1<sHTML.Length) ? sHTML[iPos+1] : ' ';

			if(sHTML[iPos]!='<' || !(Char.IsLetter(cNext) || cNext=='/' || cNext=='!' || cNext=='?'))
			{
				// text runs up to the next '<'
				int iEnd=sHTML.IndexOf('<',iPos+1);
				return MakeChunk(HTMLchunkType.Text,iStart,iPos=(iEnd==-1) ? sHTML.Length : iEnd);
			}

			if(cNext=='!' || cNext=='?')
			{
				// comments and declarations come back whole
				string sEndMark=(String.CompareOrdinal(sHTML,iPos,"<!--",0,4)==0) ? "-->" : ">";
				int iEnd=sHTML.IndexOf(sEndMark,iPos+2,StringComparison.Ordinal);
				return MakeChunk(HTMLchunkType.Comment,iStart,iPos=(iEnd==-1) ? sHTML.Length : iEnd+sEndMark.Length);
			}

			HTMLchunk oChunk=new HTMLchunk();
			oChunk.oType=(cNext=='/') ? HTMLchunkType.CloseTag : HTMLchunkType.OpenTag;
			iPos+=(cNext=='/') ? 2 : 1;
			SkipSpaces();
			oChunk.sTag=ReadName().ToLower();

			ArrayList oParams=new ArrayList();
			ArrayList oValues=new ArrayList();

			while(true)
			{
				SkipSpaces();
				if(iPos>=sHTML.Length)
					break;

				char c=sHTML[iPos];
				if(c=='>')
				{
					iPos++;
					break;
				}

				string sParam=ReadName();
				if(sParam=="")
				{
					// stray char such as '/' in <br/>
					iPos++;
					continue;
				}

				string sValue="";
				SkipSpaces();
				if(iPos<sHTML.Length && sHTML[iPos]=='=')
				{
					iPos++;
					SkipSpaces();
					sValue=ReadValue();
				}

				oParams.Add(sParam.ToLower());
				oValues.Add(sValue);
			}

			if(oChunk.oType==HTMLchunkType.OpenTag)
				sLastOpenTag=oChunk.sTag;
			else
			{
				// a close tag carries its name only
				oParams.Clear();
				oValues.Clear();
			}

			oChunk.iParams=oParams.Count;
			oChunk.sParams=(string[])oParams.ToArray(typeof(string));
			oChunk.sValues=(string[])oValues.ToArray(typeof(string));
			oChunk.sSource=sHTML;
			oChunk.iHTMLStart=iStart;
			oChunk.iHTMLen=iPos-iStart;

			return oChunk;
		}

		HTMLchunk MakeChunk(HTMLchunkType oType,int iStart,int iEnd)
		{
			HTMLchunk oChunk=new HTMLchunk();
			oChunk.oType=oType;
			oChunk.sSource=sHTML;
			oChunk.iHTMLStart=iStart;
			oChunk.iHTMLen=iEnd-iStart;
			return oChunk;
		}

		void SkipSpaces()
		{
			while(iPos<sHTML.Length && Char.IsWhiteSpace(sHTML[iPos]))
				iPos++;
		}

		string ReadName()
		{
			int iStart=iPos;
			while(iPos<sHTML.Length && !Char.IsWhiteSpace(sHTML[iPos]) && "=>/".IndexOf(sHTML[iPos])==-1)
				iPos++;

			return sHTML.Substring(iStart,iPos-iStart);
		}

		string ReadValue()
		{
			if(iPos<sHTML.Length && (sHTML[iPos]=='"' || sHTML[iPos]=='\''))
			{
				int iEnd=sHTML.IndexOf(sHTML[iPos],iPos+1);
				if(iEnd==-1)
					iEnd=sHTML.Length;

				string sValue=sHTML.Substring(iPos+1,iEnd-iPos-1);
				iPos=Math.Min(iEnd+1,sHTML.Length);
				return sValue;
			}

			int iStart=iPos;
			while(iPos<sHTML.Length && !Char.IsWhiteSpace(sHTML[iPos]) && sHTML[iPos]!='>')
				iPos++;

			return sHTML.Substring(iStart,iPos-iStart);
		}

		/// <summary>
		/// Replaces the chars that HTML reserves with their entities
		/// </summary>
		public string ChangeToEntities(string sText)
		{
			return sText.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");
		}
	}

	/// <summary>
	/// One chunk of a parsed page: a tag with its params, text or a comment
	/// </summary>
	public class HTMLchunk
	{
		public HTMLchunkType oType=HTMLchunkType.Text;

		/// <summary>
		/// Tag name in lower case
		/// </summary>
		public string sTag="";

		public int iParams=0;
		public string[] sParams=new string[0];
		public string[] sValues=new string[0];

		/// <summary>
		/// Chunk's HTML as it stands in the page, set by Finalise
		/// </summary>
		public string oHTML="";
		public int iHTMLen=0;

		public string sSource="";
		public int iHTMLStart=0;

		/// <summary>
		/// Takes the chunk's HTML out of the page
		/// </summary>
		public void Finalise()
		{
			oHTML=sSource.Substring(iHTMLStart,iHTMLen);
		}
	}
}
