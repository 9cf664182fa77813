/*
 * Draws a network topology graph straight onto its own render surface and maps mouse input back to
 * nodes. Setting Graph runs Rebuild, which shifts node coordinates into a margin-padded local
 * space and puts every edge into one frozen geometry; measure and render then scale that space by
 * Zoom. Clicks and hover use the same cached node positions and divide by Zoom to convert back.
 * Ctrl plus the mouse wheel changes Zoom, which is clamped between 0.2 and 4.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Zenlavia.Discovery;

namespace Zenlavia.App.Views
{
    /// <summary>
    /// Zoomable network-topology surface drawn directly in OnRender. It is exactly its scaled bounds,
    /// so node status reads at a glance without a framework element per node.
    /// </summary>
    public sealed class TopologyCanvas : FrameworkElement
    {
        public static readonly DependencyProperty GraphProperty = DependencyProperty.Register(
            nameof(Graph), typeof(TopologyGraph), typeof(TopologyCanvas),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((TopologyCanvas)d).Rebuild()));

        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(TopologyCanvas),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null, (_, v) => Math.Clamp((double)v, 0.2, 4.0)));

        public static readonly DependencyProperty SelectedDeviceIdProperty = DependencyProperty.Register(
            nameof(SelectedDeviceId), typeof(long?), typeof(TopologyCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Each node is paired with its drawing position in unscaled local space; the array is
        /// empty until a non-empty graph is set.
        /// </summary>
        private (TopologyNode Node, Point At)[] _nodes = [];
        private const double Margin = 70; // room around the diagram for labels
        private Geometry? _edges;
        private double _width, _height;

        public TopologyGraph? Graph { get => (TopologyGraph?)GetValue(GraphProperty); set => SetValue(GraphProperty, value); }
        public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
        public long? SelectedDeviceId { get => (long?)GetValue(SelectedDeviceIdProperty); set => SetValue(SelectedDeviceIdProperty, value); }

        public event EventHandler<TopologyNode>? NodeClicked;

        /// <summary>
        /// For example, nodes with X from 100 to 400 give a width of 300 + 140 = 440, and the node
        /// at X 100 lands at 70, one margin in. An empty or missing graph clears everything, so the
        /// canvas measures 0 by 0.
        /// </summary>
        private void Rebuild()
        {
            var g = Graph;
            if (g is null || g.Nodes.Count == 0)
            {
                _nodes = [];
                _edges = null;
                _width = _height = 0;
                return;
            }
            var minX = g.Nodes.Min(n => n.X);
            var minY = g.Nodes.Min(n => n.Y);
            _width = g.Nodes.Max(n => n.X) - minX + Margin * 2;
            _height = g.Nodes.Max(n => n.Y) - minY + Margin * 2;
            _nodes = [.. g.Nodes.Select(n => (n, new Point(n.X - minX + Margin, n.Y - minY + Margin)))];

            // Node ids must be unique here, because ToDictionary throws on a duplicate key.
            var at = _nodes.ToDictionary(t => t.Node.Id, t => t.At);
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                foreach (var e in g.Edges)
                {
                    // An edge that names a node missing from the graph is skipped rather than
                    // failing.
                    if (!at.TryGetValue(e.FromId, out var a) || !at.TryGetValue(e.ToId, out var b)) continue;
                    ctx.BeginFigure(a, false, false);
                    ctx.LineTo(b, true, false);
                }
            }
            geo.Freeze();
            _edges = geo;
        }

        /// <summary>
        /// The available size is ignored and the full scaled diagram is requested; for example, 440
        /// × 300 at zoom 1.5 becomes 660 × 450.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) =>
            new(_width * Zoom, _height * Zoom);

        /// <summary>
        /// A missing key, or a resource that is not a brush, falls back to the fixed colour.
        /// </summary>
        private Brush Res(string key, Brush fallback) =>
            TryFindResource(key) as Brush ?? fallback;

        /// <summary>
        /// Only Online and Unknown have their own colours; every other status uses the warning
        /// brush.
        /// </summary>
        private Brush StatusBrush(NodeStatus s) => s switch
        {
            NodeStatus.Online => Res("Success", Brushes.SeaGreen),
            NodeStatus.Unknown => Res("Muted", Brushes.Gray),
            _ => Res("Warning", Brushes.DarkOrange),
        };

        private static double NodeSize(TopologyNodeKind k) => k switch
        {
            TopologyNodeKind.Gateway => 30,
            TopologyNodeKind.Subnet => 22,
            _ => 12, // host
        };

        protected override void OnRender(DrawingContext dc)
        {
            var z = Zoom;
            dc.DrawRectangle(Res("Surface", Brushes.White), null, new Rect(0, 0, _width * z, _height * z));
            if (_nodes.Length == 0) return;

            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");
            var textBrush = Res("TextBrush", Brushes.Black);
            var accent = Res("Accent", Brushes.RoyalBlue);
            // Dividing by the zoom cancels the scale transform, so edges stay about one unit thick
            // on screen at any zoom.
            var edge = new Pen(new SolidColorBrush(Color.FromRgb(191, 199, 213)), 1.0 / z);
            edge.Freeze();

            dc.PushTransform(new ScaleTransform(z, z));
            if (_edges is not null) dc.DrawGeometry(null, edge, _edges);

            var selected = SelectedDeviceId;
            var showHostLabels = z >= 1.0; // host labels only once readable
            foreach (var (node, at) in _nodes)
            {
                var s = NodeSize(node.Kind);
                var half = s / 2;
                var rect = new Rect(at.X - half, at.Y - half, s, s);
                var fill = StatusBrush(node.Status);
                // Gateways and subnets get an accent ring; devices get only a fill.
                var ring = node.Kind == TopologyNodeKind.Device ? null : new Pen(accent, 2);
                dc.DrawRoundedRectangle(fill, ring, rect, s / 3, s / 3);

                // Below zoom 1 the selection ring is thicker in graph units: at 0.5 it is 5 units,
                // which scales back to 2.5 on screen. Above zoom 1 it grows with the zoom.
                if (node.Kind == TopologyNodeKind.Device && selected is { } sel && node.DeviceId == sel)
                    dc.DrawRoundedRectangle(null, new Pen(accent, 2.5 / Math.Min(z, 1)), Rect.Inflate(rect, 4, 4), 7, 7);

                // Below zoom 1, host labels are skipped, except for the selected device.
                if (node.Kind == TopologyNodeKind.Device && !showHostLabels &&
                    (selected is not { } s2 || node.DeviceId != s2))
                    continue;

                var ft = new FormattedText(node.Label,
                    System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    typeface, node.Kind == TopologyNodeKind.Device ? 10.5 : 12, textBrush, dpi)
                { MaxTextWidth = 120, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
                if (node.Kind != TopologyNodeKind.Device) ft.SetFontWeight(FontWeights.SemiBold);
                // The label box starts 60 units left of the node and is 120 wide with centred
                // text, so the label sits centred under the node, 2 units below its edge.
                dc.DrawText(ft, new Point(at.X - 60, at.Y + half + 2));
            }
            dc.Pop();
        }

        // hit-testing in graph space so a click works at any zoom
        private (TopologyNode Node, Point At)? HitTest(Point screen)
        {
            var z = Zoom;
            var p = new Point(screen.X / z, screen.Y / z);
            (TopologyNode, Point)? best = null;
            double bestD = double.MaxValue;
            foreach (var t in _nodes)
            {
                var d = (t.At - p).Length;
                // The 5 / z slack is about five screen units at any zoom; a 12-unit host at zoom 2
                // is hit within 6 + 2.5 = 8.5 graph units of its centre. Where hit areas overlap,
                // the nearest centre wins.
                var r = NodeSize(t.Node.Kind) / 2 + 5.0 / z;
                if (d <= r && d < bestD) { best = t; bestD = d; }
            }
            return best;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var hit = HitTest(e.GetPosition(this));
            if (hit is { } h)
            {
                // Only nodes that carry a device id change the selection, but NodeClicked fires
                // for any node that is hit.
                if (h.Node.DeviceId is { } d) SelectedDeviceId = d;
                NodeClicked?.Invoke(this, h.Node);
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hit = HitTest(e.GetPosition(this));
            if (hit is { } h)
            {
                ToolTip = $"{h.Node.Label}\n{h.Node.Kind}, {h.Node.Status}";
                Cursor = Cursors.Hand;
            }
            else
            {
                ToolTip = null;
                Cursor = Cursors.Arrow;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel event stays unhandled, so other handlers still receive it.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Each notch multiplies the zoom by 1.1 or by its inverse, and coercion caps the
                // result, so 3.8 × 1.1 = 4.18 becomes 4.
                Zoom = Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1);
                e.Handled = true;
            }
            base.OnMouseWheel(e);
        }
    }
}
