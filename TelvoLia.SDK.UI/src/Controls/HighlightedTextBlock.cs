/*
 * Shows two texts in one text block and marks each case-insensitive occurrence of TextToHighlight
 * with a yellow background. A change to either text rebuilds the inlines as two plain runs and
 * then calls HighlightText, which, when TextToHighlight is set, rebuilds them again: the first
 * text is all bold with black-on-yellow matches, the second is plain with the same match colours,
 * and a space separates them when both are non-empty. The tooltip only opens when the text does
 * not fit its width.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using StringComparison = System.StringComparison;
using Run = System.Windows.Documents.Run;
using FontWeights = System.Windows.FontWeights;
using Brushes = System.Windows.Media.Brushes;
using TextBlock = System.Windows.Controls.TextBlock;

namespace TelvoLia.SDK.UI.Controls
{
    public class HighlightedTextBlock : AutomatableTextBlock
    {
        // Using a DependencyProperty as the backing store for CommonText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommonTextProperty =
            DependencyProperty.Register("CommonText", typeof(string), typeof(HighlightedTextBlock),
            new FrameworkPropertyMetadata(OnCommonTextChanged));


        // Using a DependencyProperty as the backing store for CommonText2.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommonTextProperty2 =
            DependencyProperty.Register("CommonText2", typeof(string), typeof(HighlightedTextBlock),
            new FrameworkPropertyMetadata(OnCommonTextChanged2));


        // Using a DependencyProperty as the backing store for TextToHighlight.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TextToHighlightProperty =
            DependencyProperty.Register("TextToHighlight", typeof(string), typeof(HighlightedTextBlock),
            new FrameworkPropertyMetadata(OnTextToHighlightChanged));

        private static void OnCommonTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var highlightedTextBlock = (HighlightedTextBlock)d;
            // The inlines are rebuilt from both texts on every change.
            highlightedTextBlock.Inlines.Clear();
            highlightedTextBlock.Inlines.Add(new Run(e.NewValue as string));
            highlightedTextBlock.Inlines.Add(new Run(highlightedTextBlock.CommonText2));

            // The highlight is reapplied after every text change, because clearing the inlines
            // drops it.
            HighlightText(highlightedTextBlock, highlightedTextBlock.TextToHighlight);
        }

        private static void OnCommonTextChanged2(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var highlightedTextBlock = (HighlightedTextBlock)d;
            highlightedTextBlock.Inlines.Clear();
            highlightedTextBlock.Inlines.Add(new Run(highlightedTextBlock.CommonText));
            highlightedTextBlock.Inlines.Add(new Run(e.NewValue as string));
            HighlightText(highlightedTextBlock, highlightedTextBlock.TextToHighlight);
        }

        /// <summary>
        /// A null or empty value makes HighlightText return at once, leaving the current inlines as
        /// they are.
        /// </summary>
        private static void OnTextToHighlightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var highlightedTextBlock = (HighlightedTextBlock)d;
            HighlightText(highlightedTextBlock, e.NewValue as string);
        }

        public string CommonText
        {
            get => (string)GetValue(CommonTextProperty);
            set => SetValue(CommonTextProperty, value);
        }


        public string CommonText2
        {
            get => (string)GetValue(CommonTextProperty2);
            set => SetValue(CommonTextProperty2, value);
        }

        public string TextToHighlight
        {
            get => (string)GetValue(TextToHighlightProperty);
            set => SetValue(TextToHighlightProperty, value);
        }

        /// <summary>
        /// Measuring against infinite space makes DesiredSize the untrimmed width; Margin.Left is
        /// taken off because DesiredSize includes the margin.
        /// </summary>
        private bool IsTextTrimmed()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return ActualWidth < DesiredSize.Width - Margin.Left;
        }

        /// <summary>
        /// Marking the event handled keeps the tooltip closed unless the text is cut off.
        /// </summary>
        protected override void OnToolTipOpening(System.Windows.Controls.ToolTipEventArgs e)
        {
            if (IsTextTrimmed())
                base.OnToolTipOpening(e);
            else
                e.Handled = true;
        }


        private static void HighlightText(TextBlock txtBlock, string highlightText)
        {
            if (string.IsNullOrEmpty(highlightText))
                return;

            // Without either text set, the runs are read back; with only one run, the first and
            // last are the same, so that text is read twice.
            var owner = txtBlock as HighlightedTextBlock;
            var fromProps = owner != null && !(string.IsNullOrEmpty(owner.CommonText) && string.IsNullOrEmpty(owner.CommonText2));
            var searchTxt1 = fromProps ? owner.CommonText : (txtBlock.Inlines?.FirstInline as Run)?.Text;
            var searchTxt2 = fromProps ? owner.CommonText2 : (txtBlock.Inlines?.LastInline as Run)?.Text;

            if (string.IsNullOrEmpty(searchTxt1) && string.IsNullOrEmpty(searchTxt2))
            {
                return;
            }

            // From here the inlines are built only from searchTxt1 and searchTxt2.
            txtBlock.Inlines.Clear();

            // Example: "abcabc" with highlight "bc" yields bold "a", highlighted "bc", bold "a",
            // highlighted "bc", then a bold empty run for the empty remainder.
            if(!string.IsNullOrEmpty(searchTxt1))
            {
                // Matching uses the current culture and ignores case; the highlighted slice is cut
                // from the searched text, so its own casing is shown.
                var index = searchTxt1.IndexOf(highlightText, StringComparison.CurrentCultureIgnoreCase);

                if (index >= 0)
                {
                    while (true)
                    {
                        txtBlock.Inlines.AddRange(new []
                        {
                            new Run(searchTxt1.Substring(0, index)) { FontWeight = FontWeights.Bold },
                            new Run(searchTxt1.Substring(index, highlightText.Length)) { Background = Brushes.Yellow, Foreground = Brushes.Black, FontWeight = FontWeights.Bold }
                        });

                        // Searching resumes after the match, so overlapping occurrences are not
                        // marked: "aaa" with "aa" marks only the first two letters.
                        searchTxt1 = searchTxt1.Substring(index + highlightText.Length);

                        index = searchTxt1.IndexOf(highlightText, StringComparison.CurrentCultureIgnoreCase);

                        if (index < 0)
                        {
                            txtBlock.Inlines.Add(new Run(searchTxt1) { FontWeight = FontWeights.Bold });
                            break;
                        }
                    }
                }
                else
                {
                    txtBlock.Inlines.Add(new Run(searchTxt1) { FontWeight = FontWeights.Bold });
                }
            }


            if (!string.IsNullOrEmpty(searchTxt2))
            {
                var index = searchTxt2.IndexOf(highlightText, StringComparison.CurrentCultureIgnoreCase);

                // With no match, the second text is added back as a plain run.
                if (index < 0)
                {
                    if (!string.IsNullOrEmpty(searchTxt1))
                        txtBlock.Inlines.Add(new Run(" "));
                    txtBlock.Inlines.Add(new Run(searchTxt2));
                    return;
                }

                // Same separator as in the no-match case, added only when the first text is
                // non-empty.
                if (!string.IsNullOrEmpty(searchTxt1))
                {
                    txtBlock.Inlines.Add(new Run(" "));

                }

                while (true)
                {
                    // Runs of the second text keep the default weight; only matches get the yellow
                    // background.
                    txtBlock.Inlines.AddRange(new Inline[] { new Run(searchTxt2.Substring(0, index)),
                            
                            new Run(searchTxt2.Substring(index, highlightText.Length)) { Background = Brushes.Yellow, Foreground = Brushes.Black }
                    });
                    searchTxt2 = searchTxt2.Substring(index + highlightText.Length);

                    index = searchTxt2.IndexOf(highlightText, StringComparison.CurrentCultureIgnoreCase);

                    if (index < 0)
                    {
                        txtBlock.Inlines.Add(new Run(searchTxt2));
                        break;
                    }
                }
            }
        }
    }
}
