/*
 * Turns a string resource key into the application resource for the current theme variant. A
 * non-string value, a missing application or a missing resource becomes null, and converting back
 * is not supported.
 */
namespace GarroRo.Platform;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

public sealed class ResourceKeyConverter : IValueConverter
{
    public static ResourceKeyConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture) =>
        value is string key && Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var resource) ? resource : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) => throw new NotSupportedException();
}
