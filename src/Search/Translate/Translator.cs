namespace Velnefen.Search.Translate
{
    /// <summary>
    /// The translator records use; each call goes to Google.
    /// </summary>
    public class Translator
    {
        private ITranslator _service = new Google();

        public string TranslateText(string input, string from, string to)
        {
            return _service.TranslateText(input, from, to);
        }
    }
}
