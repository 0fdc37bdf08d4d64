namespace Velnefen.Search
{
    /// <summary>
    /// Kinds of product code a record keeps.
    /// </summary>
    public enum Code
    {
        ASIN,
        ISBN,
        EAN,
        UPC,
        OTHER
    }
}
