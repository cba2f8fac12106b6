// Stand-in for the product's localization service. There are no translations here, so a text
// comes back in its default form, less the text id that ends it.
namespace Spi.Core.Locale.Localization
{
    public class Translator
    {
        private static readonly Translator _instance = new Translator();

        public static Translator Instance
        {
            get { return _instance; }
        }

        public string Localize(string text, int id)
        {
            var suffix = " " + id;
            return text.EndsWith(suffix) ? text.Substring(0, text.Length - suffix.Length) : text;
        }
    }
}
