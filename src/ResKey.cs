using System;
using System.Windows.Markup;

namespace garteBex
{
    /// <summary>
    /// XAML: {garteBex:ResKey Key} gives the text that Local.LK finds for Key.
    /// </summary>
    public class ResKey : MarkupExtension
    {
        public string Key { get; set; }

        public ResKey(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Local.LK(Key);
        }
    }
}
