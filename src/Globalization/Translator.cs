/*
 * Passes tokens to the shared LocaleResouces instance, which translates and joins them.
 */
namespace DrabeRen.Framework.Globalization
{
    public static class Translator
    {
        public static string Get(params string[] tokens)
        {
            return LocaleResouces.Instance.Translate(tokens);
        }
    }
}
