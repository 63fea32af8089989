using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c> / <c>{loc:Tr Key=Key}</c>: the UI string for a key from <see cref="Loc"/>.
/// It yields a binding on the current language, so the text follows a language switch.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    /// <summary>The service provider may be null (code outside the XAML loader); it is not needed.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Binding(Key);

    /// <summary>A one-way binding that reads <paramref name="key"/> again whenever the language changes.</summary>
    public static IBinding Binding(string key) => new Binding(nameof(Loc.CurrentCode))
    {
        Source = Loc.Instance,
        Mode = BindingMode.OneWay,
        Converter = new FuncValueConverter<string?, string>(_ => Loc.T(key)),
    };
}
