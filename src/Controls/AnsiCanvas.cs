/*
 * Displays a parsed text-art document by rasterising its cell grid at the font's native size into
 * bitmap tiles of whole rows, then stretching those tiles by the zoom and aspect factors when
 * painting. Layout fixes the viewport, clamps the scroll offset and builds the visible tiles;
 * scrolling does the same through the Offset setter. Render only draws tiles already in the cache,
 * posts a build for any that are missing, and otherwise frees tiles far from the view. Document,
 * font and ice-colour changes empty the cache, while zoom and aspect changes only re-stretch
 * existing tiles. Keys, the wheel and the hosting ScrollViewer all move the view through the
 * clamped Offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using NfoViewer.Ansi;
 
namespace NfoViewer.Controls;
 
/// <summary>
/// Renders an <see cref="AnsiDocument"/> with the real ANSI fonts, a dark matte and ice colours.
/// The grid is rasterised at native size into cached tiles of whole cell rows; scrolling, zooming
/// and blink changes afterwards blit those cached images, which keeps huge previews cheap.
///
/// Inside a ScrollViewer it scrolls logically through <see cref="ILogicalScrollable"/>, reporting
/// the zoomed content size as its extent.
/// </summary>
public sealed class AnsiCanvas : Control, ILogicalScrollable
{
    /// <summary>Vertical stretch applied when aspect correction is on, so the ANSI art keeps its authored shape.</summary>
    public const double LegacyAspectFactor = 1.35;

    // Zoom levels used by StepZoom; any zoom is clamped to this range.
    public static readonly double[] ZoomStops =
    {
        0.25,
        0.33,
        0.5,
        0.67,
        0.75,
        1,
        1.25,
        1.5,
        1.75,
        2,
        2.5,
        3,
        4,
        5,
        6,
        8
    };
    public static readonly StyledProperty<AnsiDocument?> DocumentProperty =
        AvaloniaProperty.Register<AnsiCanvas, AnsiDocument?>(nameof(Document));

    /// <summary>
    /// Coerced by CoerceZoom, so the stored value always lies between the first and last zoom stop.
    /// </summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<AnsiCanvas, double>(nameof(Zoom), 1.0, coerce: CoerceZoom);

    public static readonly StyledProperty<CharacterFont> CellFontProperty =
        AvaloniaProperty.Register<AnsiCanvas, CharacterFont>(nameof(CellFont), CharacterFont.Default);

    public static readonly StyledProperty<bool> IceColorsProperty =
        AvaloniaProperty.Register<AnsiCanvas, bool>(nameof(IceColors), true);

    public static readonly StyledProperty<bool> AspectCorrectionProperty =
        AvaloniaProperty.Register<AnsiCanvas, bool>(nameof(AspectCorrection));

    /// <summary>
    /// The blink phase can be part of the tile cache key, so toggling it selects a different cached
    /// tile rather than redrawing the old one.
    /// </summary>
    public static readonly StyledProperty<bool> BlinkPhaseOnProperty =
        AvaloniaProperty.Register<AnsiCanvas, bool>(nameof(BlinkPhaseOn), true);

    public static readonly StyledProperty<IBrush> MatteBrushProperty =
        AvaloniaProperty.Register<AnsiCanvas, IBrush>(nameof(MatteBrush), Brushes.Black);

    public AnsiCanvas()
    {
        // Focusable so that OnKeyDown receives the arrow, page, Home and End keys; clipping stops
        // stretched tiles from painting outside the bounds.
        Focusable = true;
        ClipToBounds = true;
    }

    public bool CanHorizontallyScroll { get; set; } = true;

    public bool CanVerticallyScroll { get; set; } = true;

    public AnsiDocument? Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public CharacterFont CellFont
    {
        get => GetValue(CellFontProperty);
        set => SetValue(CellFontProperty, value);
    }

    public bool IceColors
    {
        get => GetValue(IceColorsProperty);
        set => SetValue(IceColorsProperty, value);
    }

    public bool AspectCorrection
    {
        get => GetValue(AspectCorrectionProperty);
        set => SetValue(AspectCorrectionProperty, value);
    }

    /// <summary>Only meaningful when ice colours are off; otherwise blinking cells stay lit.</summary>
    public bool BlinkPhaseOn
    {
        get => GetValue(BlinkPhaseOnProperty);
        set => SetValue(BlinkPhaseOnProperty, value);
    }

    public IBrush MatteBrush
    {
        get => GetValue(MatteBrushProperty);
        set => SetValue(MatteBrushProperty, value);
    }

    /// <summary>
    /// Non-finite input such as NaN or infinity becomes 1.0; anything else is clamped, so 10
    /// becomes 8 and 0.1 becomes 0.25.
    /// </summary>
    private static double CoerceZoom(AvaloniaObject _, double value) =>
        double.IsFinite(value) ? Math.Clamp(value, ZoomStops[0], ZoomStops[^1]) : 1.0;

    private int NativeCellWidth => CellFont.CellWidth;

    private int NativeCellHeight => CellFont.CellHeight;

    private double ScaleX => Zoom;

    // Vertical scale includes the legacy pixel-aspect factor when aspect correction is on.
    private double ScaleY => Zoom * (AspectCorrection ? LegacyAspectFactor : 1.0);

    public Size DisplayCellSize => new(NativeCellWidth * ScaleX, NativeCellHeight * ScaleY);

    /// <summary>
    /// Unzoomed pixel size of the whole grid; with no document it is empty, which makes every
    /// derived size zero.
    /// </summary>
    private Size NativeContentSize =>
        Document is { } doc ? new Size(doc.Columns * NativeCellWidth, doc.Rows * NativeCellHeight) : default;

    private Size ContentSize
    {
        get
        {
            var size = NativeContentSize;
            return new Size(size.Width * ScaleX, size.Height * ScaleY);
        }
    }

    /// <summary>
    /// Returns the zoom at which the native grid width fills the viewport, clamped to the stop
    /// range. For example, 80 columns of 8-pixel cells are 640 wide, so a 1280-wide viewport gives
    /// 2.0. With no document the width is zero and 1.0 comes back.
    /// </summary>
    public double ZoomToFitWidth(double viewportWidth)
    {
        var width = NativeContentSize.Width;
        return width > 0
            ? Math.Clamp(viewportWidth / width, ZoomStops[0], ZoomStops[^1])
            : 1.0;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Tile bitmaps bake in the document, the font glyphs and the ice-colour choice, so any of
        // these invalidates every cached tile; a new document also scrolls back to the top-left.
        if (change.Property == DocumentProperty || change.Property == CellFontProperty || change.Property == IceColorsProperty)
        {
            DiscardTiles();
            if (change.Property == DocumentProperty) _offset = default;
            InvalidateMeasure();
            InvalidateVisual();
            RaiseScrollInvalidated(EventArgs.Empty);
        }
        else if (change.Property == ZoomProperty || change.Property == AspectCorrectionProperty)
        {
            // Tiles are stored at native size, so zoom and aspect only change how they are
            // stretched: the cache survives and only layout and scroll metrics are refreshed.
            InvalidateMeasure();
            InvalidateVisual();
            RaiseScrollInvalidated(EventArgs.Empty);
        }
        else if (change.Property == BlinkPhaseOnProperty || change.Property == MatteBrushProperty)
        {
            // Only a repaint is needed: a new blink phase can change the tile key, so Render finds
            // the tile missing and queues its build.
            InvalidateVisual();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under an unbounded constraint, such as inside a ScrollViewer, the control asks for its
        // full zoomed content size; otherwise it takes all the space offered.
        var content = ContentSize;
        return new Size(
            double.IsInfinity(availableSize.Width) ? content.Width : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? content.Height : availableSize.Height);
    }

    // ---------------------------------------------------------------------
    // ILogicalScrollable. The ScrollViewer drives this control through
    // Offset/Extent/Viewport and ScrollInvalidated.
    // ---------------------------------------------------------------------

    private Size _extent;
    /// <summary>
    /// Viewport and extent are refreshed only in ArrangeOverride, while the offset is always kept
    /// clamped by CoerceOffset.
    /// </summary>
    private Size _viewport;
    private Vector _offset;

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Order matters here: CoerceOffset reads the new viewport, and tile building reads the
        // clamped offset. Shrinking content or growing the window therefore pulls the offset back
        // before any tile is picked.
        _viewport = finalSize;
        _extent = ContentSize;
        _offset = CoerceOffset(_offset);
        BuildVisibleTiles();
        // Tells the ScrollViewer to re-read Extent, Viewport and Offset after they may have
        // changed.
        RaiseScrollInvalidated(EventArgs.Empty);
        return finalSize;
    }

    public Size Extent => _extent;

    public Size Viewport => _viewport;

    public Vector Offset
    {
        get => _offset;
        set
        {
            // Assignments that clamp to the current offset are ignored, so repeated scrolling past
            // an edge does no tile work and no repaint.
            var clamped = CoerceOffset(value);
            if (clamped == _offset) return;
            _offset = clamped;
            // Tiles are built during the scroll itself, so the following Render usually finds them
            // already cached.
            BuildVisibleTiles();
            InvalidateVisual();
            // Keeps a hosting ScrollViewer's scroll bars and stored offset in step with key scrolling.
            RaiseScrollInvalidated(EventArgs.Empty);
        }
    }

    public bool IsLogicalScrollEnabled => true;

    // One display cell per step, never less than one pixel.
    public Size ScrollSize
    {
        get
        {
            var cell = DisplayCellSize;
            // The one-pixel floor keeps a step non-zero even when the cell size works out to zero.
            return new Size(Math.Max(1, cell.Width), Math.Max(1, cell.Height));
        }
    }

    public Size PageScrollSize
    {
        get
        {
            var cell = DisplayCellSize;
            // A vertical page is the viewport height less one cell row, so one row stays visible
            // across a PageDown; it never drops below one cell, even in a tiny viewport. For
            // example, a 600-high viewport with 16-high display cells pages by 584.
            return new Size(Math.Max(cell.Width, _viewport.Width), Math.Max(cell.Height, _viewport.Height - cell.Height));
        }
    }

    public event EventHandler? ScrollInvalidated;

    // No focusable content of our own: never ask the tree to move focus.
    public bool BringIntoView(Control target, Rect targetRect) => false;

    public Control? GetControlInDirection(NavigationDirection direction, Control? from) => null;

    public void RaiseScrollInvalidated(EventArgs e) => ScrollInvalidated?.Invoke(this, e);

    /// <summary>
    /// Clamps each axis to the range from 0 to content minus viewport; when the content is smaller
    /// than the viewport the upper bound is 0 and that axis cannot scroll. It reads the live
    /// ContentSize rather than the stored extent, so it already reflects a zoom set moments
    /// earlier.
    /// </summary>
    private Vector CoerceOffset(Vector value)
    {
        var content = ContentSize;
        return new Vector(
            Math.Clamp(value.X, 0, Math.Max(0, content.Width - _viewport.Width)),
            Math.Clamp(value.Y, 0, Math.Max(0, content.Height - _viewport.Height)));
    }

    /// <summary>Steps to the neighbouring stop, keeping <paramref name="anchor"/> (or the centre) fixed.</summary>
    public void StepZoom(int direction, Point? anchor = null)
    {
        var current = Zoom;
        // The nearest stop may differ from the current value. At zoom 1.1 the nearest stop is 1.0,
        // so stepping up goes to 1.25, while stepping down lands on 1.0 itself because 1.0 is not
        // at or above 1.1.
        var index = NearestStop(current);

        // Step relative to the actual zoom so a value set from outside the stop list nudges smoothly.
        if (direction > 0 && ZoomStops[index] <= current + 1e-6)
        {
            index = Math.Min(index + 1, ZoomStops.Length - 1);
        }
        else if (direction < 0 && ZoomStops[index] >= current - 1e-6)
        {
            index = Math.Max(index - 1, 0);
        }

        // A direction of 0, or a step past either end of the list, keeps the index, which snaps
        // the zoom to that stop.
        SetZoom(ZoomStops[index], anchor);
    }

    /// <summary>Zooms to an absolute value, keeping <paramref name="anchor"/> fixed on screen.</summary>
    public void SetZoom(double zoom, Point? anchor = null)
    {
        // Without an anchor, the viewport centre stays fixed.
        var point = anchor ?? new Point(_viewport.Width / 2, _viewport.Height / 2);
        var origin = ContentOrigin();

        // Remember the unscaled content position under the anchor before the zoom changes.
        double contentX = ScaleX > 0 ? (point.X - origin.X) / ScaleX : 0;
        double contentY = ScaleY > 0 ? (point.Y - origin.Y) / ScaleY : 0;

        // Setting Zoom goes through CoerceZoom, so the offset below is computed from the clamped
        // value read back from Zoom.
        Zoom = zoom;

        // Offset is in the *zoomed* coordinate space, and the vertical content scale includes the
        // legacy pixel-aspect factor. Restore the same content position under the anchor.
        double aspectY = AspectCorrection ? LegacyAspectFactor : 1;
        // Example: going from zoom 1 to 2 with the anchor at x 100 and a horizontal offset of 50
        // gives content position 150, so the new offset is 150 × 2 − 100 = 200 and the same
        // content point stays under the pointer. The Offset setter then clamps the result to the
        // new content size.
        Offset = new Vector(contentX * Zoom - point.X, contentY * Zoom * aspectY - point.Y);

        // Layout is invalidated so that ArrangeOverride refreshes the stored extent, and the
        // ScrollViewer then picks up the new offset.
        InvalidateMeasure();
        RaiseScrollInvalidated(EventArgs.Empty);
    }

    /// <summary>
    /// A linear scan where only a strictly smaller distance replaces the best, so a tie keeps the
    /// lower stop.
    /// </summary>
    private static int NearestStop(double zoom)
    {
        var best = 0;
        for (var i = 1; i < ZoomStops.Length; i++)
        {
            if (Math.Abs(ZoomStops[i] - zoom) < Math.Abs(ZoomStops[best] - zoom))
            {
                best = i;
            }
        }

        return best;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Ctrl chords are not treated as scrolling and go straight to the base handler.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            base.OnKeyDown(e);
            return;
        }

        // Arrows move one display cell and PageUp, PageDown and Space move one page vertically;
        // every result passes through the clamping Offset setter.
        var step = ScrollSize;
        var page = PageScrollSize;
        var delta = e.Key switch
        {
            Key.Up => new Vector(0, -step.Height),
            Key.Down => new Vector(0, step.Height),
            Key.Left => new Vector(-step.Width, 0),
            Key.Right => new Vector(step.Width, 0),
            Key.PageUp => new Vector(0, -page.Height),
            Key.PageDown or Key.Space => new Vector(0, page.Height),
            _ => default
        };

        if (delta != default)
        {
            Offset += delta;
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Home:
                Offset = default;
                e.Handled = true;
                break;
            case Key.End:
                // The oversized Y is clamped by CoerceOffset to the last scroll position, and the
                // horizontal position is kept.
                Offset = new Vector(_offset.X, double.MaxValue);
                e.Handled = true;
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Delta.Y != 0)
        {
            // The sign of the wheel delta picks the zoom direction, and the pointer position
            // becomes the anchor so the art under the cursor stays put.
            StepZoom(Math.Sign(e.Delta.Y), e.GetPosition(this));
            e.Handled = true;
            return;
        }

        base.OnPointerWheelChanged(e);
    }

    private Point ContentOrigin()
    {
        var content = ContentSize;
        // Narrower content is centred horizontally and shorter content sits at the top; otherwise
        // the negated offset shifts the content left or up. For example, 640-wide content in a
        // 1000-wide viewport starts at x 180.
        double x = content.Width < _viewport.Width ? (_viewport.Width - content.Width) / 2 : -_offset.X;
        double y = content.Height < _viewport.Height ? 0 : -_offset.Y;
        return new Point(x, y);
    }

    public override void Render(DrawingContext context)
    {
        // The matte fills the whole bounds first, so it shows in the centring margins and below
        // short content.
        context.FillRectangle(MatteBrush, new Rect(Bounds.Size));

        var doc = Document;
        if (doc is null || doc.Rows <= 0)
        {
            return;
        }

        // The cell height may have changed with the font, so the tile row count is rechecked
        // before any tile index is computed.
        EnsureTileGeometry();

        var origin = ContentOrigin();
        var cellH = NativeCellHeight * ScaleY;
        var tileH = _tileRows * cellH;
        var width = ContentSize.Width;

        // Visible tile range from the scrolled position: with 64-row tiles of 16-pixel cells at
        // scale 1 (1024 high), an origin of −2500 and an 800-high viewport give tiles 2 through 3.
        var firstTile = Math.Max(0, (int)Math.Floor(-origin.Y / tileH));
        var lastTile = Math.Min(TileCount(doc) - 1, (int)Math.Floor((-origin.Y + _viewport.Height) / tileH));

        // With ice colours on this is always true, so the blink phase drops out of the key;
        // BuildVisibleTiles computes it the same way so that both produce matching keys.
        var blinkOn = IceColors || BlinkPhaseOn;
        var missing = false;
        // Sharp edges: tiles are stretched without interpolation and drawn with aliased geometry.
        using var appearance = context.PushRenderOptions(new RenderOptions
        {
            BitmapInterpolationMode = BitmapInterpolationMode.None,
            EdgeMode = EdgeMode.Aliased
        });
        for (var tile = firstTile; tile <= lastTile; tile++)
        {
            // Missing tiles are skipped here rather than rasterised, which leaves matte in their
            // place for one frame.
            if (!_tiles.TryGetValue(TileKey(doc, tile, blinkOn), out var bitmap))
            {
                missing = true;
                continue;
            }

            var rows = TileRowCount(doc, tile);
            // Each tile sits at its own multiple of the tile height; the last tile may hold fewer rows.
            var bounds = new Rect(origin.X, origin.Y + tile * tileH, width, rows * cellH);
            // The tile was rasterised at native cell size; stretching it here gives the display cell size.
            context.DrawImage(bitmap, new Rect(bitmap.Size), bounds);
        }

        // Eviction waits for a pass in which every visible tile was present, so tiles are never
        // discarded while a build is pending.
        if (missing)
        {
            QueueTileBuild();
        }
        else
        {
            EvictDistantTiles(firstTile, lastTile);
        }
    }

    /// <summary>
    /// True while a build is posted to the dispatcher but has not yet run.
    /// </summary>
    private bool _tileRebuildQueued;

    /// <summary>Schedules building of the missing visible tiles outside the render pass.</summary>
    // Render only blits what already exists, then asks for another frame when tiles are actually
    // missing; the next pass paints normally.
    private void QueueTileBuild()
    {
        // This guard means many Render passes in a row post at most one build.
        if (_tileRebuildQueued)
        {
            return;
        }

        _tileRebuildQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before building, so a later Render can queue again if the view moves on.
            _tileRebuildQueued = false;
            // Repaints only when a tile was actually added.
            if (BuildVisibleTiles())
            {
                InvalidateVisual();
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Uses the same visible range and keys as Render, with the native cell height times ScaleY as
    /// the row height, and rasterises every visible tile not yet cached. Returns whether anything
    /// was built, which callers use to decide on a repaint.
    /// </summary>
    private bool BuildVisibleTiles()
    {
        var doc = Document;
        if (doc is null || doc.Rows <= 0)
        {
            return false;
        }

        EnsureTileGeometry();
        var origin = ContentOrigin();
        var tileHeight = _tileRows * NativeCellHeight * ScaleY;
        var firstTile = Math.Max(0, (int)Math.Floor(-origin.Y / tileHeight));
        var lastTile = Math.Min(TileCount(doc) - 1, (int)Math.Floor((-origin.Y + _viewport.Height) / tileHeight));
        bool blinkOn = IceColors || BlinkPhaseOn;
        bool built = false;
        for (var tile = firstTile; tile <= lastTile; tile++)
        {
            long key = TileKey(doc, tile, blinkOn);
            if (!_tiles.ContainsKey(key))
            {
                _tiles[key] = RasteriseTile(doc, tile, blinkOn);
                built = true;
            }
        }
        return built;
    }

    /// <summary>
    /// Keeps each tile bitmap well under GPU texture limits. Tiles are whole cell rows.
    /// </summary>
    private const int MaxTilePixelHeight = 1024;
    /// <summary>
    /// The number of tiles beyond each end of the visible range that eviction keeps.
    /// </summary>
    private const int TileRetentionMargin = 1;
    /// <summary>
    /// Tile bitmaps keyed by TileKey; the cache owns them and disposes them on eviction or discard.
    /// </summary>
    private readonly Dictionary<long, RenderTargetBitmap> _tiles = new();
    /// <summary>
    /// Brushes per packed colour value, shared by all tiles.
    /// </summary>
    private readonly Dictionary<uint, IBrush> _brushes = new();
    /// <summary>
    /// Reused between glyph runs instead of allocating new lists for each run; copied to arrays
    /// before each GlyphRun.
    /// </summary>
    private readonly List<GlyphInfo> _runGlyphs = new();
    private readonly List<char> _runChars = new();
    private int _tileRows = 1;

    /// <summary>
    /// Picks how many whole cell rows fit into one tile; when that changes, the cached tiles are discarded.
    /// </summary>
    private void EnsureTileGeometry()
    {
        // Whole rows per tile under the pixel limit: 16-pixel cells give 1024 / 16 = 64 rows per
        // tile, and a cell taller than the limit still gets one row.
        var rows = Math.Max(1, MaxTilePixelHeight / Math.Max(1, NativeCellHeight));
        if (rows == _tileRows)
        {
            return;
        }

        // Cached tiles were cut at the old row count, so their indices no longer match and all of
        // them are dropped.
        DiscardTiles();
        _tileRows = rows;
    }

    /// <summary>
    /// Ceiling division: 100 rows in 64-row tiles make 2 tiles, and TileRowCount gives the second
    /// one 36 rows.
    /// </summary>
    private int TileCount(AnsiDocument doc) => (doc.Rows + _tileRows - 1) / _tileRows;

    private int TileRowCount(AnsiDocument doc, int tile) => Math.Min(_tileRows, doc.Rows - tile * _tileRows);

    /// <summary>Cache key: the tile index plus, for blinking cells without ice colours, the blink phase.</summary>
    private long TileKey(AnsiDocument doc, int tile, bool blinkOn)
    {
        // The low bit is 1 only for the hidden blink phase of a document that has blinking cells
        // with ice colours off; in every other case both phases render identically and share one
        // bitmap. For example, tile 3 gives key 6, or 7 in the hidden phase.
        int phaseBit = IceColors || !doc.HasBlinkingCells || blinkOn ? 0 : 1;
        return ((long)tile << 1) | (uint)phaseBit;
    }

    /// <summary>
    /// Runs only when the cache holds more than twice the visible tile count plus four (for
    /// example, more than 8 tiles with 2 visible). It then disposes every tile outside the visible
    /// range widened by TileRetentionMargin, whatever its blink phase.
    /// </summary>
    private void EvictDistantTiles(int firstVisible, int lastVisible)
    {
        // Blink phase is part of the key. Keep the viewport plus one margin, but discard the rest
        // each pass; otherwise scrolling through a long document would keep every tile.
        if (_tiles.Count <= (lastVisible - firstVisible + 1) * 2 + 4)
        {
            return;
        }

        var retained = new List<long>();
        foreach (var key in _tiles.Keys)
        {
            // Shifting away the phase bit recovers the tile index.
            var tile = (int)(key >> 1);
            if (tile >= firstVisible - TileRetentionMargin && tile <= lastVisible + TileRetentionMargin)
            {
                retained.Add(key);
            }
        }
        // Keys to evict are copied into a list first, because the dictionary cannot change while
        // it is being enumerated.
        var evicted = _tiles.Keys.Except(retained).ToList();

        foreach (var key in evicted)
        {
            _tiles[key].Dispose();
            _tiles.Remove(key);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Bitmaps are unmanaged surfaces; nothing else guarantees their release.
        DiscardTiles();
    }

    /// <summary>
    /// Disposes every cached bitmap and empties the cache; the next layout or Render rebuilds
    /// whatever is visible.
    /// </summary>
    private void DiscardTiles()
    {
        foreach (var bitmap in _tiles.Values)
        {
            bitmap.Dispose();
        }

        _tiles.Clear();
    }

    private RenderTargetBitmap RasteriseTile(AnsiDocument doc, int tile, bool blinkOn)
    {
        // Tiles are rasterised at the font's native cell size; Render scales them to the display.
        int cellW = NativeCellWidth;
        int cellH = NativeCellHeight;
        int rows = TileRowCount(doc, tile);
        int firstRow = tile * _tileRows;

        // At 96 DPI one device pixel equals one layout unit, so the bitmap is exactly columns ×
        // cell width by rows × cell height pixels.
        var bitmap = new RenderTargetBitmap(new PixelSize(doc.Columns * cellW, rows * cellH), new Vector(96, 96));
        // Passing true clears the new surface before drawing.
        using var context = bitmap.CreateDrawingContext(true);
        // Glyph dots map 1:1 onto whole pixels, so there is nothing to smooth.
        using var appearance = context.PushRenderOptions(new RenderOptions { EdgeMode = EdgeMode.Aliased });

        for (var dy = 0; dy < rows; dy++)
        {
            var row = doc.Screen[firstRow + dy];
            double y = dy * (double)cellH;
            // Backgrounds are drawn first in each row, so glyphs and underlines paint over them.
            DrawBackgrounds(context, row, y, cellW, cellH);
            DrawGlyphs(context, row, y, cellW, cellH, blinkOn);
        }

        return bitmap;
    }

    private void DrawBackgrounds(DrawingContext context, Cell[] row, double y, int cellW, int cellH)
    {
        bool ice = IceColors;

        // Merging runs keeps draw calls proportional to colour changes rather than cell count.
        int x = 0;
        while (x < row.Length)
        {
            // Each run extends while cells share the same effective background, so a row of 80
            // cells in three colour blocks costs three fills.
            var background = row[x].EffectiveBg(ice);
            int start = x;
            while (x < row.Length && row[x].EffectiveBg(ice) == background)
            {
                x++;
            }

            context.FillRectangle(BrushFor(background), new Rect(start * (double)cellW, y, (x - start) * (double)cellW, cellH));
        }
    }

    private void DrawGlyphs(DrawingContext context, Cell[] row, double y, int cellW, int cellH, bool blinkOn)
    {
        var font = CellFont;
        bool ice = IceColors;

        int x = 0;
        while (x < row.Length)
        {
            // Cells without visible ink end any run and are skipped, so spaces split a line into
            // separate glyph runs.
            if (!TryGetInk(row[x], ice, blinkOn, out uint ink))
            {
                x++;
                continue;
            }

            _runGlyphs.Clear();
            _runChars.Clear();

            int start = x;
            // A run continues while cells keep the same ink colour. Cluster offsets are relative
            // to the run start, and every glyph advances exactly one cell width, which keeps the
            // grid monospaced.
            while (x < row.Length && TryGetInk(row[x], ice, blinkOn, out uint nextInk) && nextInk == ink)
            {
                ushort code = row[x].Ch;
                _runChars.Add((char)code);
                _runGlyphs.Add(new GlyphInfo(font.GlyphFor(code), x - start, cellW));
                x++;
            }

            // The run is placed at its first cell's left edge, on the font's baseline within the
            // row.
            using var run = new GlyphRun(font.Glyphs, font.FontSize, _runChars.ToArray(), _runGlyphs.ToArray(), new Point(start * (double)cellW, y + font.Baseline));
            context.DrawGlyphRun(BrushFor(ink), run);
        }

        DrawUnderlines(context, row, y, cellW, cellH, ice, blinkOn);
    }

    /// <summary>Underlines are drawn as rules so they join into one stroke across the row.</summary>
    private void DrawUnderlines(DrawingContext context, Cell[] row, double y, int cellW, int cellH, bool ice, bool blinkOn)
    {
        // Thickness scales with cell height: 16-pixel cells get 1 pixel and 32-pixel cells get 2,
        // never less than one.
        int thickness = Math.Max(1, cellH / 16);
        for (var x = 0; x < row.Length; x++)
        {
            var cell = row[x];
            // Skips cells without underline and blinking cells in their hidden phase; unlike
            // glyphs, spaces still get underlined in their foreground colour.
            if ((cell.Flags & CellFlags.Underline) == 0 || (!ice && !blinkOn && (cell.Flags & CellFlags.Blink) != 0))
            {
                continue;
            }

            context.FillRectangle(BrushFor(cell.Fg), new Rect(x * (double)cellW, y + cellH - thickness, cellW, thickness));
        }
    }

    private static bool TryGetInk(Cell cell, bool ice, bool blinkOn, out uint colour)
    {
        colour = cell.Fg;

        // Character codes 0 and 32 draw nothing, so they never start or extend a run.
        if (cell.Ch == 0 || cell.Ch == 32) return false;
        if (!ice && !blinkOn && (cell.Flags & CellFlags.Blink) != 0) return false;

        // Ink equal to the effective background would be invisible, so such cells are treated as
        // blank.
        return cell.Fg != cell.EffectiveBg(ice);
    }

    /// <summary>
    /// Each colour's brush is created once; Color.FromUInt32 reads the value as packed ARGB.
    /// </summary>
    private IBrush BrushFor(uint colour)
    {
        if (!_brushes.TryGetValue(colour, out var brush))
        {
            brush = new ImmutableSolidColorBrush(Color.FromUInt32(colour));
            _brushes[colour] = brush;
        }

        return brush;
    }
}
