/*
 * Renders a small flag for a two-letter country code. Render rejects empty bounds or a blank code,
 * clips to a pill or rounded rectangle, then looks the code up in a case-insensitive table of
 * painters. It falls back to lettering when no painter is found, and finally strokes a faint
 * outline around the clip. Each table entry is a Flag that wraps a drawing delegate built by a
 * small set of shape factories (stripes, cross, disc, crescent).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GarroRo.Controls;

/// <summary>
/// Draws a country flag from an ISO 3166-1 alpha-2 code using a compact vector
/// approximation (stripes / Nordic cross / disc). Not a full sprite set; unknown
/// codes are drawn as their letters.
/// </summary>
public sealed class CountryFlag : Control
{
    /// <summary>
    /// The code to look up in Flags and to letter when no entry exists; null or whitespace draws
    /// nothing.
    /// </summary>
    public static readonly StyledProperty<string> CodeProperty =
        AvaloniaProperty.Register<CountryFlag, string>(nameof(Code));

    /// <summary>
    /// When true, the clip radius becomes half the shorter side, so a square control shows a
    /// circle.
    /// </summary>
    public static readonly StyledProperty<bool> IsRoundProperty =
        AvaloniaProperty.Register<CountryFlag, bool>(nameof(IsRound));

    static CountryFlag()
    {
        // Without this, changing Code or IsRound after the first paint would leave the old flag on
        // screen.
        AffectsRender<CountryFlag>(CodeProperty, IsRoundProperty);
    }

    public string? Code
    {
        get => GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public bool IsRound
    {
        get => GetValue(IsRoundProperty);
        set => SetValue(IsRoundProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Uses local coordinates from the origin, because Bounds.Position is the offset within the
        // parent.
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrWhiteSpace(Code)) return;

        // For example, 24×16 bounds with IsRound get an 8-unit radius, which gives fully rounded
        // ends.
        var clip = IsRound
            ? new RoundedRect(bounds, Math.Min(bounds.Width, bounds.Height) / 2)
            : new RoundedRect(bounds, 3);

        using (context.PushClip(clip))
        {
            // The null-forgiving operator is sound here because the early return already excluded
            // a null Code.
            if (Flags.TryGetValue(Code!, out var flag)) flag.Draw(context, bounds);
            else DrawFallback(context, bounds, Code!);
        }

        // The outline is drawn after the clip is popped and deflated by half the pen width, so the
        // 1-unit stroke lies just inside the bounds.
        context.DrawRectangle(null,
            new Pen(new SolidColorBrush(Color.Parse("#33FFFFFF")), 1),
            clip.Deflate(0.5, 0.5));
    }

    /// <summary>
    /// Font size is 55% of the height, and the text is centred by subtracting its measured size
    /// from the bounds on each axis.
    /// </summary>
    private static void DrawFallback(DrawingContext context, Rect bounds, string code)
    {
        context.FillRectangle(new SolidColorBrush(Color.Parse("#2B2160")), bounds);
        var text = new FormattedText(code.ToUpperInvariant(), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("fonts:Inter#Inter", FontStyle.Normal, FontWeight.SemiBold),
            bounds.Height * 0.55, new SolidColorBrush(Color.Parse("#E6DBFF")));
        context.DrawText(text, new Point((bounds.Width - text.Width) / 2, (bounds.Height - text.Height) / 2));
    }

    /// <summary>
    /// Holds one drawing delegate that receives the already clipped target rectangle, so painters
    /// may overflow it safely.
    /// </summary>
    private sealed class Flag
    {
        private readonly Action<DrawingContext, Rect> _draw;
        private Flag(Action<DrawingContext, Rect> draw) => _draw = draw;

        public void Draw(DrawingContext context, Rect bounds) => _draw(context, bounds);

        public static Flag Horizontal(params string[] colors) => new((ctx, r) =>
        {
            // Each band takes an equal share and overlaps the next by 0.5. For example, a height
            // of 18 with three colours gives bands at 0, 6 and 12, each 6.5 tall; the last band's
            // overflow is cut by the clip.
            var h = r.Height / colors.Length;
            for (var i = 0; i < colors.Length; i++)
                ctx.FillRectangle(Brush(colors[i]), new Rect(r.X, r.Y + i * h, r.Width, h + 0.5));
        });

        public static Flag Vertical(params string[] colors) => new((ctx, r) =>
        {
            var w = r.Width / colors.Length;
            for (var i = 0; i < colors.Length; i++)
                ctx.FillRectangle(Brush(colors[i]), new Rect(r.X + i * w, r.Y, w + 0.5, r.Height));
        });

        /// <summary>
        /// The cross centre sits at 36% of the width and mid-height, and the arm is 24% of the
        /// height. An optional border is painted first at 1.7× the arm, so the cross laid on top
        /// leaves a 0.35× arm rim each side. For example, a height of 20 gives an arm of 4.8 and a
        /// border of 8.16.
        /// </summary>
        public static Flag Nordic(string field, string cross, string? border = null) => new((ctx, r) =>
        {
            ctx.FillRectangle(Brush(field), r);
            var arm = r.Height * 0.24;
            var cx = r.X + r.Width * 0.36;
            var cy = r.Y + r.Height / 2;
            if (border != null)
            {
                var outer = arm * 1.7;
                ctx.FillRectangle(Brush(border), new Rect(cx - outer / 2, r.Y, outer, r.Height));
                ctx.FillRectangle(Brush(border), new Rect(r.X, cy - outer / 2, r.Width, outer));
            }
            ctx.FillRectangle(Brush(cross), new Rect(cx - arm / 2, r.Y, arm, r.Height));
            ctx.FillRectangle(Brush(cross), new Rect(r.X, cy - arm / 2, r.Width, arm));
        });

        public static Flag Disc(string field, string disc) => new((ctx, r) =>
        {
            ctx.FillRectangle(Brush(field), r);
            // The radius depends only on height, so the disc stays round and centred whatever the
            // width.
            var radius = r.Height * 0.30;
            ctx.DrawEllipse(Brush(disc), null, r.Center, radius, radius);
        });

        public static Flag Crescent(string field) => new((ctx, r) =>
        {
            ctx.FillRectangle(Brush(field), r);
            var moon = Brush("#FFFFFF");
            var center = new Point(r.X + r.Width * 0.40, r.Y + r.Height / 2);
            var radius = r.Height * 0.25;
            ctx.DrawEllipse(moon, null, center, radius, radius);
            // A field-coloured circle 0.8× the size, shifted right by a quarter radius, covers
            // most of the white disc and leaves a crescent on the left.
            ctx.DrawEllipse(Brush(field), null, new Point(center.X + radius * 0.25, center.Y), radius * 0.8, radius * 0.8);
            var star = new Point(center.X + radius * 1.05, center.Y);
            ctx.DrawEllipse(moon, null, star, radius * 0.32, radius * 0.32);
        });

        /// <summary>
        /// Parses the hex string into a new brush on each call, so each draw allocates fresh
        /// brushes.
        /// </summary>
        private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
    }

    /// <summary>
    /// The comparer makes lookups case-insensitive, so "de" and "DE" find the same painter.
    /// </summary>
    private static readonly Dictionary<string, Flag> Flags = new(StringComparer.OrdinalIgnoreCase)
    {
        // Horizontal tricolours
        ["DE"] = Flag.Horizontal("#000000", "#DD0000", "#FFCE00"),
        ["NL"] = Flag.Horizontal("#AE1C28", "#FFFFFF", "#21468B"),
        ["RU"] = Flag.Horizontal("#FFFFFF", "#0039A6", "#D52B1E"),
        ["AT"] = Flag.Horizontal("#C8102E", "#FFFFFF", "#C8102E"),
        ["EE"] = Flag.Horizontal("#0072CE", "#000000", "#FFFFFF"),
        ["LT"] = Flag.Horizontal("#FDB913", "#006A44", "#C1272D"),
        ["LV"] = Flag.Horizontal("#9E3039", "#FFFFFF", "#9E3039"),
        ["HU"] = Flag.Horizontal("#CD2A3E", "#FFFFFF", "#436F4D"),
        ["BG"] = Flag.Horizontal("#FFFFFF", "#00966E", "#D62612"),
        ["LU"] = Flag.Horizontal("#EF3340", "#FFFFFF", "#00A3E0"),
        ["AM"] = Flag.Horizontal("#D90012", "#0033A0", "#F2A800"),
        ["PL"] = Flag.Horizontal("#FFFFFF", "#DC143C"),
        ["UA"] = Flag.Horizontal("#0057B7", "#FFD700"),
        ["ID"] = Flag.Horizontal("#CE1126", "#FFFFFF"),
        ["MC"] = Flag.Horizontal("#CE1126", "#FFFFFF"),
        // Vertical tricolours
        ["FR"] = Flag.Vertical("#002654", "#FFFFFF", "#CE1126"),
        ["IT"] = Flag.Vertical("#009246", "#FFFFFF", "#CE2B37"),
        ["IE"] = Flag.Vertical("#169B62", "#FFFFFF", "#FF883E"),
        ["BE"] = Flag.Vertical("#000000", "#FDDA24", "#EF3340"),
        ["RO"] = Flag.Vertical("#002B7F", "#FCD116", "#CE1126"),
        // Nordic crosses
        ["FI"] = Flag.Nordic("#FFFFFF", "#002F6C"),
        ["SE"] = Flag.Nordic("#006AA7", "#FECC00"),
        ["DK"] = Flag.Nordic("#C8102E", "#FFFFFF"),
        ["NO"] = Flag.Nordic("#BA0C2F", "#00205B", "#FFFFFF"),
        // Symbols
        ["TR"] = Flag.Crescent("#E30A17"),
        ["JP"] = Flag.Disc("#FFFFFF", "#BC002D"),
    };
}
