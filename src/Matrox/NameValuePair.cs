namespace Matrox
{
    /// <summary>
    /// A name and its value, such as a component and its version
    /// </summary>
    public class NameValuePair
    {
        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
