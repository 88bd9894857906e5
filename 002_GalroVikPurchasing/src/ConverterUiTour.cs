/*
 * Runs a step-by-step guided tour layered over a WPF window whose content is a Grid. Two canvases
 * are added on top of that grid: one draws up to four spotlight frames around the current step's
 * controls, and one holds a card with the step counter, title, body, an optional three-figure
 * graphic and Skip, Back and Next buttons. Start shows the first step. Each ShowStep scrolls the
 * targets into view and then defers PlaceChrome through the dispatcher, which measures the
 * targets, merges nearby ones and positions the spotlights and card. Resizing, window-state
 * changes and scrolling queue the same placement again. Teardown unhooks every handler, removes
 * both canvases and ends the tour permanently.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;

namespace GalroVik.Purchasing;

// A guided walkthrough of the window: a spotlight over the step's controls, a step counter and
// a Skip control.
public sealed class ConverterUiTour : IDisposable
    {
        /// <summary>
        /// Localized card text. StepFormat is passed to string.Format with the one-based step
        /// number and the step count, so it takes {0} and {1}. The last three strings caption the
        /// destination graphic's figures.
        /// </summary>
        public sealed record ChromeText(
            string StepFormat,
            string Skip,
            string Back,
            string Next,
            string Done,
            string KeepBoth,
            string Replace,
            string SameFolders);

        /// <summary>
        /// Frozen so the one static brush can be shared by every spotlight, card border and figure
        /// without being copied or changed.
        /// </summary>
        private static readonly SolidColorBrush TourBrush = Freeze(Color.FromRgb(0x58, 0xa6, 0xff));
        /// <summary>
        /// The same accent colour at a low alpha, so the spotlight fill tints the highlighted
        /// controls without hiding them.
        /// </summary>
        private static readonly SolidColorBrush TourFill = Freeze(Color.FromArgb(0x18, 0x58, 0xa6, 0xff));
        private static readonly Geometry FolderOutline = FreezeGeometry("M1,7 H10 L12,5 H23 V17 H1 Z");
        private static readonly Geometry FolderChild = FreezeGeometry("M8,11 H16 L18,9 H27 V18 H8 Z");

        /// <summary>
        /// One tour step. Targets may be empty or may all lack a layout slot, in which case no
        /// spotlight is shown and the card is centred.
        /// </summary>
        public sealed class Step
        {
            public Step(string title, string body, params FrameworkElement[] targets)
            {
                Title = title;
                Body = body;
                Targets = targets;
            }

            public string Title { get; }
            public string Body { get; }
            public FrameworkElement[] Targets { get; }
            /// <summary>
            /// Shows the keep-both, replace and same-folders figures under the body text for this
            /// step.
            /// </summary>
            public bool ShowDestinationGraphic { get; init; }
            /// <summary>
            /// Puts the card above the highlighted area, left-aligned with it, instead of centred
            /// below it.
            /// </summary>
            public bool PlaceAbove { get; init; }
        }

        private readonly Window _window;
        private readonly Grid _root;
        private readonly ChromeText _chrome;
        private readonly IReadOnlyList<Step> _steps;
        private readonly Action _onFinished;
        private readonly Canvas _overlay;
        /// <summary>
        /// Fixed pool of four frames, so at most four separate highlight areas are shown per step.
        /// Any further merged areas are left undrawn.
        /// </summary>
        private readonly Border[] _spotlights;
        private readonly Canvas _cardLayer;
        private readonly Border _card;
        private readonly TextBlock _stepLabel;
        private readonly TextBlock _title;
        private readonly TextBlock _body;
        private readonly UIElement _graphic;
        private readonly Button _skip;
        private readonly Button _back;
        private readonly Button _next;

        private int _index;
        private bool _active;
        private bool _finished;
        /// <summary>
        /// Re-entrancy guard around PlaceChrome. While it is set, scroll, size and state
        /// notifications caused by the placement itself do not queue another placement.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// Union of the current step's merged target rectangles in root-grid coordinates. It is
        /// null when no target could be measured, which makes PositionCard centre the card.
        /// </summary>
        private Rect? _anchor;
        /// <summary>
        /// ScrollViewers whose ScrollChanged handler is attached. Teardown needs this list to
        /// detach them, and it prevents one viewer from being hooked twice.
        /// </summary>
        private readonly List<ScrollViewer> _scrollers = new();

        public ConverterUiTour(
            Window window,
            ChromeText chrome,
            IReadOnlyList<Step> steps,
            Action onFinished)
        {
            // The canvases are added as grid children, so any other kind of window content is
            // rejected up front.
            if (window.Content is not Grid grid)
                throw new InvalidOperationException("The tour overlays the window's root grid.");
            _window = window;
            _root = grid;
            _chrome = chrome;
            _steps = steps;
            _onFinished = onFinished;

            _spotlights = new Border[4];
            for (var i = 0; i < _spotlights.Length; i++)
            {
                _spotlights[i] = new Border
                {
                    BorderBrush = TourBrush,
                    BorderThickness = new Thickness(2.5),
                    Background = TourFill,
                    CornerRadius = new CornerRadius(10),
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
            }
            // Not hit-testable, so clicks pass through the spotlights to the controls underneath.
            _overlay = new Canvas
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            Panel.SetZIndex(_overlay, 200);
            foreach (var spotlight in _spotlights)
                _overlay.Children.Add(spotlight);
            // Spanning every row and column, with at least one of each, makes the canvas cover the
            // whole grid. Target positions computed relative to the root grid then line up with
            // canvas coordinates.
            var rowSpan = Math.Max(1, grid.RowDefinitions.Count);
            var colSpan = Math.Max(1, grid.ColumnDefinitions.Count);
            Grid.SetRowSpan(_overlay, rowSpan);
            Grid.SetColumnSpan(_overlay, colSpan);
            grid.Children.Add(_overlay);

            (_card, _stepLabel, _title, _body, _graphic, _skip, _back, _next) = BuildCard(window, chrome);
            // A null background leaves the empty canvas area transparent to hit-testing, so only
            // the card itself takes clicks.
            _cardLayer = new Canvas
            {
                Background = null,
                Visibility = Visibility.Collapsed
            };
            // Above the spotlight layer's 200, so a spotlight never covers the card.
            Panel.SetZIndex(_cardLayer, 210);
            _cardLayer.Children.Add(_card);
            Grid.SetRowSpan(_cardLayer, rowSpan);
            Grid.SetColumnSpan(_cardLayer, colSpan);
            grid.Children.Add(_cardLayer);

            // Skip ends the tour right away. Next on the last step reaches Finish through Move.
            _skip.Click += (_, _) => Finish();
            _back.Click += (_, _) => Move(-1);
            _next.Click += (_, _) => Move(1);
        }

        public void Start()
        {
            // Once the tour has been torn down it cannot be restarted, and an empty step list
            // never shows anything.
            if (_finished || _steps.Count == 0)
                return;
            _index = 0;
            _active = true;
            _overlay.Visibility = Visibility.Visible;
            _cardLayer.Visibility = Visibility.Visible;
            // Handlers are hooked before the first step so that scrolling caused by that step's
            // BringIntoView already triggers re-placement.
            HookLayout();
            ShowStep();
        }

        public void Dispose()
        {
            Teardown(notify: false);
        }

        private void Finish()
        {
            // Teardown is queued at Background priority, so it runs after the current Click
            // handling has finished rather than inside it. Teardown removes the card, including
            // the button being clicked.
            _window.Dispatcher.BeginInvoke(new Action(() => Teardown(notify: true)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// A negative delta at the first step does nothing. Moving past the last step finishes the
        /// tour.
        /// </summary>
        private void Move(int delta)
        {
            if (!_active)
                return;
            var next = _index + delta;
            if (next < 0)
                return;
            if (next >= _steps.Count)
            {
                Finish();
                return;
            }
            _index = next;
            ShowStep();
        }

        private void ShowStep()
        {
            if (!_active || _index < 0 || _index >= _steps.Count)
                return;
            var step = _steps[_index];
            // For example, index 2 of 5 steps formats StepFormat with 3 and 5.
            _stepLabel.Text = string.Format(_chrome.StepFormat, _index + 1, _steps.Count);
            _title.Text = step.Title;
            _body.Text = step.Body;
            _graphic.Visibility = step.ShowDestinationGraphic ? Visibility.Visible : Visibility.Collapsed;
            // Back is hidden on the first step, and the Next button reads Done on the last step,
            // where it finishes the tour.
            _back.Visibility = _index == 0 ? Visibility.Collapsed : Visibility.Visible;
            _next.Content = _index == _steps.Count - 1 ? _chrome.Done : _chrome.Next;
            foreach (var target in step.Targets)
            {
                // Scrolling is a convenience here, so an InvalidOperationException from
                // BringIntoView() is swallowed. PlaceChrome below skips a target that still
                // lacks a measurable layout slot.
                try
                {
                    target.BringIntoView();
                }
                catch (InvalidOperationException)
                {
                }
            }
            // Queue placement behind the BringIntoView-driven scroll/layout so the spotlight and
            // card land on the target's real position rather than where it sat before the scroll.
            _window.Dispatcher.BeginInvoke(new Action(PlaceChrome), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Entered only through the dispatcher, after layout has settled. Inactive tours, including
        /// any torn down while a placement was still queued, return immediately.
        /// </summary>
        private void PlaceChrome()
        {
            if (!_active || _placing)
                return;
            _placing = true;
            try
            {
                // Targets are measured, then nearby ones are merged. The spotlights use the merged
                // list, while the card is placed against the union of all of them.
                var anchors = MergeTouching(GetAnchors(_steps[_index].Targets));
                _anchor = Union(anchors);
                PositionSpotlights(anchors);
                PositionCard(_steps[_index].PlaceAbove);
                // Focus goes to Next, so Enter or Space moves the tour forward.
                _next.Focus();
            }
            finally
            {
                // Cleared in finally, so an exception during placement cannot leave later
                // placements blocked.
                _placing = false;
            }
        }

        /// <summary>
        /// Returns each usable target's bounds in the root grid's coordinates. Targets that are
        /// hidden, or narrower or shorter than 4 pixels, are skipped, so collapsed or
        /// not-yet-laid-out controls get no spotlight.
        /// </summary>
        private List<Rect> GetAnchors(IReadOnlyList<FrameworkElement> targets)
        {
            var anchors = new List<Rect>();
            foreach (var target in targets)
            {
                if (!target.IsVisible || target.ActualWidth < 4 || target.ActualHeight < 4)
                    continue;
                // TransformToVisual throws InvalidOperationException when the target is not
                // connected to the root's visual tree; such a target is skipped.
                try
                {
                    var point = target.TransformToVisual(_root).Transform(new Point(0, 0));
                    anchors.Add(new Rect(point.X, point.Y, target.ActualWidth, target.ActualHeight));
                }
                catch (InvalidOperationException)
                {
                }
            }
            return anchors;
        }

        /// <summary>
        /// Each pass takes the first pending rectangle and absorbs every other pending rectangle
        /// within 8 pixels of it. It repeats until nothing new is absorbed, because a grown
        /// rectangle can reach ones that were out of range before. For example, (0,0,100,20) and
        /// (0,24,100,20) merge into (0,0,100,44). A third at y=60 stays separate, since the
        /// inflated bottom reaches only 52.
        /// </summary>
        private static List<Rect> MergeTouching(List<Rect> rects)
        {
            // Controls that overlap or sit within a few pixels of each other read as one
            // highlight, not two.
            var pending = new List<Rect>(rects);
            var merged = new List<Rect>();
            while (pending.Count > 0)
            {
                var current = pending[0];
                pending.RemoveAt(0);
                var grew = true;
                while (grew)
                {
                    grew = false;
                    // The loop walks backward so that RemoveAt does not shift the rectangles still
                    // to be checked.
                    for (var i = pending.Count - 1; i >= 0; i--)
                    {
                        // A copy is inflated so the rectangle kept in the result is not padded.
                        var probe = current;
                        probe.Inflate(8, 8);
                        if (!probe.IntersectsWith(pending[i]))
                            continue;
                        current = Rect.Union(current, pending[i]);
                        pending.RemoveAt(i);
                        grew = true;
                    }
                }
                merged.Add(current);
            }
            return merged;
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it returns the smallest rectangle containing
        /// all of them.
        /// </summary>
        private static Rect? Union(IReadOnlyList<Rect> anchors)
        {
            Rect? union = null;
            foreach (var rect in anchors)
                union = union is { } current ? Rect.Union(current, rect) : rect;
            return union;
        }

        private void PositionSpotlights(IReadOnlyList<Rect> anchors)
        {
            for (var i = 0; i < _spotlights.Length; i++)
            {
                var spotlight = _spotlights[i];
                if (i >= anchors.Count)
                {
                    spotlight.Visibility = Visibility.Collapsed;
                    continue;
                }
                var anchor = anchors[i];
                // Each frame extends 6 pixels beyond its area on every side, hence the 12 added to
                // width and height.
                Canvas.SetLeft(spotlight, anchor.X - 6);
                Canvas.SetTop(spotlight, anchor.Y - 6);
                spotlight.Width = Math.Max(0, anchor.Width + 12);
                spotlight.Height = Math.Max(0, anchor.Height + 12);
                spotlight.Visibility = Visibility.Visible;
            }
        }

        private void PositionCard(bool placeAbove)
        {
            // The card is measured against the root's size, clamped to at least 1, so DesiredSize
            // is available before the card is laid out on this pass.
            _card.Measure(new Size(Math.Max(1, _root.ActualWidth), Math.Max(1, _root.ActualHeight)));
            var size = _card.DesiredSize;
            // If measuring produced no width, the card's fixed width from BuildCard is used.
            if (size.Width < 1)
                size.Width = _card.Width;
            // maxLeft keeps a 16-pixel margin on the right. It never drops below 16, so Math.Clamp
            // always has a valid range even when the window is narrower than the card.
            var maxLeft = Math.Max(16, _root.ActualWidth - size.Width - 16);

            double left, top;
            if (_anchor is not { IsEmpty: false } anchor)
            {
                // No target has a measurable layout slot; center the card as a neutral fallback
                // instead of leaving it at its previous step's position.
                left = Math.Max(16, (_root.ActualWidth - size.Width) / 2);
                top = Math.Max(16, (_root.ActualHeight - size.Height) / 2);
            }
            else if (placeAbove)
            {
                // Above placement: left edge aligned with the anchor, 16 pixels above it. If that
                // would come within 16 pixels of the top, the card goes 16 pixels below the anchor
                // instead. For example, with an anchor top of 120 and a card height of 200, top
                // would be -96, so the card goes below.
                left = Math.Clamp(anchor.Left, 16, maxLeft);
                top = anchor.Top - 16 - size.Height;
                if (top < 16)
                    top = anchor.Bottom + 16;
            }
            else
            {
                // Default placement: centred horizontally, 16 pixels below the anchor, and flipped
                // above the anchor if the bottom would come within 16 pixels of the root's lower
                // edge. For example, with a root 1000 wide and a 440-wide card, left is 280.
                left = Math.Clamp((_root.ActualWidth - size.Width) / 2, 16, maxLeft);
                top = anchor.Bottom + 16;
                if (top + size.Height > _root.ActualHeight - 16)
                    top = anchor.Top - 16 - size.Height;
            }
            Canvas.SetLeft(_card, left);
            Canvas.SetTop(_card, top);
        }

        /// <summary>
        /// Hooks the scrollers of every step's targets, not only the current one, once at Start.
        /// Later steps then re-place correctly without re-hooking.
        /// </summary>
        private void HookLayout()
        {
            _window.SizeChanged += OnWindowSizeChanged;
            _window.StateChanged += OnWindowStateChanged;
            _window.Closed += OnWindowClosed;
            // A step's anchor can scroll while the tour runs; hook the nearest ScrollViewer of
            // each anchor and re-place once the dispatcher queue drains.
            foreach (var step in _steps)
            foreach (var target in step.Targets)
            {
                var scroller = FindScrollViewer(target);
                // Targets sharing a ScrollViewer hook it only once, so a single scroll queues a
                // single placement.
                if (scroller is null || _scrollers.Contains(scroller))
                    continue;
                scroller.ScrollChanged += OnScrollChanged;
                _scrollers.Add(scroller);
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            QueuePlace();
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            QueuePlace();
        }

        private void QueuePlace()
        {
            // No placement is queued while minimized. Restoring the window raises StateChanged
            // again, which queues one.
            if (!_active || _placing || _window.WindowState == WindowState.Minimized)
                return;
            _window.Dispatcher.BeginInvoke(new Action(PlaceChrome), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignore scroll notifications that moved nothing and left the extent height alone.
            if (!_active || _placing)
                return;
            // ExtentHeightChange is checked as well, because content growing or shrinking can move
            // the targets without any scroll offset changing.
            if (e.VerticalChange == 0 && e.HorizontalChange == 0 && e.ExtentHeightChange == 0)
                return;
            _window.Dispatcher.BeginInvoke(new Action(PlaceChrome), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// A closing window tears the tour down without calling onFinished, the same as Dispose.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            Teardown(notify: false);
        }

        /// <summary>
        /// Idempotent through _finished, so Dispose, window close and a queued Finish can all
        /// arrive without repeating work. Only Teardown(notify: true) from Finish runs the
        /// onFinished callback.
        /// </summary>
        private void Teardown(bool notify)
        {
            if (_finished)
                return;
            _finished = true;
            _active = false;
            _window.SizeChanged -= OnWindowSizeChanged;
            _window.StateChanged -= OnWindowStateChanged;
            _window.Closed -= OnWindowClosed;
            foreach (var scroller in _scrollers)
                scroller.ScrollChanged -= OnScrollChanged;
            _scrollers.Clear();
            foreach (var spotlight in _spotlights)
                spotlight.Visibility = Visibility.Collapsed;
            _overlay.Visibility = Visibility.Collapsed;
            _cardLayer.Visibility = Visibility.Collapsed;
            // Each layer is removed only if it is still a child of the root grid.
            if (_root.Children.Contains(_overlay))
                _root.Children.Remove(_overlay);
            if (_root.Children.Contains(_cardLayer))
                _root.Children.Remove(_cardLayer);
            if (notify)
                _onFinished();
        }

        /// <summary>
        /// The search starts at the element itself, so a target that is a ScrollViewer returns
        /// itself. It returns null when no ancestor is a ScrollViewer, and such a target is not
        /// tracked for scrolling.
        /// </summary>
        private static System.Windows.Controls.ScrollViewer? FindScrollViewer(DependencyObject? start)
        {
            // Walk outward from the element to its nearest ScrollViewer.
            for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is System.Windows.Controls.ScrollViewer scroller)
                    return scroller;
            }
            return null;
        }

        /// <summary>
        /// Builds the card's element tree and returns the parts the tour updates each step.
        /// </summary>
        private static (Border Card, TextBlock Step, TextBlock Title, TextBlock Body, UIElement Graphic, Button Skip, Button Back, Button Next) BuildCard(
            Window window,
            ChromeText chrome)
        {
            var step = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Foregrounds and the card background use resource references, so they follow the
            // window's theme resources if those change after the card is built.
            step.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var body = new TextBlock
            {
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            body.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            var graphic = BuildDestinationGraphic(chrome);
            var skip = MakeButton(window, chrome.Skip, "SecondaryButton");
            var back = MakeButton(window, chrome.Back, "SecondaryButton");
            back.Margin = new Thickness(0, 0, 8, 0);
            // Hidden at first to match step one. ShowStep toggles it afterward.
            back.Visibility = Visibility.Collapsed;
            var next = MakeButton(window, chrome.Next, "PrimaryButton");

            var navBar = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, 16, 0, 0)
            };
            DockPanel.SetDock(skip, Dock.Left);
            // Next is added before Back and both dock right, so Next sits at the far right with
            // Back to its left. Back's right margin provides the gap between them.
            DockPanel.SetDock(next, Dock.Right);
            DockPanel.SetDock(back, Dock.Right);
            navBar.Children.Add(skip);
            navBar.Children.Add(next);
            navBar.Children.Add(back);

            var panel = new StackPanel();
            panel.Children.Add(step);
            panel.Children.Add(title);
            panel.Children.Add(body);
            panel.Children.Add(graphic);
            panel.Children.Add(navBar);

            var card = new Border
            {
                Width = 440,
                Padding = new Thickness(22, 18, 22, 18),
                CornerRadius = new CornerRadius(12),
                BorderBrush = TourBrush,
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Child = panel,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.28,
                    Color = Colors.Black
                }
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

            return (card, step, title, body, graphic, skip, back, next);
        }

        /// <summary>
        /// Five columns, star/8/star/8/star, give three equal figure cells separated by fixed
        /// 8-pixel gutters. The figures go in columns 0, 2 and 4.
        /// </summary>
        private static UIElement BuildDestinationGraphic(ChromeText chrome)
        {
            var grid = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            for (var i = 0; i < 5; i++)
                grid.ColumnDefinitions.Add(i % 2 == 0
                    ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    : new ColumnDefinition { Width = new GridLength(8) });

            // Only the keep-both figure is emphasized, with a semibold caption in the primary text
            // brush.
            AddFigure(grid, 0, BuildKeepBoth(), chrome.KeepBoth, emphasized: true);
            AddFigure(grid, 2, BuildReplace(), chrome.Replace, emphasized: false);
            AddFigure(grid, 4, BuildSameFolders(), chrome.SameFolders, emphasized: false);
            return grid;
        }

        private static void AddFigure(Grid grid, int column, UIElement icon, string caption, bool emphasized)
        {
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(icon);
            var label = new TextBlock
            {
                Text = caption,
                FontSize = 12,
                FontWeight = emphasized ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, emphasized ? "TextPrimaryBrush" : "TextSecondaryBrush");
            cell.Children.Add(label);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Two overlapping page outlines, the right one drawn in the accent brush.
        /// </summary>
        private static UIElement BuildKeepBoth()
        {
            var canvas = new Canvas { Width = 40, Height = 28 };
            canvas.Children.Add(Page(0, 6, strong: false));
            canvas.Children.Add(Page(16, 0, strong: true));
            return canvas;
        }

        /// <summary>
        /// A faded page, an accent chevron, then an accent page, drawn left to right on a 52-pixel
        /// canvas.
        /// </summary>
        private static UIElement BuildReplace()
        {
            var canvas = new Canvas { Width = 52, Height = 28 };
            canvas.Children.Add(Page(0, 3, strong: false, faded: true));
            var chevron = new Shapes.Path
            {
                Data = FreezeGeometry("M0,5 L7,10 L0,15"),
                Stroke = TourBrush,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = System.Windows.Media.Brushes.Transparent
            };
            Canvas.SetLeft(chevron, 20);
            Canvas.SetTop(chevron, 6);
            canvas.Children.Add(chevron);
            canvas.Children.Add(Page(32, 3, strong: true));
            return canvas;
        }

        /// <summary>
        /// The folder outline is drawn in the secondary brush, with the accent child folder offset
        /// inside it.
        /// </summary>
        private static UIElement BuildSameFolders()
        {
            var canvas = new Canvas { Width = 32, Height = 28 };
            canvas.Children.Add(Stroke(FolderOutline, 0, 2, strong: false));
            canvas.Children.Add(Stroke(FolderChild, 4, 8, strong: true));
            return canvas;
        }

        /// <summary>
        /// A 16-by-22 page outline placed at (x, y) on its canvas. Strong pages use the accent
        /// brush, and faded pages are drawn at 45 percent opacity.
        /// </summary>
        private static Border Page(double x, double y, bool strong, bool faded = false)
        {
            var page = new Border
            {
                Width = 16,
                Height = 22,
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1.5),
                Opacity = faded ? 0.45 : 1,
                Background = System.Windows.Media.Brushes.Transparent
            };
            if (strong)
                page.BorderBrush = TourBrush;
            else
                page.SetResourceReference(Border.BorderBrushProperty, "TextSecondaryBrush");
            // Figure parts are decorative and take no mouse input.
            page.IsHitTestVisible = false;
            Canvas.SetLeft(page, x);
            Canvas.SetTop(page, y);
            return page;
        }

        // An outlined figure: the accent (TourBrush) stroke when strong, the theme's secondary
        // text brush otherwise.
        private static Shapes.Path Stroke(Geometry data, double x, double y, bool strong)
        {
            var path = new Shapes.Path
            {
                Data = data,
                StrokeThickness = 1.5,
                Fill = System.Windows.Media.Brushes.Transparent
            };
            if (strong)
                path.Stroke = TourBrush;
            else
                path.SetResourceReference(Shapes.Shape.StrokeProperty, "TextSecondaryBrush");
            path.IsHitTestVisible = false;
            Canvas.SetLeft(path, x);
            Canvas.SetTop(path, y);
            return path;
        }

        private static Button MakeButton(Window window, string content, string styleKey)
        {
            var button = new Button
            {
                Content = content,
                Padding = new Thickness(16, 8, 16, 8),
                MinWidth = 72
            };
            // The named style is applied only if the window can resolve it. Otherwise the button
            // keeps the default Button style.
            if (window.TryFindResource(styleKey) is Style style)
                button.Style = style;
            return button;
        }

        private static SolidColorBrush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Parsed once into static fields and frozen when possible, so each Path that uses the
        /// geometry shares it read-only.
        /// </summary>
        private static Geometry FreezeGeometry(string path)
        {
            var geometry = Geometry.Parse(path);
            if (geometry.CanFreeze)
                geometry.Freeze();
            return geometry;
        }
    }
