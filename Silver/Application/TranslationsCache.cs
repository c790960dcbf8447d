namespace Silver.Application;

// The translations of a solution, loaded with it.
public class TranslationsCache
{
}
