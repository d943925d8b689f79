/*
 * Pairs a display title with a float value, and shows the title when listed as text.
 */
namespace Domotica.Gazing
{
    internal class ConfigValue
    {
        public ConfigValue(string title, float value)
        { Title = title; Value = value; }

        public string Title { get; set; }
        public float Value { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }
}
