/*
 * Lists JSON token kinds; Unknown, being first, is the zero default.
 */
namespace Json {
	[System.Runtime.InteropServices.ComVisible(true)]
	public enum JsonToken {
		Unknown,
		LeftBrace,
		RightBrace,
		Colon,
		Comma,
		LeftBracket,
		RightBracket,
		String,
		Number,
		True,
		False,
		Null,
	}
}
