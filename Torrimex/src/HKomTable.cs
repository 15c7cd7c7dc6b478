using System;

namespace Torrimex
{
	/// <summary>
	/// Dictionary entry type
	/// </summary>
	public enum HKomDictEntryType
	{
		/// <summary>
		/// Open tag
		/// </summary>
		OpenTag=0,
		/// <summary>
		/// Open tag with params
		/// </summary>
		OpenTagWithParams=10,
		/// <summary>
		/// Close tag
		/// </summary>
		CloseTag=20,
		/// <summary>
		/// Tag param
		/// </summary>
		TagParam=30,
		/// <summary>
		/// Tag param value
		/// </summary>
		TagParamValue=40,
		/// <summary>
		/// Text fragment
		/// </summary>
		Text=50,
		/// <summary>
		/// Comment
		/// </summary>
		Comment=60,
		/// <summary>
		/// Headers
		/// </summary>
		Headers=70,
		/// <summary>
		/// Document
		/// </summary>
		Document=80
	}

	/// <summary>
	/// Main HKOM byte type
	/// </summary>
	public enum HKomMainByteType
	{
		/// <summary>
		/// Open tag
		/// </summary>
		OpenTag=0,
		/// <summary>
		/// Open tag with params
		/// </summary>
		OpenTagWithParams=1,
		/// <summary>
		/// Closing tag or standalone tag or standalone tag with params
		/// </summary>
		ClosedTag=2,
		/// <summary>
		/// the rest of the tokens - make sure they are not duplicates from above
		/// </summary>
		Text=0,
		/// <summary>
		/// Comment
		/// </summary>
		Comment=1,
		/// <summary>
		/// == Reference dictionary entry
		/// </summary>
		ByteCodeRef=2,
		/// <summary>
		/// Reserved
		/// </summary>
		Reserved=3
	}


	/// <summary>
	/// Value types
	/// </summary>
	public enum HKomValueType
	{
		/// <summary>
		/// Text
		/// </summary>
		Text=0,
		/// <summary>
		/// Integer
		/// </summary>
		Integer=1,
		/// <summary>
		/// Colour
		/// </summary>
		Colour=2,
		/// <summary>
		/// Percentage e.g. 50%
		/// </summary>
		Percent=3
	}


	/// <summary>
	/// HKom versions
	/// </summary>
	public enum HKomVersions
	{
		/// <summary>
		/// Version 1.0
		/// </summary>
		Version10=1

	}
}
