namespace DradaVia.OvaGraphMobile
{
    public class UrlParam
    {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Stores both arguments unchanged, with no null or empty checks.
        /// </summary>
        public UrlParam(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }

        /// <summary>
        /// Leaves Key and Value null until their setters are called.
        /// </summary>
        public UrlParam()
        {
        }
    }
}
