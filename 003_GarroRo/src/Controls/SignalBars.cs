/*
 * Draws a four-step signal meter of bottom-aligned bars that grow in height left to right. Level
 * decides both how many bars are lit and which colour the lit bars share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GarroRo.Controls;

/// <summary>
/// Draws signal strength as four vector bars, coloured by level.
/// </summary>
public sealed class SignalBars : Control
{
    public static readonly StyledProperty<int> LevelProperty =
        AvaloniaProperty.Register<SignalBars, int>(nameof(Level));

    private static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#3A3E5C"));
    private static readonly IBrush Good = new SolidColorBrush(Color.Parse("#38D67A"));
    private static readonly IBrush Fair = new SolidColorBrush(Color.Parse("#F2B84B"));
    private static readonly IBrush Poor = new SolidColorBrush(Color.Parse("#EF6578"));

    static SignalBars()
    {
        AffectsRender<SignalBars>(LevelProperty);
    }

    public int Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        const int bars = 4;
        const double gap = 2.5;
        // Four bars share the width minus three 2.5 gaps; for example, a width of 20 gives bars
        // 3.125 wide.
        var barWidth = (Bounds.Width - gap * (bars - 1)) / bars;
        // Any level below 2, including zero and negatives, picks Poor, although then no bar is
        // lit.
        var active = Level >= 3 ? Good : Level == 2 ? Fair : Poor;

        for (var i = 0; i < bars; i++)
        {
            var height = Bounds.Height * (i + 1) / bars;
            var x = i * (barWidth + gap);
            var rect = new Rect(x, Bounds.Height - height, barWidth, height);
            // Bar i is lit when i < Level, so levels of 4 or more light all bars and levels of 0
            // or less light none.
            context.DrawRectangle(i < Level ? active : Dim, null, new RoundedRect(rect, 1));
        }
    }
}
