/*
 * Lays out an episode card as a media box whose height is a fixed fraction of the card width,
 * stacked above a title and optional date and description text. MeasureOverride resolves one
 * content width, gives PosterHost exactly that width and the derived height, then adds the
 * measured height of each visible text block below it. The card reports that content width and the
 * summed height as its desired size.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public partial class TheaterEpisodeCard : UserControl
    {
        /// <summary>
        /// Media height per unit of width: a 300-wide card gets a 168.75-high poster area.
        /// </summary>
        private const double AspectRatio = 0.5625;

        public TheaterEpisodeCard()
        {
            InitializeComponent();
            // Requests another measure pass once the card is in the tree, so the poster and text
            // sizes are recomputed at that point.
            Loaded += (_, _) => InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double contentWidth = ResolveContentWidth(constraint);
            double mediaHeight = contentWidth * AspectRatio;

            PosterHost.Width = contentWidth;
            PosterHost.Height = mediaHeight;
            PosterHost.Measure(new Size(contentWidth, mediaHeight));

            var textConstraint = new Size(contentWidth, double.PositiveInfinity);
            double totalHeight = mediaHeight;
            totalHeight += MeasureElement(TitleText, textConstraint);

            // Only Visible text adds height; Hidden and Collapsed text is neither measured nor
            // counted here.
            if (DateText.Visibility == Visibility.Visible)
            {
                totalHeight += MeasureElement(DateText, textConstraint);
            }

            if (DescriptionText.Visibility == Visibility.Visible)
            {
                totalHeight += MeasureElement(DescriptionText, textConstraint);
            }

            return new Size(contentWidth, totalHeight);
        }

        private static double MeasureElement(FrameworkElement element, Size constraint)
        {
            element.Measure(constraint);
            return element.DesiredSize.Height;
        }

        private static double ResolveContentWidth(Size constraint)
        {
            double width = constraint.Width;
            if (double.IsNaN(width) || double.IsPositiveInfinity(width) || width <= 0)
            {
                return MEUsesDefaultCardWidth;
            }

            // Narrows the content by 20 only when the offer exceeds 20: an offer of 320 gives 300,
            // and an offer of 15 stays 15.
            if (width > 20)
            {
                width -= 20;
            }

            return width;
        }

        private const double MEUsesDefaultCardWidth = 300.0;
    }
}
