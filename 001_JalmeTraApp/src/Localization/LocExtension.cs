/*
 * XAML markup extension that resolves a resource key to a localized string when the markup is
 * loaded. It uses the Strings culture override, or the current UI culture when none is set.
 */
using System.Globalization;
using System.Windows.Markup;

namespace JalmeTra.App.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public LocExtension() { }
    public LocExtension(string key) { Key = key; }
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(Key)) return "";
        var culture = Strings.Culture ?? CultureInfo.CurrentUICulture;
        // A missing key returns the key itself, so untranslated entries stay visible instead of
        // blank.
        return Strings.ResourceManager.GetString(Key, culture) ?? Key;
    }
}
