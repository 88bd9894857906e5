using System;
using System.Windows;
using System.Windows.Markup;

namespace GalroVik.Purchasing.Localization;

/// <summary>XAML markup extension: <c>{purchaseloc:Loc KeyName}</c> — unknown keys fall back to the key name.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // An empty key yields an empty string instead of a resource lookup.
        if (string.IsNullOrEmpty(Key))
            return "";

        // A missing resource shows the key name, so a missing translation stays visible in the UI
        // instead of leaving a blank.
        return Strings.ResourceManager.GetString(Key, Strings.Culture) ?? Key;
    }
}
