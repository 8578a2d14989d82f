using Foundation;

namespace Plugins.Mac
{
    public static class ObjectiveCExtension
    {
        /// <summary>
        /// Produces one "key:value" line per entry; a null dictionary gives an empty string. The
        /// level parameter has no effect on the output.
        /// </summary>
        public static string Stringify(this NSDictionary dictionary, int level = 0)
        {
            var text = "";

            if (dictionary != null)
            {
                foreach (var item in dictionary)
                {
                    text += string.Format("{0}:{1}\n", item.Key.ToString(), item.Value.ToString());
                }
            }

            return text;
        }
    }
}
