/*
 * Holds the application's colors and builds brushes that draw a fill level: above the level shows
 * the given background, below it green, or red for Full. Each level brush is a linear gradient
 * whose two stops lie TRANSITION either side of the level, so the boundary looks like a sharp
 * line. ForFillState picks the brush for a FillState value.
 */
using System.Windows;
using System.Windows.Media;

namespace CalveRio.Helpers
{
    public class SelrafenBrushes
    {
        public static readonly SolidColorBrush Green = new SolidColorBrush(Color.FromRgb(0x20, 0xE0, 0x20));
        public static readonly SolidColorBrush DimGreen = new SolidColorBrush(Color.FromRgb(0xC0, 0xE0, 0xC0));
        public static readonly SolidColorBrush DimOrange = new SolidColorBrush(Color.FromRgb(0xFF, 0xC0, 0x80));
        public static readonly SolidColorBrush Yellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x10));
        public static readonly SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(0xFF, 0x20, 0x20));
        public static readonly SolidColorBrush DimRed = new SolidColorBrush(Color.FromRgb(0xFF, 0xC0, 0xC0));
        /// <summary>
        /// Half-width of the blend band in relative height; the whole band is 2/4096 of the height,
        /// about 0.05%, so the color change looks like a hard edge.
        /// </summary>
        public const double TRANSITION = 1.0 / 4096;

        public static Brush ForFillState(FillState state, Color background)
        {
            // Any state not listed falls back to the empty brush.
            return state switch
            {
                FillState.Empty => GetEmpty(background),
                FillState.Filled => GetFilled(background),
                FillState.Quarter => GetQuarter(background),
                FillState.Half => GetHalf(background),
                FillState.ThreeQuarter => GetThreeQuarter(background),
                FillState.AlmostFull => GetAlmostFull(background),
                FillState.Full => GetFull(background),
                _ => GetEmpty(background),
            };
        }

        public static Brush ForFillState(FillState state, SolidColorBrush background)
        {
            return ForFillState(state, background.Color);
        }

        public static Brush GetEmpty(Color background)
        {
            // Empty draws the plain background with no fill line.
            return new SolidColorBrush(background);
        }

        /// <summary>
        /// Both points use x = 0.5, so the gradient runs top to bottom in bounds-relative units
        /// with y = 0 at the top; the background fills above 0.875 - 1/4096 and green fills below
        /// 0.875 + 1/4096, leaving the lower eighth green.
        /// </summary>
        public static Brush GetFilled(Color background)
        {
            // 0.875 Empty, 0.125 Full
            return new LinearGradientBrush(
                background,
                Green.Color,
                new Point(0.5, 0.875 - TRANSITION),
                new Point(0.5, 0.875 + TRANSITION));
        }

        public static Brush GetQuarter(Color background)
        {
            // 0.75 Empty, 0.25 Full
            return new LinearGradientBrush(
                background,
                Green.Color,
                new Point(0.5, 0.75 - TRANSITION),
                new Point(0.5, 0.75 + TRANSITION));
        }

        public static Brush GetHalf(Color background)
        {
            // 0.5 Empty, 0.5 Full
            return new LinearGradientBrush(
                background,
                Green.Color,
                new Point(0.5, 0.5 - TRANSITION),
                new Point(0.5, 0.5 + TRANSITION));
        }

        public static Brush GetThreeQuarter(Color background)
        {
            // 0.25 Empty, 0.75 Full
            return new LinearGradientBrush(
                background,
                Green.Color,
                new Point(0.5, 0.25 - TRANSITION),
                new Point(0.5, 0.25 + TRANSITION));
        }

        public static Brush GetAlmostFull(Color background)
        {
            // 0.125 Empty, 0.875 Full
            return new LinearGradientBrush(
                background,
                Green.Color,
                new Point(0.5, 0.125 - TRANSITION),
                new Point(0.5, 0.125 + TRANSITION));
        }

        /// <summary>
        /// Unlike the other levels this uses red, with the line at 0.0625, so only the top
        /// sixteenth keeps the background.
        /// </summary>
        public static Brush GetFull(Color background)
        {
            // 0.0625 Empty, 0.9375 Red
            return new LinearGradientBrush(
                background,
                Red.Color,
                new Point(0.5, 0.0625 - TRANSITION),
                new Point(0.5, 0.0625 + TRANSITION));
        }
    }
}
