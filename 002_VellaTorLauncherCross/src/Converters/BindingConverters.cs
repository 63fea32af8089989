using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace VellaTor.Launcher.Cross.Converters;

/// <summary><c>InverseBoolConverter</c>: true ↔ false; a non-bool value reads as false.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary><c>BoolToCursor</c>: true gives the hand cursor, anything else the arrow.</summary>
public sealed class BoolToCursorConverter : IValueConverter
{
    private static readonly Cursor Hand = new(StandardCursorType.Hand);
    private static readonly Cursor Arrow = new(StandardCursorType.Arrow);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Hand : Arrow;

    // One way only: nothing is written back to the source.
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

/// <summary><c>GreaterThanZeroIntConverter</c>: whether a count is above zero.</summary>
public sealed class GreaterThanZeroIntConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IConvertible c && c.ToInt32(culture) > 0;

    // One way only: nothing is written back to the source.
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

/// <summary>
/// <c>CompareIntConverter</c>: compares the first two bound values as integers (enums by their
/// number); the parameter names the relation: LessThan, LessOrEqual, Equal, NotEqual,
/// GreaterOrEqual or GreaterThan.
/// </summary>
public sealed class CompareIntConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 2 || values[0] is not IConvertible a || values[1] is not IConvertible b) return false;
        var left = a.ToInt32(culture);
        var right = b.ToInt32(culture);
        return parameter as string switch
        {
            "LessThan" => left < right,
            "LessOrEqual" => left <= right,
            "NotEqual" => left != right,
            "GreaterOrEqual" => left >= right,
            "GreaterThan" => left > right,
            _ => left == right,
        };
    }
}

/// <summary><c>AccessFlagsAllTrueConverter</c>: true when every bound flag is true.</summary>
public sealed class AccessFlagsAllTrueConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Count > 0 && values.All(v => v is true);
}

/// <summary><c>AccessFlagsAllFalseConverter</c>: true when no bound flag is true.</summary>
public sealed class AccessFlagsAllFalseConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.All(v => v is not true);
}

/// <summary><c>AccessManagementRowStateIsEditorVisible</c>: a row's editor shows once its state has left <see cref="AccessManagementRowState.Message"/>.</summary>
public sealed class AccessManagementRowStateIsEditorVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is AccessManagementRowState state && state != AccessManagementRowState.Message;

    // One way only: nothing is written back to the source.
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
