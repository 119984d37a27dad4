/*
 * Turns a markdown-like raw text buffer into a stack of read-only rich text blocks and code cards,
 * and scrolls that stack smoothly. The buffer is the only source of content: every render throws
 * away all children and rebuilds them from MarkdownParser.Parse. Streamed chunks go through
 * AppendText, which marks the buffer dirty and lets a 75 ms timer batch the rebuilds; FlushRender
 * forces any pending one. Wheel input inside blocks is redirected to SlideBy, which eases the
 * outer ScrollViewer over eight timer ticks. Theme and font-size changes patch existing children
 * in place by walking the tree that CreateCodeBlockCard builds.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenAssist.Services;

namespace ScreenAssist.Controls
{
    /// <summary>
    /// A visually premium terminal/code block response display control.
    /// - Responses shown as transparent canvas text blocks (no anchored scrollback boxes).
    /// - Code segments shown in rounded premium code cards with language pill, copy button, syntax highlighting.
    /// </summary>
    public partial class TerminalResponseControl : UserControl
    {
        // Internal raw text buffer
        private readonly StringBuilder _rawText = new StringBuilder();
        /// <summary>
        /// Font size shared by every rendered block, kept within 9 to 32 by the FontSize setter;
        /// line height everywhere is derived as 1.45 times this value, e.g. 13 gives 18.85.
        /// </summary>
        private double _fontSize = 13.0;
        /// <summary>
        /// Brush for normal and italic spans; CreateTerminalTextBlock also compares its color with
        /// this default to choose the brush for bold spans.
        /// </summary>
        private Brush _terminalForeground = new SolidColorBrush(Color.FromRgb(242, 242, 247));

        // Smooth scrolling animation timer and parameters
        private readonly System.Windows.Threading.DispatcherTimer _renderThrottleTimer;
        /// <summary>
        /// Drives SlideBy animations; while it is enabled, _targetScrollOffset is the live
        /// destination that further wheel notches build on.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _smoothScrollTimer;
        /// <summary>
        /// Start and target are vertical offsets of ResponseScrollViewer, and the step counts ticks
        /// from 0 up to SmoothScrollTotalSteps.
        /// </summary>
        private double _targetScrollOffset;
        private double _startScrollOffset;
        private int _smoothScrollStep;
        /// <summary>
        /// Eight ticks at the 15 ms interval make each slide last about 120 ms.
        /// </summary>
        private const int SmoothScrollTotalSteps = 8;
        /// <summary>
        /// Read by ApplyTheme, UpdateCodeBlockThemes and CreateCodeBlockCard, so new cards match
        /// the palette of cards already shown.
        /// </summary>
        private bool _isHardBlack = false;
        /// <summary>
        /// Set by AppendText when the buffer has changed since the last render; cleared by the
        /// throttle tick, FlushRender and Clear.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// When true, a throttled render that happens while the view is within 30 px of the bottom
        /// snaps back to the end afterward.
        /// </summary>
        private bool _autoFollowBottom;

        public TerminalResponseControl()
        {
            // Must come first, because ApplyTheme below touches OuterBorder and BlocksPanel, which
            // exist only after the markup is loaded.
            InitializeComponent();
            // However many AppendText calls arrive within one 75 ms window, each tick does at most
            // one rebuild.
            _renderThrottleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(75)
            };
            _renderThrottleTimer.Tick += RenderThrottleTimer_Tick;

            _smoothScrollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(15)
            };
            _smoothScrollTimer.Tick += SmoothScrollTimer_Tick;
            // Paints the border; BlocksPanel is still empty here, so no cards are touched.
            ApplyTheme();
        }

        public string Text
        {
            // Returns the whole buffer, including text appended since the last render.
            get => _rawText.ToString();
            // Replaces the buffer and rebuilds at once, bypassing the throttle timer; null or
            // empty leaves the buffer empty, so the placeholder shows.
            set
            {
                _rawText.Clear();
                if (!string.IsNullOrEmpty(value))
                    _rawText.Append(value);
                RenderBlocksImmediate();
            }
        }

        public int CaretIndex { get; set; }

        /// <summary>
        /// Hides the inherited FontSize with new, so only assignments through this type clamp and
        /// update the blocks; an assignment through a base-typed reference changes base.FontSize
        /// alone. Example: 40 is stored as 32, 5 as 9.
        /// </summary>
        public new double FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = Math.Clamp(value, 9.0, 32.0);
                // Mirrors the clamped value to the base property so content that inherits font
                // size agrees with it.
                base.FontSize = _fontSize;
                // Adjusts the existing blocks in place instead of rebuilding them.
                UpdateFontSize();
            }
        }

        /// <summary>
        /// Also hides the base property; null falls back to the default color. Any change rebuilds
        /// every block, because each run captured the old brush when it was created.
        /// </summary>
        public new Brush Foreground
        {
            get => _terminalForeground;
            set
            {
                _terminalForeground = value ?? new SolidColorBrush(Color.FromRgb(242, 242, 247));
                base.Foreground = _terminalForeground;
                UpdateForeground();
            }
        }

        /// <summary>
        /// Both timers are stopped first, so a pending tick can neither re-render old text nor keep
        /// animating toward an offset that no longer exists.
        /// </summary>
        public void Clear()
        {
            _smoothScrollTimer.Stop();
            _renderThrottleTimer.Stop();
            _rawText.Clear();
            _isDirty = false;
            BlocksPanel.Children.Clear();
            ResponseScrollViewer.ScrollToHome();
            EmptyStatePlaceholder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Streaming entry point: it appends and marks the buffer dirty but does not render. The
        /// first call starts the throttle timer, and later calls in the same window only add text.
        /// Null or empty chunks are ignored and do not start the timer.
        /// </summary>
        public void AppendText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _rawText.Append(text);
            _isDirty = true;
            if (!_renderThrottleTimer.IsEnabled)
                _renderThrottleTimer.Start();
        }

        /// <summary>
        /// Synchronously renders text still waiting for the next throttle tick; nothing is rebuilt
        /// if the buffer has not changed since the last render.
        /// </summary>
        public void FlushRender()
        {
            _renderThrottleTimer.Stop();
            if (_isDirty)
            {
                _isDirty = false;
                RenderBlocksImmediate();
            }
        }

        /// <summary>
        /// Stops any running slide first, otherwise the next animation tick would pull the view
        /// back toward the old target.
        /// </summary>
        public void ScrollToHome()
        {
            _smoothScrollTimer.Stop();
            ResponseScrollViewer.ScrollToHome();
        }

        /// <summary>
        /// Stops any running slide for the same reason as ScrollToHome.
        /// </summary>
        public void ScrollToEnd()
        {
            _smoothScrollTimer.Stop();
            ResponseScrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Wrappers around SlideBy; delta is in device-independent pixels, 45 per call unless
        /// given.
        /// </summary>
        public void SlideDownSlowly(double delta = 45)
        {
            SlideBy(delta);
        }

        public void SlideUpSlowly(double delta = 45)
        {
            SlideBy(-delta);
        }

        /// <summary>
        /// Starts or retargets an eased scroll. While a slide is running, the new target is counted
        /// from the previous target rather than the current position, so quick notches add up: two
        /// 45 px downward calls aim 90 px below where the first one began. The animation restarts
        /// from the actual current offset with the step reset to 0.
        /// </summary>
        private void SlideBy(double delta)
        {
            double scrollableHeight = ResponseScrollViewer.ScrollableHeight;
            // Content that fits entirely in the viewport has nothing to scroll.
            if (scrollableHeight <= 0) return;
            
            double currentTarget = _smoothScrollTimer.IsEnabled ? _targetScrollOffset : ResponseScrollViewer.VerticalOffset;
            // Clamped into 0 to ScrollableHeight; at the bottom, another downward slide clamps to
            // the same target and the next check drops it.
            double newTarget = Math.Clamp(currentTarget + delta, 0, scrollableHeight);
            // Moves under half a pixel are ignored so the timer is not restarted for no visible
            // change.
            if (Math.Abs(currentTarget - newTarget) < 0.5) return;

            _startScrollOffset = ResponseScrollViewer.VerticalOffset;
            _targetScrollOffset = newTarget;
            _smoothScrollStep = 0;
            _smoothScrollTimer.Start();
        }

        /// <summary>
        /// Each tick advances one of eight ease-out cubic steps. Example with start 0 and target
        /// 100: step 1 gives progress 0.125 and ease 1 − 0.875³ ≈ 0.330, so offset ≈ 33; step 4
        /// gives 0.875, so 87.5; step 8 reaches 100.
        /// </summary>
        private void SmoothScrollTimer_Tick(object? sender, EventArgs e)
        {
            _smoothScrollStep++;
            double progress = (double)_smoothScrollStep / SmoothScrollTotalSteps;
            
            // Ease-Out Cubic: 1 - pow(1 - progress, 3)
            double easeAmount = 1.0 - Math.Pow(1.0 - progress, 3);
            
            double currentOffset = _startScrollOffset + (_targetScrollOffset - _startScrollOffset) * easeAmount;
            ResponseScrollViewer.ScrollToVerticalOffset(currentOffset);

            // On the last step the timer stops and the exact target is applied, so rounding in the
            // eased value cannot leave the view a fraction short.
            if (_smoothScrollStep >= SmoothScrollTotalSteps)
            {
                _smoothScrollTimer.Stop();
                ResponseScrollViewer.ScrollToVerticalOffset(_targetScrollOffset);
            }
        }

        /// <summary>
        /// Switches the palette at once for the border and for all existing code cards; text blocks
        /// have transparent backgrounds and need no change.
        /// </summary>
        public void SetHardBlackTheme(bool isHardBlack)
        {
            _isHardBlack = isHardBlack;
            ApplyTheme();
        }

        /// <summary>
        /// Builds fresh brushes on every call; the lighter palette uses partly transparent colors,
        /// so whatever lies behind the control shows through.
        /// </summary>
        private void ApplyTheme()
        {
            OuterBorder.Background = _isHardBlack
                ? new SolidColorBrush(Color.FromRgb(6, 7, 9))
                : new SolidColorBrush(Color.FromArgb(40, 12, 13, 20));

            OuterBorder.BorderBrush = _isHardBlack
                ? new SolidColorBrush(Color.FromRgb(32, 34, 42))
                : new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
                
            // Update code cards if present
            UpdateCodeBlockThemes();
        }
        
        /// <summary>
        /// Repaints cards already in BlocksPanel. It finds them by the "CodeCard" tag and expects
        /// the header Border as the first child of the card's Grid, exactly as CreateCodeBlockCard
        /// builds them. All cards share these brush instances.
        /// </summary>
        private void UpdateCodeBlockThemes()
        {
            var bgColor = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(14, 16, 22)) 
                : new SolidColorBrush(Color.FromArgb(53, 12, 14, 22));
            var borderColor = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(40, 42, 54)) 
                : new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
            
            var headerBg = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(24, 26, 36)) 
                : new SolidColorBrush(Color.FromArgb(48, 30, 32, 46));
            var headerBorderColor = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(37, 40, 56)) 
                : new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
                
            foreach (var child in BlocksPanel.Children)
            {
                if (child is Border card && card.Tag as string == "CodeCard")
                {
                    card.Background = bgColor;
                    card.BorderBrush = borderColor;
                    // Update header inside
                    if (card.Child is Grid grid && grid.Children.Count > 0 && grid.Children[0] is Border header)
                    {
                        header.Background = headerBg;
                        header.BorderBrush = headerBorderColor;
                    }
                }
            }
        }

        // ── Throttled Render ─────────────────────────────────────────
        private void RenderThrottleTimer_Tick(object? sender, EventArgs e)
        {
            // A dirty buffer is rebuilt; an idle tick stops the timer, so after streaming ends the
            // timer runs one extra tick and then waits for the next AppendText.
            if (_isDirty)
            {
                _isDirty = false;
                // Measured before the rebuild, because the rebuild changes ScrollableHeight; e.g.
                // ScrollableHeight 500 with offset 480 leaves 20 px, which counts as at the
                // bottom.
                bool wasAtBottom = _autoFollowBottom
                    && (ResponseScrollViewer.ScrollableHeight - ResponseScrollViewer.VerticalOffset) < 30.0;
                RenderBlocksImmediate();
                if (wasAtBottom)
                {
                    // Runs after the rebuild so the view follows the content that was just added.
                    ResponseScrollViewer.ScrollToEnd();
                }
            }
            else
            {
                _renderThrottleTimer.Stop();
            }
        }

        // ── Rendering Logic ──────────────────────────────────────────
        private void RenderBlocksImmediate()
        {
            // Every render discards all children and parses the whole buffer again, so the cost
            // grows with the total response length; this is why streamed updates go through the
            // throttle. Any selection inside a block is lost on each rebuild.
            BlocksPanel.Children.Clear();
            var currentRaw = _rawText.ToString();

            // Whitespace-only text counts as empty: the panel stays cleared and the placeholder
            // shows over it.
            if (string.IsNullOrWhiteSpace(currentRaw))
            {
                EmptyStatePlaceholder.Visibility = Visibility.Visible;
                return;
            }

            // Blocks keep the parser's order; code blocks become cards and all other blocks become
            // rich text boxes.
            var blocks = MarkdownParser.Parse(currentRaw);
            foreach (var block in blocks)
            {
                if (block.Type == ResponseBlockType.CodeBlock)
                {
                    BlocksPanel.Children.Add(CreateCodeBlockCard(block.Content, block.Language));
                }
                else
                {
                    BlocksPanel.Children.Add(CreateTerminalTextBlock(block.Content));
                }
            }

            // Hidden whenever the text is not blank, even if the parser returns no blocks.
            EmptyStatePlaceholder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one read-only RichTextBox without scrollbars for a non-code block. Its content is
        /// a single paragraph holding one run per inline span from the parser, plus LineBreak
        /// elements for newline spans. UpdateFontSize finds these boxes by the "TerminalText" tag.
        /// </summary>
        private UIElement CreateTerminalTextBlock(string text)
        {
            var rtb = new RichTextBox
            {
                Tag = "TerminalText", // Tag to identify for font size updates
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 4, 6),
                Foreground = _terminalForeground,
                FontSize = _fontSize,
                FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, Courier New, monospace"),
                Cursor = Cursors.Arrow,
                ForceCursor = true,
                Focusable = true,
                IsHitTestVisible = true,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            
            // The box has no scrollbars, so wheel input becomes a 35 px smooth slide of the outer
            // viewer and is marked handled so it goes no further.
            rtb.PreviewMouseWheel += (s, e) =>
            {
                if (e.Delta > 0)
                    SlideUpSlowly(35);
                else
                    SlideDownSlowly(35);
                e.Handled = true;
            };
            
            // BlockLineHeight forces every line to exactly 1.45 times the font size, e.g. 18.85 at
            // 13, even for larger header runs.
            var flowDoc = new System.Windows.Documents.FlowDocument
            {
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left,
                LineHeight = 1.45 * _fontSize,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            
            var paragraph = new System.Windows.Documents.Paragraph
            {
                Margin = new Thickness(0)
            };
            
            var spans = MarkdownParser.ParseInlines(text);
            
            // The default foreground (#F2F2F7) is rendered as pure white for bold text.
            Brush normalTextBrush = (_terminalForeground is SolidColorBrush sb && sb.Color == Color.FromRgb(242, 242, 247)) 
                ? Brushes.White 
                : _terminalForeground;

            // Header color; these brushes are created for each block, so every rebuild makes new
            // instances.
            var headerBrush     = new SolidColorBrush(Color.FromRgb(88, 166, 255));   // blue
            var codeBg          = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255));
            var codeFg          = new SolidColorBrush(Color.FromRgb(255, 224, 130));   // amber
            
            foreach (var span in spans)
            {
                switch (span.Type)
                {
                    // Bold and bold-italic use normalTextBrush, which is white for the default
                    // foreground, while italic and normal spans use the foreground itself.
                    case InlineSpanType.Bold:
                        var bRun = new System.Windows.Documents.Run(span.Text)
                        {
                            FontWeight = FontWeights.Bold,
                            Foreground = normalTextBrush
                        };
                        bRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(bRun);
                        break;
                        
                    case InlineSpanType.BoldItalic:
                        var biRun = new System.Windows.Documents.Run(span.Text)
                        {
                            FontWeight = FontWeights.Bold,
                            FontStyle = FontStyles.Italic,
                            Foreground = normalTextBrush
                        };
                        biRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(biRun);
                        break;
                        
                    // Header runs get a size of base plus 1.5, e.g. 14.5 at 13; UpdateFontSize
                    // keeps it there.
                    case InlineSpanType.Header:
                        var hRun = new System.Windows.Documents.Run(span.Text)
                        {
                            FontWeight = FontWeights.Bold,
                            FontSize = _fontSize + 1.5,
                            Foreground = headerBrush
                        };
                        hRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(hRun);
                        break;
                        
                    case InlineSpanType.InlineCode:
                        // One space is added on each side so the shaded background extends beyond
                        // the code text.
                        var cRun = new System.Windows.Documents.Run(" " + span.Text + " ")
                        {
                            Background = codeBg,
                            Foreground = codeFg,
                            FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, Courier New, monospace")
                        };
                        cRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(cRun);
                        break;
                        
                    case InlineSpanType.Italic:
                        var iRun = new System.Windows.Documents.Run(span.Text)
                        {
                            FontStyle = FontStyles.Italic,
                            Foreground = _terminalForeground
                        };
                        iRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(iRun);
                        break;
                        
                    // Newline spans become explicit breaks, because all text sits in one
                    // paragraph.
                    case InlineSpanType.NewLine:
                        paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                        break;

                    case InlineSpanType.Normal:
                    // Unknown span types fall through to plain-text styling.
                    default:
                        var nRun = new System.Windows.Documents.Run(span.Text)
                        {
                            Foreground = _terminalForeground
                        };
                        nRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                        paragraph.Inlines.Add(nRun);
                        break;
                }
            }
            
            flowDoc.Blocks.Add(paragraph);
            rtb.Document = flowDoc;
            
            return rtb;
        }

        /// <summary>
        /// Builds a rounded Border tagged "CodeCard" that holds a two-row Grid: the header bar in
        /// row 0 and a ScrollViewer wrapping a RichTextBox in row 1. UpdateCodeBlockThemes and
        /// UpdateFontSize reach into this tree by those child positions, so changing the order of
        /// the grid children would break them.
        /// </summary>
        private UIElement CreateCodeBlockCard(string code, string language)
        {
            // Supplies the display name and the dot and label colors for the header.
            var meta = SyntaxHighlighter.GetLanguageMeta(language);

            // Card-level colors updated by theme
            var cardBg = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(14, 16, 22)) 
                : new SolidColorBrush(Color.FromArgb(53, 12, 14, 22));
            var borderBrush = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(40, 42, 54)) 
                : new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));

            var card = new Border
            {
                Tag = "CodeCard",
                Background = cardBg,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 4, 0, 8)
            };

            // Both rows size to their content, so the card is as tall as the header plus the code.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── Header bar ──────────────────────────────────────────
            var headerBg = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(24, 26, 36)) 
                : new SolidColorBrush(Color.FromArgb(48, 30, 32, 46));
            var headerBorderColor = _isHardBlack 
                ? new SolidColorBrush(Color.FromRgb(37, 40, 56)) 
                : new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));

            var header = new Border
            {
                Background = headerBg,
                BorderBrush = headerBorderColor,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(8, 4, 6, 4)
            };

            var headerPanel = new DockPanel();

            // Language label
            var langStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Colored dot
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7,
                Fill = new SolidColorBrush(meta.DotColor),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            langStack.Children.Add(dot);

            var langLabel = new TextBlock
            {
                Text = meta.DisplayName,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(meta.AccentColor),
                FontFamily = new FontFamily("Cascadia Code, Consolas, monospace"),
                VerticalAlignment = VerticalAlignment.Center
            };
            langStack.Children.Add(langLabel);

            // Line count
            int lineCount = string.IsNullOrEmpty(code) ? 0 : code.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Length;
            // Counted by splitting on CR and LF with empty entries removed, so blank lines are not
            // counted and CRLF counts once: "a\r\n\r\nb" gives 2. A block with no non-empty lines
            // shows no count label.
            if (lineCount > 0)
            {
                var lineCountLabel = new TextBlock
                {
                    Text = $"({lineCount} lines)",
                    FontSize = 9.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(122, 122, 130)),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                langStack.Children.Add(lineCountLabel);
            }

            // The language goes on the left; the copy button, added last, fills the remaining
            // space and aligns itself to the right.
            DockPanel.SetDock(langStack, Dock.Left);
            headerPanel.Children.Add(langStack);

            // Copy button
            var copyBtn = new Button
            {
                Content = "📋 Copy",
                FontSize = 10.5,
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255)),
                Foreground = new SolidColorBrush(Color.FromRgb(234, 234, 239)),
                Cursor = Cursors.Hand,
                ToolTip = "Copy this code block to clipboard"
            };

            // Copies this block's own code text, captured when the card was built, not the current
            // selection. SetDataObject with copy set to true keeps the data on the clipboard after
            // the program exits. On success the label changes for 1.8 s through a one-shot timer
            // that stops itself; if the clipboard call throws, the exception is swallowed and the
            // label stays unchanged.
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetDataObject(code, true);
                    copyBtn.Content = "✓ Copied!";
                    copyBtn.Foreground = new SolidColorBrush(Color.FromRgb(48, 209, 88));
                    var revertTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(1800)
                    };
                    revertTimer.Tick += (ts, te) =>
                    {
                        copyBtn.Content = "📋 Copy";
                        copyBtn.Foreground = new SolidColorBrush(Color.FromRgb(234, 234, 239));
                        revertTimer.Stop();
                    };
                    revertTimer.Start();
                }
                catch { }
            };

            DockPanel.SetDock(copyBtn, Dock.Right);
            headerPanel.Children.Add(copyBtn);
            header.Child = headerPanel;
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // ── Code content ─────────────────────────────────────────
            var scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, // auto wrap
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(8, 6, 8, 8),
                Focusable = false
            };

            // Code text is half a point smaller than the base size but never below 9: 13 gives
            // 12.5, and 9 stays 9. Line height still follows the full base size.
            var rtb = new RichTextBox
            {
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, Courier New, monospace"),
                FontSize = Math.Max(_fontSize - 0.5, 9),
                Cursor = Cursors.Arrow,
                ForceCursor = true,
                Padding = new Thickness(0),
                IsHitTestVisible = true,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var flowDoc = new System.Windows.Documents.FlowDocument
            {
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left,
                LineHeight = 1.45 * _fontSize,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };

            var paragraph = new System.Windows.Documents.Paragraph
            {
                Margin = new Thickness(0)
            };

            // The highlighter's tokens become runs in one paragraph, and newline tokens become
            // LineBreak elements.
            var tokens = SyntaxHighlighter.Tokenize(code, language);
            foreach (var token in tokens)
            {
                if (token.Type == TokenType.NewLine)
                {
                    paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                    continue;
                }

                if (token.Text.Contains('\n') || token.Text.Contains('\r'))
                {
                    var lines = token.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    for (int l = 0; l < lines.Length; l++)
                    {
                        if (l > 0)
                            paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                        if (lines[l].Length > 0)
                        {
                            var subRun = SyntaxHighlighter.CreateRun(new SyntaxToken(lines[l], token.Type));
                            subRun.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                            paragraph.Inlines.Add(subRun);
                        }
                    }
                }
                else
                {
                    var run = SyntaxHighlighter.CreateRun(token);
                    run.SetValue(System.Windows.Markup.XmlAttributeProperties.XmlSpaceProperty, "preserve");
                    paragraph.Inlines.Add(run);
                }
            }

            flowDoc.Blocks.Add(paragraph);
            rtb.Document = flowDoc;

            // Unlike text blocks, Shift+wheel is left unhandled so it reaches other handlers; a
            // plain wheel turns into a 35 px slide.
            rtb.PreviewMouseWheel += (s, e) =>
            {
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    if (e.Delta > 0)
                        SlideUpSlowly(35);
                    else
                        SlideDownSlowly(35);
                    e.Handled = true;
                }
            };

            scrollViewer.Content = rtb;
            Grid.SetRow(scrollViewer, 1);
            grid.Children.Add(scrollViewer);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Resizes the existing blocks in place. Text boxes are found by the "TerminalText" tag.
        /// Any other Border child is treated as a code card, and its code box is taken from grid
        /// child 1 inside a ScrollViewer, matching CreateCodeBlockCard. Both kinds get a line
        /// height of 1.45 times the base size; code text keeps its half-point reduction and floor
        /// of 9, and header runs, the only runs with a size of their own, stay 1.5 above the base.
        /// </summary>
        private void UpdateFontSize()
        {
            for (int i = 0; i < BlocksPanel.Children.Count; i++)
            {
                var child = BlocksPanel.Children[i];
                if (child is RichTextBox rtb && rtb.Tag as string == "TerminalText")
                {
                    rtb.FontSize = _fontSize;
                    if (rtb.Document != null)
                    {
                        rtb.Document.LineHeight = 1.45 * _fontSize;
                        foreach (var run in rtb.Document.Blocks.OfType<System.Windows.Documents.Paragraph>().SelectMany(p => p.Inlines))
                        {
                            if (run.ReadLocalValue(System.Windows.Documents.TextElement.FontSizeProperty) != DependencyProperty.UnsetValue)
                                run.FontSize = _fontSize + 1.5;
                        }
                    }
                }
                else if (child is Border card)
                {
                    if (card.Child is Grid g && g.Children.Count > 1)
                    {
                        if (g.Children[1] is ScrollViewer sv && sv.Content is RichTextBox codeRtb)
                        {
                            codeRtb.FontSize = Math.Max(_fontSize - 0.5, 9);
                            if (codeRtb.Document != null) 
                            { 
                                codeRtb.Document.LineHeight = 1.45 * _fontSize; 
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Brushes are fixed into each run when it is created, so a foreground change needs a full
        /// rebuild from the buffer.
        /// </summary>
        private void UpdateForeground()
        {
            RenderBlocksImmediate();
        }
    }
}
