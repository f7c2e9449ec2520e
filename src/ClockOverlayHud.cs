/*
 * Draws an analog clock face whose hands sweep smoothly from the local wall-clock time, optionally
 * with a dimmed, animated watch movement underneath. A render-priority timer runs only while the
 * control is visible and does nothing but invalidate the visual, so every frame is rebuilt from
 * scratch in OnRender. OnRender reads the current time once and hands the same elapsed-seconds
 * value to every animated part, so the gear train, balance and hands stay in step within a frame.
 * Gear outlines are built once per tooth count in a unit-sized, frozen cache and then cloned and
 * placed for each draw. Every size comes from the radius, which is half the control's width.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace LandaLia
{
    /// <summary>
    /// Round analog clock overlay. The hands follow the real local time; in
    /// skeleton mode a faint watch movement is drawn behind the dial.
    /// </summary>
    public class ClockOverlayHud : FrameworkElement
    {
        /// <summary>
        /// Read on each render only; setting it does not invalidate the visual, so the change
        /// appears on the next timer tick.
        /// </summary>
        public bool SkeletonMode { get; set; }
        /// <summary>
        /// Each tick only requests a redraw and all motion is computed from the clock in OnRender,
        /// so a late or skipped tick delays a frame but never puts the hands out of step.
        /// </summary>
        private readonly DispatcherTimer _tickTimer;
        public double OpacityLevel { get; set; } = 1;

        public ClockOverlayHud()
        {
            // A 16 ms interval gives about 60 redraws a second; between frames the sweeping second
            // hand moves about 6 * 0.016 = 0.096 degrees.
            _tickTimer = new DispatcherTimer(DispatcherPriority.Render);
            _tickTimer.Interval = TimeSpan.FromMilliseconds(16);
            _tickTimer.Tick += (_, __) =>
            {
                InvalidateVisual();
            };
            // A running timer is held by the dispatcher, and this control with it, so it runs only
            // while the clock is shown: hiding or closing its window, or taking it out of one,
            // stops it, and showing it again starts it.
            IsVisibleChanged += (_, e) =>
            {
                // NewValue arrives boxed as object, so it is unboxed to bool to choose between
                // starting and stopping.
                if ((bool)e.NewValue)
                {
                    _tickTimer.Start();
                }
                else
                {
                    _tickTimer.Stop();
                }
            };
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Only the width sizes the clock and the height is never read, so the face is a circle
            // of radius r centred at (r, r); a 200-wide control gives r = 100 and centre (100,
            // 100).
            double w = ActualWidth;
            double r = w / 2.0;
            Point center = new Point(r, r);

            DateTime now = DateTime.Now;
            // The reference is a fixed local midnight, so the total is a whole number of days plus
            // the seconds since today's midnight, and the modulo steps below leave only the time
            // of day.
            double elapsedSeconds = (now - new DateTime(2000, 1, 1)).TotalSeconds;

            // The movement layers go under the dial marks and hands, all inside one 0.35 opacity
            // push that the Pop below must balance.
            if (SkeletonMode)
            {
                dc.PushOpacity(0.35);
                DrawMovementPlate(dc, center, r);
                DrawClockTrain(dc, center, r, elapsedSeconds);
                DrawRegulator(dc, center, r, elapsedSeconds);
                dc.Pop();
            }

            // Polished brass dial marks and matching hands on top
            DrawDialFinish(dc, center, r);
            // One full turn every 12 hours.
            double hourAngle = elapsedSeconds / 120.0 % 360.0;
            // At 3:00:00 the elapsed value is some whole number of days plus 10800 s, and 10800 /
            // 120 = 90 degrees past twelve; the days drop out because 86400 / 120 = 720 is a
            // multiple of 360.
            DrawPolishedHand(dc, center, r, 0.53, hourAngle, 0.035, false);

            // One full turn every hour.
            double minuteAngle = elapsedSeconds / 10.0 % 360.0;
            // At 10:15:00 the seconds past the hour are 900, and 900 / 10 = 90 degrees; the hour
            // hand at that moment is at (36900 / 120) % 360 = 307.5.
            DrawPolishedHand(dc, center, r, 0.79, minuteAngle, 0.023, false);

            // Second hand and center jewel
            double secondAngle = elapsedSeconds * 6.0 % 360.0;
            // The fractional part of the seconds is kept, so the hand sweeps instead of ticking;
            // at 12.5 s past the minute it points at 75 degrees.
            DrawPolishedHand(dc, center, r, 0.91, secondAngle, 0.006, true);

            // The centre cap is stacked from a dark disc offset slightly down and right as a
            // shadow, then a gold boss, then a small jewel on top.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), null,
                At(center, r, .010, .020), r * .053, r * .053);
            dc.DrawEllipse(MovementGold(), new Pen(Brushes.LemonChiffon, .5), center, r * .038, r * .038);
            dc.DrawEllipse(new RadialGradientBrush(Colors.White, Color.FromRgb(30, 61, 88)), null,
                center, r * .017, r * .017);
        }

        private static void DrawClockTrain(DrawingContext dc, Point center, double r, double seconds)
        {
            // Drawn radius is tooth count times module, so two meshing gears sit exactly their two
            // radii apart; with r = 100 the module is 0.36.
            double module = r * 0.0036;
            // The train starts left of and below the centre and runs to the right along one
            // horizontal line.
            Point second = new Point(center.X - r * 0.58, center.Y + r * 0.23);
            Point[] centers = new Point[5];
            centers[0] = second;
            // The pinion and wheel tooth counts pair by index, and both arrays must stay four long
            // to fit centers and angles.
            int[] pinionTeeth = { 8, 8, 8, 8 }, wheelTeeth = { 40, 96, 24, 32 };
            double[] angles = new double[5];
            angles[0] = seconds * 6;
            for (int i = 0; i < 4; i++)
            {
                // The next centre lies one pinion radius plus one wheel radius to the right; with
                // r = 100 the first step is (8 + 40) * 0.36 = 17.28.
                centers[i + 1] = new Point(centers[i].X + (pinionTeeth[i] + wheelTeeth[i]) * module, centers[i].Y);
                // Each driven wheel turns the opposite way at pinionTeeth/wheelTeeth of its
                // driver's speed, offset by 180 - 180/wheelTeeth, which is half a tooth pitch so
                // the teeth interleave.
                // For 8 into 40 teeth: angle1 = 175.5 - 0.2 * angle0.
                angles[i + 1] = (wheelTeeth[i] * 180 - 180 - pinionTeeth[i] * angles[i]) / wheelTeeth[i];
            }
            // One colour per shaft, indexed like centers and angles.
            Color[] brass =
            {
                Color.FromRgb(255, 199, 70),
                Color.FromRgb(225, 165, 42), Color.FromRgb(246, 191, 62),
                Color.FromRgb(214, 156, 38), Color.FromRgb(255, 204, 82)
            };
            // Shaft 0 carries a 28-tooth wheel sized from r rather than from the module, and it
            // turns once a minute at 6 degrees a second; its 8-tooth pinion is drawn over it by
            // the last loop.
            DrawGear(dc, centers[0], r * .13, 28, angles[0] % 360, brass[0]);
            // Wheel i sits on shaft i and meshes with the pinion on shaft i - 1; by the ratios
            // 8/40, 8/96, 8/24 and 8/32 the shafts turn at 6, 1.2, 0.1, about 0.033 and about
            // 0.0083 degrees a second, each in the opposite direction to its neighbour.
            for (int i = 1; i < 5; i++)
                DrawGear(dc, centers[i], wheelTeeth[i - 1] * module, wheelTeeth[i - 1],
                    angles[i] % 360, brass[i]);
            // Draw the pinions above their companion wheels. This makes every
            // mated pair visibly engage, like a laid-out watch movement.
            for (int i = 0; i < 4; i++)
                DrawGear(dc, centers[i], pinionTeeth[i] * module, pinionTeeth[i], angles[i] % 360, brass[i]);
        }

        // Teeth are a periodic trace in polar coordinates, not one rotated teeth
        // for loop. The addendum crest and dedendum root are separate corners.
        private static readonly Dictionary<int, Geometry> GearShapes =
            new Dictionary<int, Geometry>();

        private static Geometry GearShape(int teeth)
        {
            // Shapes are keyed by tooth count alone because they are unit sized; placement and
            // scale come from DrawGear.
            if (GearShapes.TryGetValue(teeth, out Geometry existing)) return existing;
            // Tooth height shrinks as the count grows; for 40 teeth the root sits at radius
            // 0.97875 and the crest at 1.02125.
            double root = 1.0 - .85 / teeth;
            double crest = 1.0 + .85 / teeth;
            StreamGeometry contour = new StreamGeometry();
            using (StreamGeometryContext gc = contour.Open())
                for (int tooth = 0; tooth < teeth; tooth++)
                {
                    // Each tooth spans one pitch from -0.5 to 0.5: the two outer pairs lie on the
                    // root circle and the middle pair (indices 2 and 3) lies on the crest, giving
                    // a flat-topped trapezoid tooth.
                    double[] fractions = { -.50, -.29, -.19, .19, .29, .50 };
                    for (int i = 0; i < fractions.Length; i++)
                    {
                        double angle = (tooth + fractions[i]) * Math.PI * 2 / teeth;
                        double radius = i == 2 || i == 3 ? crest : root;
                        Point p = new Point(radius * Math.Cos(angle), radius * Math.Sin(angle));
                        // Only the very first point opens the figure, filled and closed, so the
                        // whole rim is one continuous outline that closes back to its start.
                        if (tooth == 0 && i == 0) gc.BeginFigure(p, true, true);
                        else gc.LineTo(p, true, false);
                    }
                }
            // Nonzero fill lets the overlapping rim, hub and spokes fill as one solid shape.
            var shape = new GeometryGroup { FillRule = FillRule.Nonzero };
            // Removing a 0.73 disc leaves only a toothed ring, and the hub and spokes then bridge
            // the hole.
            shape.Children.Add(new CombinedGeometry(GeometryCombineMode.Exclude, contour,
                new EllipseGeometry(new Point(0, 0), .73, .73)));
            shape.Children.Add(new EllipseGeometry(new Point(0, 0), .22, .22));
            // Three spokes for pinions and five for larger wheels give two rotations
            // a different visual periodicity.
            int spokeCount = teeth <= 8 ? 3 : 5;
            for (int s = 0; s < spokeCount; s++)
            {
                double angle = s * 360.0 / spokeCount;
                // Each spoke runs from 0.15 to 0.78 along the x axis, so it overlaps both the 0.22
                // hub and the 0.73 inner edge of the rim before it is rotated into place.
                var spoke = new RectangleGeometry(new Rect(.15, -.065, .63, .13), .025, .025)
                {
                    Transform = new RotateTransform(angle)
                };
                shape.Children.Add(spoke);
            }
            // The cached shape is frozen because it is shared by every gear with this tooth count
            // and must not change after it is stored.
            shape.Freeze();
            GearShapes[teeth] = shape;
            return shape;
        }

        private static void DrawGear(DrawingContext dc, Point center, double radius, int teeth,
            double angleDeg, Color color)
        {
            // A clone of the frozen cached shape is unfrozen, so it can take its own transform
            // while the shared shape stays at unit size.
            Geometry gear = GearShape(teeth).Clone();
            // The shape is rotated about its own origin, scaled to the radius and only then moved
            // to the centre, so the turn happens about the gear's axle; translating earlier would
            // swing the gear around the control's corner.
            TransformGroup placement = new TransformGroup();
            placement.Children.Add(new RotateTransform(angleDeg));
            placement.Children.Add(new ScaleTransform(radius, radius));
            placement.Children.Add(new TranslateTransform(center.X, center.Y));
            gear.Transform = placement;
            gear.Freeze();

            // The fake thickness grows with gear size but never drops below 0.7; a radius of 20
            // gives 0.9.
            double depth = Math.Max(.7, radius * .045);
            var metalSide = new SolidColorBrush(Color.FromRgb(79, 43, 8));
            // A black copy shifted down and right acts as the cast shadow, and a brown copy
            // shifted straight down acts as the gear's side, both under the face drawn next.
            dc.PushTransform(new TranslateTransform(depth * .55, depth));
            dc.DrawGeometry(Brushes.Black, new Pen(Brushes.Black, .6), gear);
            dc.Pop();
            dc.PushTransform(new TranslateTransform(0, depth * .65));
            dc.DrawGeometry(metalSide, new Pen(metalSide, .5), gear);
            dc.Pop();

            var face = new GradientStopCollection();
            face.Add(new GradientStop(Color.FromRgb(130, 77, 19), 0));
            face.Add(new GradientStop(Color.FromRgb(232, 180, 76), .18));
            face.Add(new GradientStop(Color.FromRgb(255, 245, 190), .30));
            face.Add(new GradientStop(Color.FromRgb(241, 201, 113), .40));
            face.Add(new GradientStop(color, .52));
            face.Add(new GradientStop(Color.FromRgb(158, 101, 28), .76));
            face.Add(new GradientStop(Color.FromRgb(244, 207, 133), 1));
            var brushedBrass = new LinearGradientBrush(face,
                new Point(0, 0), new Point(.75, 1));
            var highlight = new LinearGradientBrush(Color.FromRgb(255, 249, 205),
                Color.FromRgb(89, 48, 7), new Point(0, 0), new Point(1, 1));
            // The face is drawn last, with a dark rim stroke and then a thinner light stroke along
            // the same outline.
            dc.DrawGeometry(brushedBrass, new Pen(metalSide, Math.Max(.65, radius * .035)), gear);
            dc.DrawGeometry(null, new Pen(highlight, Math.Max(.35, radius * .018)), gear);
            // An engraved collet hides the module's geometric hub and gives the
            // rendering a proper pivot-and-bearing structure.
            dc.DrawEllipse(null, new Pen(highlight, Math.Max(.45, radius * .025)),
                center, radius * .79, radius * .79);
            dc.DrawEllipse(metalSide, new Pen(highlight, .5), center, radius * .18, radius * .18);
            dc.DrawEllipse(brushedBrass, new Pen(highlight, .4), center, radius * .115, radius * .115);
            // A short bar across the hub follows the gear's angle, so even a small gear shows its
            // rotation.
            double angle = angleDeg * Math.PI / 180.0;
            var facet = new Vector(Math.Cos(angle) * radius * .075, Math.Sin(angle) * radius * .075);
            dc.DrawLine(new Pen(metalSide, Math.Max(.5, radius * .028)), center - facet, center + facet);
        }

        private void DrawHand(DrawingContext dc, Point center, double length,
            double angleDeg, double thickness, Color color)
        {
            double a = angleDeg * Math.PI / 180.0;
            Point end = new Point(center.X + length * Math.Sin(a),
                                  center.Y - length * Math.Cos(a));
            var shadow = new Pen(new SolidColorBrush(Color.FromArgb(60, color.R, color.G, color.B)), thickness * 4)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawLine(shadow, center, end);
            var pen = new Pen(new SolidColorBrush(color), thickness)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawLine(pen, center, end);
            double tip = thickness * 1.3;
            dc.DrawEllipse(new SolidColorBrush(color), null, end, tip, tip);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B)), null, end, tip * 2.2, tip * 2.2);
        }

        private static void DrawDialFinish(DrawingContext dc, Point c, double r)
        {
            // A zero-width control gives r = 0, and the method draws nothing.
            if (r <= 0) return;
            var ring = new GradientStopCollection();
            ring.Add(new GradientStop(Color.FromArgb(155, 255, 241, 188), 0));
            ring.Add(new GradientStop(Color.FromArgb(75, 58, 76, 98), .45));
            ring.Add(new GradientStop(Color.FromArgb(120, 202, 174, 112), 1));
            var ringBrush = new LinearGradientBrush(ring, new Point(0, 0), new Point(1, 1));
            // Outer bezel ring at 0.97 r with a thin second ring just inside it.
            dc.DrawEllipse(null, new Pen(ringBrush, r * .016), c, r * .97, r * .97);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(65, 225, 235, 248)), .5),
                c, r * .935, r * .935);

            // Each of the 60 marks is drawn straight up at twelve o'clock and rotated about the
            // centre by 6 degrees per step; every push is matched by the Pop at the end of the
            // loop body.
            for (int i = 0; i < 60; i++)
            {
                double angle = i * 6;
                bool hour = i % 5 == 0;
                dc.PushTransform(new RotateTransform(angle, c.X, c.Y));
                if (hour)
                {
                    // Applied gold hour bars with a drop shadow; quarter hours are
                    // longer and twelve o'clock gets a double bar.
                    double inner = c.Y - r * .92;
                    // With r = 100 the marks at 12, 3, 6 and 9 are 10 long and the other hour
                    // marks are 7.5, all starting at 0.92 r from the centre.
                    double length = r * (i % 15 == 0 ? .10 : .075);
                    double thickness = r * .019;
                    // bar is the number of bars at this position, 2 at twelve and 1 elsewhere, and
                    // side counts through them.
                    for (int bar = i == 0 ? 2 : 1, side = 0; side < bar; side++)
                    {
                        // For the double bar at twelve with thickness t, the two bars start at
                        // centre - 1.5t and centre + 0.5t, leaving a gap of t between them.
                        double left = c.X - thickness / 2 +
                            (bar == 2 ? (side == 0 ? -thickness : thickness) : 0);
                        // The shadow is the same rounded bar shifted 0.6 right and 0.8 down and
                        // drawn under the gold bar.
                        dc.DrawRoundedRectangle(new SolidColorBrush(
                                Color.FromArgb(160, 0, 0, 0)), null,
                            new Rect(left + .6, inner + .8, thickness, length), .4, .4);
                        dc.DrawRoundedRectangle(MovementGold(), new Pen(Brushes.LemonChiffon, .35),
                            new Rect(left, inner, thickness, length), .4, .4);
                    }
                }
                else
                    dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(155, 213, 229, 240)), .65),
                        new Point(c.X, c.Y - r * .92), new Point(c.X, c.Y - r * .90));
                dc.Pop();
            }
        }

        // Hour/minute hands carry luminous accent lines, while the second hand
        // keeps a compact glowing point.
        private static void DrawPolishedHand(DrawingContext dc, Point c, double r,
            double reach, double angle, double halfWidth, bool seconds)
        {
            // With r = 100 the hour hand is 0.035 * 100 * 1.65 = 5.775 wide, while the second hand
            // gives 0.99 and is raised to its minimum of 1.
            double width = Math.Max(seconds ? 1 : 2.4, r * halfWidth * 1.65);
            double length = r * reach;
            // The accent colour follows the reach: the second hand gets orange, the 0.53-reach
            // hour hand purple and the 0.79-reach minute hand cyan.
            Color accent = seconds ? Color.FromRgb(255, 120, 61) :
                reach < .65 ? Color.FromRgb(204, 147, 255) : Color.FromRgb(65, 240, 255);
            var shape = new StreamGeometry();
            using (StreamGeometryContext gc = shape.Open())
            {
                // The hand is traced pointing straight up: a point at full length, its widest part
                // at 0.23 of the length, and a short tail reaching 0.10 r below the centre.
                gc.BeginFigure(new Point(c.X, c.Y - length), true, true);
                gc.LineTo(new Point(c.X + width, c.Y - length * .23), true, false);
                gc.LineTo(new Point(c.X + width * .45, c.Y + r * .10), true, false);
                gc.LineTo(new Point(c.X - width * .45, c.Y + r * .10), true, false);
                gc.LineTo(new Point(c.X - width, c.Y - length * .23), true, false);
            }
            // The geometry's own transform turns it about the dial centre, clockwise for positive
            // angles because the y axis points down.
            shape.Transform = new RotateTransform(angle, c.X, c.Y);
            // The shadow offset is pushed outside the shape's rotation, so the shadow always falls
            // down and right whatever the hand's angle.
            dc.PushTransform(new TranslateTransform(1.1, 1.8));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(210, 0, 0, 0)),
                new Pen(Brushes.Black, 1.4), shape);
            dc.Pop();
            // Dark steel hour/minute hands with a pale chronometer edge help separate
            // the active hand from the brass dial.
            Brush brushed = seconds ? MovementGold() : new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(250, 252, 255), 0),
                    new GradientStop(Color.FromRgb(213, 232, 241), .47),
                    new GradientStop(Color.FromRgb(60, 94, 116), .51),
                    new GradientStop(Color.FromRgb(150, 178, 190), 1)
                }, new Point(0, 0), new Point(1, 0));
            dc.DrawGeometry(brushed, new Pen(new SolidColorBrush(Color.FromRgb(3, 11, 22)), 1.8), shape);
            dc.DrawGeometry(null, new Pen(seconds ? Brushes.PaleGoldenrod : Brushes.White, .65), shape);
            // The accents, tip and counterweight are drawn in the upright frame, and this push
            // turns them to the hand's angle; the final Pop closes it.
            dc.PushTransform(new RotateTransform(angle, c.X, c.Y));
            if (!seconds)
            {
                // Hour and minute hands carry a stripe from 0.22 to 0.73 of their length along the
                // middle.
                dc.DrawLine(new Pen(new SolidColorBrush(accent), Math.Max(1.2, width * .65)),
                    new Point(c.X, c.Y - length * .22), new Point(c.X, c.Y - length * .73));
            }
            else
            {
                // The second hand gets a gold ring on its tail, 0.13 r below the centre.
                dc.DrawEllipse(null, new Pen(MovementGold(), Math.Max(.65, r * .009)),
                    new Point(c.X, c.Y + r * .13), r * .022, r * .022);
            }
            Point tip = new Point(c.X, c.Y - length * .91);
            // With r = 100 the minute and hour tips get a radius of 2.1 and the second tip 1.5,
            // the minimums because r * 0.016 and r * 0.011 are smaller there.
            double tipRadius = Math.Max(seconds ? 1.5 : 2.1, r * (seconds ? .011 : .016));
            var aura = new RadialGradientBrush();
            aura.GradientStops.Add(new GradientStop(Color.FromArgb(155, accent.R, accent.G, accent.B), 0));
            aura.GradientStops.Add(new GradientStop(Color.FromArgb(70, accent.R, accent.G, accent.B), .35));
            aura.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1));
            // The tip is layered as a fading glow 3.8 times its radius, a dark offset shadow, a
            // shaded bead and a small white highlight.
            dc.DrawEllipse(aura, null, tip, tipRadius * 3.8, tipRadius * 3.8);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(5, 12, 24)), null,
                new Point(tip.X + .5, tip.Y + .8), tipRadius + .7, tipRadius + .7);
            var tipBrush = new RadialGradientBrush(Colors.White, accent)
            { GradientOrigin = new Point(.3, .23), Center = new Point(.35, .3), RadiusX = .85, RadiusY = .85 };
            dc.DrawEllipse(tipBrush, new Pen(new SolidColorBrush(accent), .7), tip, tipRadius, tipRadius);
            dc.DrawEllipse(Brushes.White, null,
                new Point(tip.X - tipRadius * .25, tip.Y - tipRadius * .3), tipRadius * .25, tipRadius * .25);
            dc.Pop();
        }

        /// <summary>
        /// Each call returns a new brush, so callers never share one brush instance.
        /// </summary>
        private static Brush MovementGold() => new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(255, 246, 185), 0),
                new GradientStop(Color.FromRgb(185, 126, 32), .35),
                new GradientStop(Color.FromRgb(250, 203, 91), .60),
                new GradientStop(Color.FromRgb(88, 47, 12), 1)
            }, new Point(0, 0), new Point(1, 1));
        /// <summary>
        /// Offsets are given in units of the radius: At(c, 100, .36, -.40) is 36 right of and 40
        /// above c.
        /// </summary>
        private static Point At(Point c, double r, double x, double y)
        { return new Point(c.X + r * x, c.Y + r * y); }
        // Central movement plate, drawn above the dial rather than as a hole.
        private static void DrawMovementPlate(DrawingContext dc, Point c, double r)
        {
            Brush brass = MovementGold();
            // Even-odd fill of two concentric circles paints only the ring between 0.76 r and 0.87
            // r.
            var open = new GeometryGroup { FillRule = FillRule.EvenOdd };
            open.Children.Add(new EllipseGeometry(c, r * .87, r * .87));
            open.Children.Add(new EllipseGeometry(c, r * .76, r * .76));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(180, 15, 24, 37)),
                new Pen(brass, r * .014), open);

            // The barrel wheel sits up and left of the centre, with a spiral spring inside it.
            Point wheelA = At(c, r, -.32, -.40);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(39, 27, 15)),
                new Pen(brass, r * .025), wheelA, r * .24, r * .24);
            DrawSpring(dc, wheelA, r * .21, 5, 0, new Pen(brass, r * .009));
            dc.DrawEllipse(brass, new Pen(Brushes.Black, .5), wheelA, r * .035, r * .035);
            // Eight screws every 45 degrees at 0.815 r sit midway across the ring from 0.76 to
            // 0.87, each slot pointing along its radius.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                Point screw = At(c, r, .815 * Math.Cos(a), .815 * Math.Sin(a));
                DrawScrew(dc, screw, r * .025, a);
            }
            // Curved solid-metal bridges, each flanked by polished screws.
            DrawBridge(dc, At(c, r, -.70, -.17), At(c, r, -.32, -.40), At(c, r, -.16, -.76), r);
            DrawBridge(dc, At(c, r, -.68, .53), At(c, r, -.24, .58), At(c, r, .58, .56), r);
        }

        private static void DrawBridge(DrawingContext dc, Point a, Point b, Point c, double r)
        {
            // The curve starts at a and ends at c with b only as the quadratic control point, so
            // the bridge bends toward b without passing through it.
            var curve = new StreamGeometry();
            using (StreamGeometryContext gc = curve.Open())
            { gc.BeginFigure(a, false, false); gc.QuadraticBezierTo(b, c, true, false); }
            // A wide round-capped gold stroke with a narrower dark stroke over it leaves a gold
            // edge around a dark channel.
            dc.DrawGeometry(null, new Pen(MovementGold(), r * .065)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, curve);
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(31, 39, 51)),
                r * .033), curve);
            DrawScrew(dc, a, r * .024, .7);
            DrawScrew(dc, c, r * .024, -.4);
        }

        private static void DrawScrew(DrawingContext dc, Point c, double r, double angle)
        {
            // The two-colour constructor sets the gradient's angle to 45 degrees.
            var cap = new LinearGradientBrush(Colors.White,
                Color.FromRgb(48, 76, 109), 45);
            dc.DrawEllipse(cap, new Pen(Brushes.Black, .4), c, r, r);
            // The slot is 1.4 times the screw radius long and turned to the given angle.
            var slot = new Vector(Math.Cos(angle) * r * .7, Math.Sin(angle) * r * .7);
            dc.DrawLine(new Pen(Brushes.Black, Math.Max(.5, r * .18)), c - slot, c + slot);
        }

        private static void DrawSpring(DrawingContext dc, Point c, double r,
            double turns, double phase, Pen pen)
        {
            var helix = new StreamGeometry();
            using (StreamGeometryContext gc = helix.Open())
            {
                // 161 points along an Archimedean spiral, so with 5 turns each turn gets 32
                // segments.
                for (int i = 0; i <= 160; i++)
                {
                    double t = i / 160.0;
                    double a = t * turns * Math.PI * 2 + phase;
                    // The radius grows linearly from 0.10 r at the start to the full r at the end.
                    double radius = r * (.10 + .90 * t);
                    Point p = new Point(c.X + radius * Math.Cos(a),
                        c.Y + radius * Math.Sin(a));
                    if (i == 0) gc.BeginFigure(p, false, false); else gc.LineTo(p, true, false);
                }
            }
            dc.DrawGeometry(null, pen, helix);
        }

        private static void DrawRegulator(DrawingContext dc, Point c, double r, double seconds)
        {
            // The fraction of the current second times 8 pi gives four full swings a second; at
            // 0.0625 s into a second it is pi/2 and the balance stands at its full 220 degrees.
            double oscillation = seconds % 1.0 * Math.PI * 8;
            double balanceDeg = Math.Sin(oscillation) * 220.0;
            Brush gold = MovementGold();
            Point balanceJewel = At(c, r, .36, -.40);
            double circle = r * .235;
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 3, 10, 19)),
                new Pen(gold, r * .014), balanceJewel, circle * 1.08, circle * 1.08);
            dc.DrawEllipse(null, new Pen(gold, r * .025), balanceJewel, circle, circle);
            double balance = balanceDeg * Math.PI / 180;
            for (int i = 0; i < 3; i++)
            {
                double a = balance + i * Math.PI * 2 / 3;
                dc.DrawLine(new Pen(gold, r * .016), balanceJewel,
                    At(balanceJewel, circle, Math.Cos(a), Math.Sin(a)));
            }
            // The hairspring gains or loses up to about 0.61 of a turn and its start rotates
            // against the balance, so it visibly winds and unwinds with each swing.
            DrawSpring(dc, balanceJewel, circle * .75, 4.5 + balanceDeg / 360,
                -balanceDeg * Math.PI / 180, new Pen(
                new SolidColorBrush(Color.FromRgb(158, 190, 217)), Math.Max(.4, r * .004)));
            Point pallet = At(c, r, .37, -.025);
            // The escape wheel jumps 12 degrees eight times a second, twice per balance swing;
            // with 15 teeth a pitch is 24 degrees, so each jump advances half a tooth.
            DrawGear(dc, pallet, r * .095, 15, Math.Floor(seconds * 8) * 12 % 360,
                Color.FromRgb(235, 179, 58));
            // Swinging pallet fork with a solid-metal finish.
            Point swing = At(c, r, .36, -.125);
            // The pallet fork rocks up to 13 degrees about its pivot, in phase with the balance.
            dc.PushTransform(new RotateTransform(Math.Sin(oscillation) * 13, swing.X, swing.Y));
            var steel = new Pen(gold, r * .015);
            dc.DrawLine(steel, At(swing, r, 0, -.05), At(swing, r, -.055, .025));
            dc.DrawLine(steel, At(swing, r, 0, -.05), At(swing, r, .055, .025));
            dc.Pop();
            DrawBridge(dc, At(c, r, .14, -.68), balanceJewel, At(c, r, .67, -.20), r);
            // A red jewel is set on each of the three pivots.
            foreach (Point j in new[] { balanceJewel, pallet, swing })
            {
                dc.DrawEllipse(gold, null, j, r * .025, r * .025);
                dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(255, 155, 189),
                    Color.FromRgb(115, 8, 49)), new Pen(Brushes.Black, .35), j, r * .016, r * .016);
            }
            // An almost transparent disc over the whole movement plate gives a faint glassy tint.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(6, 126, 162, 193)),
                null, c, r * .87, r * .87);   // protective crystal
        }
    }
}
