/*
 * These tests check the Google translation class through the service. In the expected results,
 * TranslateText from English to Japanese ends each sentence with 。, while TranslateArticle returns
 * the texts used here unchanged. Counter does not move for input that is only whitespace.
 */
using System.Linq;
using Velnefen.Search.Translate;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class GoogleTests
    {
        [Fact]
        public void TranslateTextAndArticleGoThroughTheService()
        {
            Google google = new Google();
            Assert.Equal("Good morning。", google.TranslateText("Good morning", "en", "ja"));
            Assert.Equal("Line one.\nLine two.", google.TranslateArticle("Line one.\nLine two.", "en", "ja", "UTF-8"));
            Assert.Equal("Hoses & Reels #2。", google.TranslateText("Hoses & Reels #2", "en", "ja"));
            Assert.Equal("Tom & Jerry <3", google.TranslateArticle("Tom & Jerry <3", "en", "ja", "UTF-8"));
            Assert.Equal("日本語の記事", google.TranslateArticle("日本語の記事", "ja", "en", "Shift_JIS"));
        }

        [Fact]
        public void TranslateTextSplitsSentencesAndLongPieces()
        {
            Google google = new Google();
            // The text is split after ., ? and !, and each of the three sentences comes back
            // ending in 。.
            Assert.Equal("One。Two。Three。", google.TranslateText("One. Two? Three!", "en", "ja"));

            // The fifteen words make 74 characters, the extra word brings that to 79, and " tail
            // end" takes the total to 88. The text is therefore cut at the space at index 79, and
            // the two trimmed pieces are joined with no space and one 。.
            string first = string.Join(" ", Enumerable.Repeat("word", 15));
            string rest = "tail end";
            // The piece over 80 characters is cut at its last space before 80, and each piece
            // comes back trimmed.
            Assert.Equal(first + " word" + rest + "。", google.TranslateText(first + " word " + rest, "en", "ja"));
        }

        [Fact]
        public void TranslateTextOfNothingSendsNothing()
        {
            Google google = new Google();
            int counter = google.Counter;
            // Whitespace-only input gives an empty string, and Counter shows that no request was
            // counted.
            Assert.Equal("", google.TranslateText("  ", "en", "ja"));
            Assert.Equal(counter, google.Counter);
        }
    }
}
