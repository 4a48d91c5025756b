// Stand-in for the languages of Infragistics.Documents.Parsing (Infragistics syntax editor).
namespace Infragistics.Documents.Parsing
{
    /// <summary>The language of a TextDocument.</summary>
    public abstract class LanguageBase
    {
    }

    /// <summary>Transact-SQL.</summary>
    public class TSqlLanguage : LanguageBase
    {
    }
}
