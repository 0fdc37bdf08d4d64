namespace Velnefen.Search.Translate
{
    /// <summary>
    /// A translation service.
    /// </summary>
    public interface ITranslator
    {
        string TranslateText(string input, string from, string to);
    }
}
