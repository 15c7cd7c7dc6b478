namespace Torrimex 
{
	/// <summary>
	/// type of the chunk
	/// </summary>
	public enum HTMLchunkType
	{
		/// <summary>
		/// text chunk (between open tag and close tag)
		/// </summary>
		Text,
		/// <summary>
		/// open tag (or stand alone if iTagParams>0)
		/// </summary>
		OpenTag,
		/// <summary>
		/// closed tag
		/// </summary>
		CloseTag,
		/// <summary>
		/// comment chunk
		/// </summary>
		Comment
	}
}
