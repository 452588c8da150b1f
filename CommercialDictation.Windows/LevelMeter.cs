/*
 * Draws a row of rounded bars from a rolling window of recent peak levels. Push shifts the window
 * left and adds the newest level at the right end, Clear zeroes it, and both request a redraw.
 * Layout sizes the control to exactly the bar row.
 */
using System.Windows;
using System.Windows.Media;

namespace CommercialDictation.Windows;

/// <summary>Activity meter showing the most recent audio levels as rounded bars.</summary>
public sealed class LevelMeter : FrameworkElement
{
    public static readonly DependencyProperty BarBrushProperty = DependencyProperty.Register(
        nameof(BarBrush), typeof(Brush), typeof(LevelMeter),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    private int _bars = 12;
    private readonly float[] _levels = new float[64];
    private int _count;

    public Brush BarBrush { get => (Brush)GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }
    public int Bars
    {
        get => _bars;
        // Clamped to 1..64 so that Push always shifts and writes inside the level array.
        set { _bars = Math.Clamp(value, 1, _levels.Length); }
    }
    public double BarWidth { get; set; } = 3;
    public double Gap { get; set; } = 2;

    public LevelMeter()
    {
        Height = 16;
        IsHitTestVisible = false;
        Focusable = false;
    }

    public void Push(float peak)
    {
        // The square root lifts quiet input: a peak of 0.25 is stored as 0.5, so it fills half the
        // height.
        var sqrt = (float)Math.Sqrt(Math.Clamp(peak, 0f, 1f));
        Array.Copy(_levels, 1, _levels, 0, Bars - 1);
        _levels[Bars - 1] = sqrt;
        _count = Math.Min(Bars, _count + 1);
        InvalidateVisual();
    }

    public void Clear()
    {
        Array.Clear(_levels);
        _count = 0;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(Bars * BarWidth + (Bars - 1) * Gap, double.IsNaN(Height) ? 16 : Height);

    protected override void OnRender(DrawingContext drawing)
    {
        double height = ActualHeight;
        double minimum = BarWidth;
        for (int i = 0; i < Bars; i++)
        {
            // The floor at the bar width makes a silent bar a small round dot, and the y offset
            // centres each bar vertically.
            double barHeight = Math.Max(minimum, _levels[i] * height);
            double x = i * (BarWidth + Gap);
            drawing.DrawRoundedRectangle(BarBrush, null,
                new Rect(x, (height - barHeight) / 2, BarWidth, barHeight),
                BarWidth / 2, BarWidth / 2);
        }
    }
}
