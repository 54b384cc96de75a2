/*
 * Draws a selection rectangle over a WPF element while the user drags with Ctrl held, and reports
 * the measurable points inside it. Preview mouse handlers on the adorned element start the drag,
 * push each new rectangle into a subject, and end the drag on button or key release. The subject
 * is observed on the default scheduler through ObserveLatestOn, so updateSelection runs off the UI
 * thread. It diffs the old and new rectangles with GDI+ regions and queries only the strips that
 * changed. The running selection is a list that also serves as the lock shared with end(). Dispose
 * detaches the handlers and the subscription.
 */
using NorleZo.Fundamentals;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.StaticResources.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Colors = NorleZo.StaticResources.UI.Colors;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Painters
{
    internal sealed class MeasurablePointBoxSelection : Adorner, IDisposable
    {
        private readonly System.Windows.UIElement adornedElement;
        /// <summary>
        /// Called by updateSelection once for each region scan rectangle, in adorned-element
        /// coordinates, to get the points lying inside that strip.
        /// </summary>
        private readonly Func<RectangleF, IEnumerable<MeasurablePoint>> getVisiblePoints;
        private readonly IDisposable subscription;
        private readonly System.Windows.Media.Brush selectionBrush = new SolidColorBrush(Colors.MultiSelectionAdornerBackground);
        private readonly System.Windows.Media.Pen selectionPen = new Pen(new SolidColorBrush(Colors.MultiSelectionAdornerBorder), 1);
        /// <summary>
        /// Each value is a copy of the selection list, so a subscriber's snapshot does not change
        /// as the drag goes on.
        /// </summary>
        private readonly Subject<IEnumerable<MeasurablePoint>> selectionChanged = new Subject<IEnumerable<MeasurablePoint>>();
        /// <summary>
        /// Also the lock object that keeps updateSelection and end() from running into each other.
        /// </summary>
        private readonly List<MeasurablePoint> selectedPoints = new List<MeasurablePoint>();
        private readonly Subject<System.Windows.Rect> selectionRectChanged = new Subject<System.Windows.Rect>();

        /// <summary>
        /// Non-null only while a drag is active, and every handler checks it before acting.
        /// </summary>
        private System.Windows.Point? startPosition;
        /// <summary>
        /// The rectangle OnRender draws; null when no drag has moved yet.
        /// </summary>
        private System.Windows.Rect? selectionRect;
        /// <summary>
        /// The rectangle last applied by updateSelection; diffing against it means only the changed
        /// area is queried.
        /// </summary>
        private System.Windows.Rect? lastSelectionRect;

        public MeasurablePointBoxSelection(System.Windows.UIElement adornedElement, Func<RectangleF, IEnumerable<MeasurablePoint>> getVisiblePoints)
            : base(adornedElement)
        {
            this.adornedElement = adornedElement;
            this.getVisiblePoints = getVisiblePoints;

            adornedElement.PreviewMouseLeftButtonDown += onPreviewMouseLeftButtonDown;
            adornedElement.PreviewMouseMove += onPreviewMouseMove;
            adornedElement.PreviewMouseLeftButtonUp += onPreviewMouseLeftButtonUp;
            adornedElement.PreviewKeyUp += onPreviewKeyUp;

            subscription = selectionRectChanged
                .AsObservable()
                .ObserveLatestOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe(updateSelection);

            // Makes clicks pass through the adorner to the adorned element, whose events drive the
            // selection.
            IsHitTestVisible = false;
        }

        public IObservable<IEnumerable<MeasurablePoint>> SelectionObservable
        {
            get
            {
                return selectionChanged.AsObservable();
            }
        }

        public void Dispose()
        {
            adornedElement.PreviewMouseLeftButtonDown -= onPreviewMouseLeftButtonDown;
            adornedElement.PreviewMouseMove -= onPreviewMouseMove;
            adornedElement.PreviewMouseLeftButtonUp -= onPreviewMouseLeftButtonUp;
            adornedElement.PreviewKeyUp -= onPreviewKeyUp;

            subscription.Dispose();
        }

        /// <summary>
        /// Releasing any key, including Ctrl itself, ends an active drag.
        /// </summary>
        private void onPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (startPosition != null)
            {
                end();
            }
        }

        private void onPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (startPosition != null)
            {
                end();
            }
        }

        private void onPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (startPosition != null)
            {
                // The two-point Rect constructor normalizes the corners, so dragging up or left
                // still gives a positive width and height.
                selectionRect = new System.Windows.Rect(startPosition.Value, e.GetPosition(sender as UIElement));
                selectionRectChanged.OnNext(selectionRect.Value);
                // Marking the preview event handled stops the element's own move handling from
                // seeing drag moves.
                e.Handled = true;
                InvalidateVisual();
            }
        }

        private void onPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Without Ctrl the press is ignored. The event is not marked handled either way, so
            // the element still gets the click.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                begin(e.GetPosition(sender as UIElement));
            }
        }

        private void begin(System.Windows.Point position)
        {
            startPosition = position;
            InvalidateVisual();
        }

        private void end()
        {
            // Clearing the list here makes the next drag start with an empty selection.
            // Subscribers do not receive a separate notification for this reset. The lock waits
            // for a running update, so it cannot carry its rectangle into the next drag.
            lock (selectedPoints)
            {
                selectedPoints.Clear();

                startPosition = null;
                selectionRect = null;
                lastSelectionRect = null;
            }

            InvalidateVisual();
        }

        private static void drawRect(DrawingContext dc, Rect rect, Pen pen, Brush brush)
        {
            // With a pen thickness of 1, whalf is 0.5. A rectangle whose Left is 10 gets a
            // guideline at 10.5, which snaps the one-pixel border to device pixels instead of
            // blurring it over two.
            double whalf = pen.Thickness / 2;
            var guidelines = new GuidelineSet();
            guidelines.GuidelinesX.Add(rect.Left + whalf);
            guidelines.GuidelinesX.Add(rect.Right + whalf);
            guidelines.GuidelinesY.Add(rect.Top + whalf);
            guidelines.GuidelinesY.Add(rect.Bottom + whalf);
            dc.PushGuidelineSet(guidelines);
            dc.DrawRectangle(brush, pen, rect);
            // Pops the guideline set pushed above, so later drawing in OnRender is not snapped to
            // it.
            dc.Pop();
        }

        private void updateSelection(System.Windows.Rect newSelectionRect)
        {
            // Runs on a pool thread; the lock keeps end() on the UI thread from clearing the
            // list and fields halfway through.
            lock (selectedPoints)
            {
                // end() may have run after this rectangle was queued, and then there is no drag to
                // apply it to.
                if (startPosition == null)
                {
                    return;
                }

                if (lastSelectionRect == null)
                {
                    // On the first update of a drag, the previous area is a zero-size rectangle at
                    // the start point, so everything in the new rectangle counts as newly
                    // selected.
                    lastSelectionRect = new System.Windows.Rect(startPosition.Value, new System.Windows.Size(0, 0));
                }

                bool requiresChange = false;

                using Region oldRegion = new Region(
                    new RectangleF(
                        (float)lastSelectionRect.Value.X,
                        (float)lastSelectionRect.Value.Y,
                        (float)lastSelectionRect.Value.Width,
                        (float)lastSelectionRect.Value.Height));

                using Region newRegion = new Region(
                    new RectangleF(
                        (float)newSelectionRect.X,
                        (float)newSelectionRect.Y,
                        (float)newSelectionRect.Width,
                        (float)newSelectionRect.Height));

                using Region newlySelectedRegion = newRegion.Clone();
                // The area the new rectangle adds. For an old rectangle (0,0,10,10) and a new one
                // (0,0,15,10), this is the strip from x 10 to 15.
                newlySelectedRegion.Exclude(oldRegion);

                using Region deselectedRegion = oldRegion.Clone();
                // The area the new rectangle gives up. In the same example this is empty, so
                // nothing is removed.
                deselectedRegion.Exclude(newRegion);

                using var identity = new System.Drawing.Drawing2D.Matrix();
                // GetRegionScans splits the region into non-overlapping rectangles; the identity
                // matrix leaves the coordinates untransformed.
                foreach (RectangleF rect in newlySelectedRegion.GetRegionScans(identity))
                {
                    var pointsInRect = getVisiblePoints(rect).ToList();

                    if (pointsInRect.Any())
                    {
                        selectedPoints.AddRange(pointsInRect);
                        requiresChange = true;
                    }
                }

                foreach (RectangleF rect in deselectedRegion.GetRegionScans(identity))
                {
                    var pointsInRect = getVisiblePoints(rect).ToList();

                    if (pointsInRect.Any())
                    {
                        // List.Remove drops only the first matching entry for each point.
                        pointsInRect.ForEach((point) => selectedPoints.Remove(point));
                        requiresChange = true;
                    }
                }

                // Subscribers hear nothing when the scans find no points, even if the rectangle
                // changed.
                if (requiresChange)
                {
                    // Raised on the scheduler thread while the lock is held.
                    selectionChanged.OnNext(new List<MeasurablePoint>(selectedPoints));
                }

                lastSelectionRect = newSelectionRect;
            }
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            // The rectangle is drawn only once a drag has moved; a bare Ctrl+click draws nothing.
            if (selectionRect != null)
            {
                drawRect(drawingContext, selectionRect.Value, selectionPen, selectionBrush);
            }
            base.OnRender(drawingContext);
        }
    }
}
