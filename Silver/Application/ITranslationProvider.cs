/*
 * Declares the contract for turning a term into display text.
 */
namespace Silver.Application;

public interface ITranslationProvider
{
    string GetTranslation(string term, bool debugMode, bool showTermId);
}
