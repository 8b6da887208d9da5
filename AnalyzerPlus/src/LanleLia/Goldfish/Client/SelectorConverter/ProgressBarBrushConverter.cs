/*
 * Paints a progress bar's fill as a DrawingBrush made of 6-pixel blocks in the foreground brush.
 * The five inputs are the brush, an indeterminate flag, the width, the height and a value compared
 * with the width. If any input is missing or of the wrong type, or the size is not positive and
 * finite, the result is null. In indeterminate mode, blocks are drawn over a band that reaches
 * left of the visible area, and the brush's translation is animated forever so the band appears to
 * move. ConvertBack always returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LanleLia.Goldfish.Client.SelectorConverter
{
    public class ProgressBarBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, 
                System.Globalization.CultureInfo culture)
        {
            Type doubleType = typeof(double);

            if ((values == null) || (values.Length != 5) ||
                (values[0] == null) || (values[1] == null) || (values[2] == null) ||
                (values[3] == null) || (values[4] == null) || (!typeof(Brush).IsAssignableFrom(values[0].GetType())) ||
                (!typeof(bool).IsAssignableFrom(values[1].GetType())) || (!doubleType.IsAssignableFrom(values[2].GetType())) ||
                (!doubleType.IsAssignableFrom(values[3].GetType())) || (!doubleType.IsAssignableFrom(values[4].GetType())))
            {
                return null;
            }

            Brush foregroundBrush = (Brush)values[0];
            bool isIndeterminate = (bool)values[1];
            double width = (double)values[2];
            double height = (double)values[3];
            double indeterminateValue = (double)values[4];

            if (width <= 0 || double.IsInfinity(width) || double.IsNaN(width) ||
                height <= 0 || double.IsInfinity(height) || double.IsNaN(height))
            {
                return null;
            }

            DrawingBrush backgroundBrush = new DrawingBrush();
            backgroundBrush.Viewbox = backgroundBrush.Viewport =
                new Rect(0, 0, width, height);
            backgroundBrush.ViewboxUnits = backgroundBrush.ViewportUnits =
                BrushMappingMode.Absolute;
            backgroundBrush.TileMode = TileMode.None;
            backgroundBrush.Stretch = Stretch.None;

            DrawingGroup drawingGroup = new DrawingGroup();
            DrawingContext drawingContext = drawingGroup.Open();

            // These are the constants used for the animation
            double animationWidth = 6;
            // With a zero gap the period equals the block width, so the blocks touch edge to edge.
            double animationGap = 0;
            double animationPeriod = animationWidth + animationGap;
            double animationLeft = 0;

            if (isIndeterminate)
            {
                // Enough whole periods to cover the width are placed left of zero: for width 100
                // that is ceil(100/6) = 17 tiles, so startX is -102; the band is 30 wide, so the
                // viewbox starts at -102 and spans 132 pixels.
                int horzTilesCount = (int)Math.Ceiling(width / animationPeriod);
                double startX = -horzTilesCount * animationPeriod;
                double animationWidth1 = width * 0.3;
                backgroundBrush.Viewbox = new Rect(startX, 0, (animationWidth1 - startX), height);
                backgroundBrush.Viewport = backgroundBrush.Viewbox;

                TranslateTransform tt = new TranslateTransform();
                // Each tile gets 100 ms, so 17 tiles make a 1.7-second cycle whose key frames, at
                // uniform times, jump the drawing right by 6, 12 and so on up to 102 pixels.
                int totalKeyFrames = horzTilesCount * 100;

                DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
                animation.Duration = new Duration(TimeSpan.FromMilliseconds(totalKeyFrames));
                animation.RepeatBehavior = RepeatBehavior.Forever;

                for (int i = 1; i <= horzTilesCount; ++i)
                {
                    double translateXValue = i * animationPeriod;
                    animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(translateXValue,
                        KeyTime.Uniform));
                }
                tt.BeginAnimation(TranslateTransform.XProperty, animation);

                backgroundBrush.Transform = tt;

                // Blocks are drawn from startX until the next one would reach animationWidth1.
                // Then width shrinks to the band and the counter resets, so the loop below also
                // draws blocks from 0 up to the band's width.
                while ((animationLeft + animationWidth) < animationWidth1)
                {
                    drawingContext.DrawRectangle(foregroundBrush, null,
                        new Rect(startX + animationLeft, 0, animationWidth, height));
                    animationLeft = animationLeft + animationPeriod;
                }
                width = animationWidth1;
                animationLeft = 0;
            }

            // A block is drawn only if it ends strictly inside the width; for width 100 that gives
            // 16 blocks, with the last ending at 96 and 4 pixels left over.
            while ((animationLeft + animationWidth) < width)
            {
                drawingContext.DrawRectangle(foregroundBrush, null,
                    new Rect(animationLeft, 0, animationWidth, height));
                animationLeft = animationLeft + animationPeriod;
            }

            double remainingWidth = width - animationLeft;

            // The leftover strip is filled only in determinate mode, and only when the width
            // matches the fifth input to within 0.00001; in the example above, a 4-pixel piece
            // then completes the bar.
            if (!isIndeterminate && remainingWidth > 0 && Math.Abs(width - indeterminateValue) < 0.00001)
            {
                drawingContext.DrawRectangle(foregroundBrush, null,
                    new Rect(animationLeft, 0, remainingWidth, height));
            }
            // The context is closed before the group is handed to the brush, so the group holds
            // everything drawn above.
            drawingContext.Close();

            backgroundBrush.Drawing = drawingGroup;
            return backgroundBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
                object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
