using System;
using System.Globalization;
using System.Windows;

namespace EvmeVo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The labels of every window come from the string dictionary of the UI language;
            // as in PolarAlignWindow, any language but Japanese falls back to English.
            var language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ja" ? "ja" : "en";
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("Resources/StringResource." + language + ".xaml", UriKind.Relative)
            });
            base.OnStartup(e);
        }
    }
}
