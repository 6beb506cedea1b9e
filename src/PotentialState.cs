/*
 * Estimates a chart's fractional difficulty value from a JSON model and draws a scrollable
 * five-column grid of ranked plays as textured cards inside the game's own UI widgets.
 * DortaNoModel parses the model bytes once, and Predict turns a difficulty flag, an integer level
 * and named features into a decimal snapped by Quantize. NativePotentialPage owns the widgets, a
 * pool of BrowserCard instances and the scroll offset. SetPlays swaps the play list and returns to
 * the top, and Render re-lays out on size changes, refreshes labels and places only the cards in
 * view. NativeScoreLine is a separate one-label row that hides itself when given empty text.
 */
using System.Linq;

namespace InFalsusMod.Potential;

internal sealed class DortaNoModel
{
    /// <summary>
    /// Holds one entry per difficulty key, each with a structure part and optionally an ensemble
    /// part.
    /// </summary>
    private readonly System.Text.Json.JsonElement models;

    internal DortaNoModel( byte[] bytes )
    {
        using var document = System.Text.Json.JsonDocument.Parse( bytes );
        // Only schema 1 with version dortano-v6 is accepted; anything else is rejected before any
        // model is read.
        if( document.RootElement.GetProperty( "schema_version" ).GetInt32() != 1 || document.RootElement.GetProperty( "version" ).GetString() != "dortano-v6" )
        {
            throw new System.IO.InvalidDataException( "星河酱模型版本不受支持。" );
        }

        // Cloned because the JsonDocument is disposed when the constructor returns, and elements
        // not cloned would stop being readable then.
        models = document.RootElement.GetProperty( "models" ).Clone();
    }

    /// <summary>
    /// Computes a base estimate from the structure part. When an ensemble exists and the level is
    /// inside its range, that estimate is replaced by the mean of a linear and a kernel estimate.
    /// Both paths end in Quantize. A feature name missing from the dictionary, or a missing JSON
    /// property, surfaces as a KeyNotFoundException.
    /// </summary>
    internal decimal Predict( byte difficulty, int level, System.Collections.Generic.IReadOnlyDictionary<string, double> features )
    {
        // Difficulty must be exactly one of these bit values. Zero, combined flags such as 3, and
        // any other value are rejected.
        string key = difficulty switch { 1 => "MIN", 2 => "EVO", 4 => "ULT", 8 => "FBD", _ => throw new System.IO.InvalidDataException( "未知谱面难度。" ) };
        var model = models.GetProperty( key );
        // Guards against a model entry stored under the wrong key.
        if( model.GetProperty( "difficulty" ).GetString() != key ) throw new System.IO.InvalidDataException( "模型难度归属不一致。" );
        var structure = model.GetProperty( "structure" );
        double legacy = structure.GetProperty( "intercept" ).GetDouble() + Dot( Features( structure, features ), Array( structure, "weights" ) );
        string text = level.ToString( System.Globalization.CultureInfo.InvariantCulture );
        // Centers and means are keyed by the level as an invariant string, so level 12 looks up
        // "12". A missing center falls back to legacy, which makes the beta term zero. A missing
        // mean defaults to 0.45.
        double center = structure.GetProperty( "centers" ).TryGetProperty( text, out var c ) ? c.GetDouble() : legacy;
        double mean = structure.GetProperty( "means" ).TryGetProperty( text, out var m ) ? m.GetDouble() : 0.45;
        // Example: level 10, mean 0.4, beta 0.5, legacy 3.2, center 3.0 gives 10 + 0.4 + 0.5 × 0.2
        // = 10.5.
        double estimate = level + mean + structure.GetProperty( "beta" ).GetDouble() * ( legacy - center );
        // Both level bounds are inclusive.
        if( model.TryGetProperty( "ensemble", out var ensemble ) && level >= ensemble.GetProperty( "minimum_level" ).GetInt32() && level <= ensemble.GetProperty( "maximum_level" ).GetInt32() )
        {
            var linearFeatures = Features( ensemble, features );
            var linear = ensemble.GetProperty( "linear" );
            double[] normalized = Normalize( linearFeatures, linear, false );
            // The input is [1, level, normalized features…], so the linear weights need two more
            // entries than there are columns. The result is clamped to 0..0.9.
            double linearDelta = System.Math.Clamp( Dot( [ 1, level, .. normalized ], Array( linear, "weights" ) ), 0, .9 );
            var kernel = ensemble.GetProperty( "kernel" );
            // The kernel normalizes the features with the raw level appended, so its mean and
            // scale arrays need one more entry than there are columns. Values are clipped to ±5
            // scale units.
            normalized = Normalize( linearFeatures.Append( level ).ToArray(), kernel, true );
            var kernelCenters = kernel.GetProperty( "centers" );
            var kernelWeights = Array( kernel, "weights" );
            if( kernelCenters.GetArrayLength() != kernelWeights.Length ) throw new System.IO.InvalidDataException( "核模型维度不一致。" );
            // Starts from target_mean and adds weight × exp(-gamma × mean squared distance) per
            // center. Example: gamma 2 with a squared distance of 0.5 over 4 dimensions adds
            // exp(-0.25) ≈ 0.7788 times that weight.
            double kernelDelta = kernel.GetProperty( "target_mean" ).GetDouble();
            double gamma = kernel.GetProperty( "gamma" ).GetDouble();
            for( int i = 0; i < kernelWeights.Length; i++ )
            {
                var centerVector = kernelCenters[ i ];
                if( centerVector.GetArrayLength() != normalized.Length ) throw new System.IO.InvalidDataException( "核中心维度不一致。" );
                double distance = 0;
                for( int j = 0; j < normalized.Length; j++ ) distance += System.Math.Pow( normalized[ j ] - centerVector[ j ].GetDouble(), 2 );
                kernelDelta += System.Math.Exp( -gamma * distance / normalized.Length ) * kernelWeights[ i ];
            }
            // Averaging two deltas that are each clamped to 0..0.9 keeps the estimate within
            // level..level+0.9. For example, linear 0.6 and kernel 0.4 give level + 0.5.
            estimate = level + .5 * ( linearDelta + System.Math.Clamp( kernelDelta, 0, .9 ) );
        }
        return Quantize( level, estimate );
    }

    /// <summary>
    /// Clamps the estimate into [level, level + 0.9], then returns the nearest allowed step. Below
    /// level 7 only .0 and .5 are allowed, levels 7 and 8 also allow .8, and level 9 and above
    /// allow every tenth. Distances are rounded to 12 places so floating noise still produces ties,
    /// and ties go to the higher value. Example: level 5 with estimate 5.25 is 0.25 from both 5.0
    /// and 5.5, so it returns 5.5. Example: 5.9 clamps to 5.9 and returns 5.5.
    /// </summary>
    internal static decimal Quantize( int level, double estimate )
    {
        // Negative levels and NaN or infinite estimates are rejected before clamping, because
        // Clamp would pass NaN through.
        if( level < 0 || !double.IsFinite( estimate ) ) throw new System.IO.InvalidDataException( "官方等级或定数估计无效。" );
        double bounded = System.Math.Clamp( estimate, level, level + 0.9 );
        return
            System.Linq.Enumerable.Select(
                level < 7 ? [ 0, 5 ] : level < 9 ? [ 0, 5, 8 ] : System.Linq.Enumerable.Range( 0, 10 ).ToArray(),
                offset => level + offset / 10m )
            .OrderBy( value => System.Math.Round( System.Math.Abs( (double)value - bounded ), 12 ) )
            .ThenByDescending( value => value )
            .First();
    }

    /// <summary>
    /// Reads the features in the model's column order and returns log(1 + raw) scaled by raw / ((1
    /// + raw) - 1). The scaling compensates for rounding when 1 is added. When raw is too small to
    /// change 1 + raw, raw itself is returned, since log(1 + raw) ≈ raw there. Example: raw 3 gives
    /// ln 4 × 3 / 3 ≈ 1.386.
    /// </summary>
    private static double[] Features( System.Text.Json.JsonElement model, System.Collections.Generic.IReadOnlyDictionary<string, double> features ) =>
        model.GetProperty( "columns" ).EnumerateArray().Select(
                column =>
                {
                    double raw = features[ column.GetString() ];
                    if( !double.IsFinite( raw ) || raw < 0 ) throw new System.IO.InvalidDataException( "定数特征必须为有限非负数。" );
                    double x = 1 + raw;
                    return x == 1 ? raw : System.Math.Log( x ) * ( raw / ( x - 1 ) );
                }
            )
        .ToArray();

    /// <summary>
    /// Reads a named JSON array of numbers in order. A non-numeric entry makes GetDouble throw.
    /// </summary>
    private static double[] Array( System.Text.Json.JsonElement model, string name ) => model.GetProperty( name ).EnumerateArray().Select( v => v.GetDouble() ).ToArray();

    private static double Dot( double[] a, double[] b )
    {
        // Every weighted sum goes through here, so any column or weight count mismatch in the
        // model is caught here.
        if( a.Length != b.Length ) throw new System.IO.InvalidDataException( "线性模型维度不一致。" );
        double value = 0;
        for( int i = 0; i < a.Length; i++ ) value += a[ i ] * b[ i ];
        return value;
    }

    /// <summary>
    /// Standardizes each value as (value - mean) / scale. The clipping variant bounds the results
    /// to ±5. Example: value 3, mean 1 and scale 0.25 give 8, which clips to 5.
    /// </summary>
    private static double[] Normalize( double[] values, System.Text.Json.JsonElement model, bool clip )
    {
        double[] mean = Array( model, "mean" );
        double[] scale = Array( model, "scale" );
        // A zero or negative scale would divide by zero or flip signs, so it is rejected along
        // with length mismatches.
        if( values.Length != mean.Length || values.Length != scale.Length || scale.Any( v => v <= 0 ) ) throw new System.IO.InvalidDataException( "模型标准化参数无效。" );
        return values.Select( ( value, i ) => clip ? System.Math.Clamp( ( value - mean[ i ] ) / scale[ i ], -5, 5 ) : ( value - mean[ i ] ) / scale[ i ] ).ToArray();
    }
}

internal sealed class NativePotentialPage : System.IDisposable
{
    private readonly BrowserWidgets widgets;
    private readonly ifapp.Game.UI.Common.Constrained2D viewport;
    private readonly ifapp.Game.UI.Common.Constrained2D content;
    private readonly ifapp.Game.UI.Common.UIScrollView scroll;
    private readonly ifapp.Game.UI.UiProgressVerticalSliderContainer slider;
    private readonly ifapp.Game.UI.Common.UIButton close;
    private readonly ifapp.Game.UI.Common.UIButton export;
    private readonly ifapp.Game.UI.Common.UIButton search;
    private readonly ifapp.Game.UI.Common.UIButton track;
    private readonly BrowserGraphic background;
    private readonly BrowserGraphic line;
    private readonly BrowserGraphic pip;
    private readonly NativeLabel account;
    private readonly NativeLabel status;
    private readonly NativeLabel searchText;
    private readonly NativeLabel empty;
    /// <summary>
    /// A pool that only grows while the page lives. Slots beyond the visible count are hidden, not
    /// removed.
    /// </summary>
    private readonly System.Collections.Generic.List<BrowserCard> cards = [];
    private RankedPlay[] plays = [];
    /// <summary>
    /// Last laid-out size. Layout skips all work while it is unchanged.
    /// </summary>
    private UnityEngine.Vector2 size;
    private float scale;
    private float cardScale;
    private float viewportHeight;
    private float cardWidth;
    /// <summary>
    /// Largest scroll offset in pixels. It is 0 when every row fits, which also disables the
    /// scrollbar track.
    /// </summary>
    private float maximum;
    private int columns;

    internal NativePotentialPage(
        ifapp.Game.Scenes.SongSelectScene scene,
        ifapp.Game.Input.InputReceiver receiver,
        System.Action closePage,
        System.Action exportImage,
        System.Action focusSearch
    )
    {
        widgets = new BrowserWidgets( scene, receiver );
        // Any failure disposes whatever was built so far. Dispose tolerates the scroll view not
        // existing yet.
        try
        {
            var parent = widgets.Root.transform;
            background = widgets.Graphic( parent, "Results.Backing", UnityEngine.Texture2D.whiteTexture, PotentialPresentation.Color( 0x080F1C ) );
            background.Depth( .1f );
            account = widgets.Label( parent, "Results.Account", 4 );
            status = widgets.Label( parent, "Results.Status", 2.8f );
            viewport = widgets.Container( parent, "Results.Viewport", UnityEngine.Vector2.one, true );
            content = widgets.Container( viewport.transform, "Results.ScrollPosition", UnityEngine.Vector2.one, false );
            scroll = viewport.gameObject.AddComponent<ifapp.Game.UI.Common.UIScrollView>();
            scroll.boxCollider = viewport.GetComponent<UnityEngine.BoxCollider>();
            scroll.contentContainer = content;
            scroll.contentContainerTransform = content.transform;
            scroll.scrollDirection = _m._lI.Y;
            scroll.weight = 0.22f;
            scroll.maxForce = 1600f;
            scroll.constrainScrollToBounds = true;
            ifapp.Game.UI.Common.UIManager._ftA()._KtA( scroll, receiver );
            empty = widgets.Label( viewport.transform, "Results.Empty", 3.8f );
            close = widgets.Button( parent, "Results.Close", "×", closePage );
            foreach( var cross in close.GetComponentsInChildren<FastText.FastText>( true ) ) cross.SetTextColor( PotentialPresentation.Color( 0xFF5964 ), FastText.FastText.UpdateType.VERTICES );
            export = widgets.Button( parent, "Results.Export", "导出 B50 到剪贴板", exportImage );
            search = widgets.Button( parent, "Results.Search", " ", focusSearch );
            searchText = widgets.Label( search.transform, "Results.SearchText", 3.2f );
            track = widgets.Button( parent, "Results.Scrollbar", " ", () => { } );
            track.flags |= ifapp.Game.UI.Common.UIButton.Flags.Root | ifapp.Game.UI.Common.UIButton.Flags.Observable;
            line = widgets.Graphic( track.transform, "Results.Scrollbar.Line", UnityEngine.Texture2D.whiteTexture, PotentialPresentation.Color( 0x152339 ) );
            pip = widgets.Graphic( track.transform, "Results.Scrollbar.Thumb", UnityEngine.Texture2D.whiteTexture, PotentialPresentation.Color( 0xA3BCDC ) );
            line.Depth( -.04f );
            pip.Depth( -.06f );
            slider = track.gameObject.AddComponent<ifapp.Game.UI.UiProgressVerticalSliderContainer>();
            slider.inputLayer = receiver;
            slider.line = line.Layout;
            slider.pipIcon = pip.Layout;
            slider.pipSelector = track;
            slider.pipSelectorC2D = track.constrained2D;
            slider.boxCollider = track.ButtonCollider;
            // Maps slider value 1 to the top and 0 to the bottom. Example: value 0.25 with maximum
            // 800 scrolls to 600.
            ifapp.Game.UI.UiProgressVerticalSliderContainer._ab callback = new System.Action<ifapp.Game.UI.UiProgressVerticalSliderContainer, float>( ( _, value ) => SetScroll( ( 1 - value ) * maximum ) );
            widgets.Keep( callback );
            slider._BE( callback );
            // Runs before any SetPlays or Render so columns, cardScale, viewportHeight and maximum
            // are already set.
            Layout();
            ifapp.Game.Input.InputManager.Instance?.RequestLastMouseMoveReplay();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scale follows the height relative to 1015 pixels, clamped to 0.65..2. For example, a height
    /// of 812 gives 0.8. A non-positive widget size throws rather than laying out.
    /// </summary>
    private void Layout()
    {
        var current = widgets.Size;
        if( current.x <= 0 || current.y <= 0 ) throw new System.InvalidOperationException( "游戏成绩页的原生布局范围不可用。" );
        if( size == current ) return;
        size = current;
        scale = UnityEngine.Mathf.Clamp( size.y / 1015f, .65f, 2f );
        float maximumWidth = size.x - 48 * scale;
        float x = 24 * scale;
        background.Show( UnityEngine.Vector2.zero, size, UnityEngine.Texture2D.whiteTexture, float.NegativeInfinity, float.PositiveInfinity );
        PlaceLabel( account, Center( x, 20 * scale, size.x - 140 * scale, 60 * scale ), size.x - 140 * scale, 4 * scale );
        BrowserWidgets.PlaceButton( close, Center( size.x - 24 * scale - 56 * scale, 20 * scale, 56 * scale, 56 * scale ), new UnityEngine.Vector2( 56, 56 ) * scale, scale );
        BrowserWidgets.PlaceButton( export, Center( size.x - 24 * scale - 285 * scale, 100 * scale, 285 * scale, 54 * scale ), new UnityEngine.Vector2( 285, 54 ) * scale, scale );
        BrowserWidgets.PlaceButton( search, Center( x, 100 * scale, 520 * scale, 54 * scale ), new UnityEngine.Vector2( 520, 54 ) * scale, scale );
        PlaceLabel( searchText, UnityEngine.Vector2.zero, 490 * scale, 3.2f * scale );
        BrowserWidgets.CenterButtonText( search );
        PlaceLabel( status, Center( x, size.y - 42 * scale, maximumWidth, 32 * scale ), maximumWidth, 2.8f * scale );
        float top = 176 * scale;
        viewportHeight = size.y - top - 52 * scale;
        float trackWidth = 30 * scale;
        // The scrollbar track takes the right edge of the content width, and the viewport stops 16
        // scaled pixels short of it.
        float scrollLeft = x + maximumWidth - trackWidth;
        float viewportWidth = scrollLeft - x - 16 * scale;
        BrowserWidgets.Place( viewport, Center( x, top, viewportWidth, viewportHeight ), new UnityEngine.Vector2( viewportWidth, viewportHeight ) );
        BrowserWidgets.Place( content, UnityEngine.Vector2.zero, new UnityEngine.Vector2( viewportWidth, viewportHeight ) );
        columns = 5;
        // Fits exactly five card widths plus four 20-unit gaps into the viewport width.
        cardScale = viewportWidth / ( columns * B50Image.CardWidth + ( columns - 1 ) * 20 );
        cardWidth = B50Image.CardWidth * cardScale;
        BrowserWidgets.PlaceButton( track, Center( scrollLeft, top, trackWidth, viewportHeight ), new UnityEngine.Vector2( trackWidth, viewportHeight ), scale );
        line.Show( UnityEngine.Vector2.zero, new UnityEngine.Vector2( 8 * scale, viewportHeight - 54 * scale ), UnityEngine.Texture2D.whiteTexture, float.NegativeInfinity, float.PositiveInfinity );
        pip.Show( UnityEngine.Vector2.zero, new UnityEngine.Vector2( 26, 54 ) * scale, UnityEngine.Texture2D.whiteTexture, float.NegativeInfinity, float.PositiveInfinity );
        // Must follow the viewport and card sizing, because maximum depends on viewportHeight and
        // cardScale.
        SetBounds();
        foreach( var card in cards ) card.Invalidate();
    }

    /// <summary>
    /// Converts a top-left rectangle with y pointing down into a center offset from the middle with
    /// y pointing up. Example: size 1000×800 and rect (24, 20, 100, 60) give (-426, 350).
    /// </summary>
    private UnityEngine.Vector2 Center( float x, float y, float width, float height ) => new( -size.x / 2 + x + width / 2, size.y / 2 - y - height / 2 );

    /// <summary>
    /// Applies the font size, places the label and measures it. Text wider than the given width has
    /// its font shrunk proportionally. For example, font 4, width 200 and measured 250 give 3.2. A
    /// nonzero align shifts by align × (width - measured) / 2, so with width 200 and measured 120,
    /// -1 moves it 40 left to the box's left edge.
    /// </summary>
    internal static void PlaceLabel( NativeLabel label, UnityEngine.Vector2 center, float width, float fontSize, float align = 0 )
    {
        var text = label.Text;
        text.presention = ( text.presention & ~FastText.FastText.FastTextPresentation.CapMaxToTransformSize ) | FastText.FastText.FastTextPresentation.ApplyNewFontSize;
        text.SetFontSize( fontSize, FastText.FastText.UpdateType.LAYOUT );
        text.EnsureDirtyFlagsProcessed();
        var c2d = text.GetComponent<ifapp.Game.UI.Common.Constrained2D>();
        BrowserWidgets.Place( c2d, center, c2d.constrained2DTransform.sizeInPixels );
        float measured = c2d._mrA().x;
        if( measured > width && measured > 0 )
        {
            text.SetFontSize( fontSize * width / measured, FastText.FastText.UpdateType.VERTICES );
            c2d._PQA( 63 );
            measured = width;
        }
        if( align != 0 && measured > 0 ) BrowserWidgets.Place( c2d, center + new UnityEngine.Vector2( align * ( width - measured ) / 2, 0 ), c2d.constrained2DTransform.sizeInPixels );
    }

    /// <summary>
    /// Keeps the array by reference, recomputes the scroll bounds and returns to the top. Cards are
    /// invalidated because each slot now maps to a different play.
    /// </summary>
    internal void SetPlays( RankedPlay[] filtered )
    {
        plays = filtered;
        SetBounds();
        SetScroll( 0 );
        foreach( var card in cards ) card.Invalidate();
    }

    private void SetBounds()
    {
        // Ceiling division. For example, 51 plays in 5 columns make 11 rows, and Max guards
        // against zero columns.
        int rows = ( plays.Length + columns - 1 ) / System.Math.Max( 1, columns );
        // Rows are 298 scaled units apart and the last row carries no trailing 20-unit gap.
        // Example: cardScale 0.5, 11 rows and a 600-pixel viewport give 1639 - 10 - 600 = 1029.
        maximum = System.Math.Max( 0, rows * 298 * cardScale - 20 * cardScale - viewportHeight );
        scroll._QTA( new UnityEngine.Rect( 0, 0, 0, maximum ) );
        scroll._sTA();
        NativeButtons.SetState( track, maximum > 0, false );
    }

    internal void Wheel( UnityEngine.Vector2 delta )
    {
        if( !float.IsFinite( delta.y ) || delta.y == 0 ) return;
        // Magnitudes of 120 or more are treated as wheel notches and divided by 120, while smaller
        // deltas are used as they are. Either way the step is capped at 8 rows. Example: -240
        // becomes -2 and scrolls down two rows.
        float y = System.Math.Abs( delta.y ) >= 120 ? delta.y / 120 : delta.y;
        SetScroll( content.constrained2DTransform.offset.y - UnityEngine.Mathf.Clamp( y, -8, 8 ) * 298 * cardScale );
    }

    /// <summary>
    /// Every scroll path ends here, so the offset always stays within 0..maximum.
    /// </summary>
    private void SetScroll( float position )
    {
        content._wQA( 0, UnityEngine.Mathf.Clamp( position, 0, maximum ) );
        scroll._gkb = UnityEngine.Vector3.zero;
    }

    /// <summary>
    /// Re-lays out first so every size below is current. Labels are re-placed only when their text
    /// actually changed.
    /// </summary>
    internal void Render( PotentialSnapshot snapshot, CoverCache covers, string query, string message, bool focused, bool exporting )
    {
        Layout();
        float contentWidth = size.x - 48 * scale;
        SetLabel( account, $"PTT {PotentialCalculator.Format( snapshot.Potential )}    B10 {PotentialCalculator.Format( snapshot.B10Average )}    B50 {PotentialCalculator.Format( snapshot.B50Average )}", size.x - 140 * scale, 4 * scale );
        SetLabel( status, message, contentWidth, 2.8f * scale );
        // The placeholder appears only while the query is empty and the box is unfocused. When
        // focused, the empty query is shown instead.
        string display = string.IsNullOrEmpty( query ) && !focused ? "搜索歌名、作者或难度" : query;
        if( searchText.Set( display, UnityEngine.Color.white ) ) { PlaceLabel( searchText, UnityEngine.Vector2.zero, 490 * scale, 3.2f * scale ); BrowserWidgets.CenterButtonText( search ); }
        NativeButtons.SetState( search, true, focused );
        NativeButtons.SetState( export, !exporting, false );
        // Inverse of the slider callback: offset 0 passes 1 and offset maximum passes 0. With
        // nothing to scroll it passes 1.
        slider._cE( maximum > 0 ? 1 - content.constrained2DTransform.offset.y / maximum : 1 );
        empty.Text.gameObject.SetActive( plays.Length == 0 );
        if( plays.Length == 0 ) empty.Set( "没有符合条件的已游玩谱面。", UnityEngine.Color.white );
        // Rows scrolled past. For example, offset 700 with a 149-pixel row pitch gives 4.
        int firstRow = System.Math.Max( 0, (int)( content.constrained2DTransform.offset.y / ( 298f * cardScale ) ) );
        // The extra row covers partially visible rows at both edges.
        int visibleRows = (int)System.Math.Ceiling( viewportHeight / ( 298f * cardScale ) ) + 1;
        // Example: 51 plays, first row 4 and 6 visible rows give min(31, 30) = 30. A zero or
        // negative count hides every slot.
        int inView = System.Math.Min( plays.Length - firstRow * columns, visibleRows * columns );
        while( cards.Count < inView ) cards.Add( new BrowserCard( widgets, viewport.transform ) );
        float position = content.constrained2DTransform.offset.y;
        float clipWidth = viewport.constrained2DTransform.sizeInPixels.x;
        for( int slot = 0; slot < cards.Count; slot++ )
        {
            if( slot >= inView ) { cards[ slot ].Hide(); continue; }
            int index = firstRow * columns + slot;
            // x steps one card plus a 20-unit gap per column from the viewport's left edge. y
            // drops one 298-unit pitch per row, then 139 units, which is half of the 278 units
            // left after the gap, and finally adds the scroll offset.
            var center = new UnityEngine.Vector2( -clipWidth / 2 + index % columns * ( cardWidth + 20 * cardScale ) + cardWidth / 2, viewportHeight / 2 - index / columns * 298 * cardScale - 139 * cardScale + position );
            // The viewport height is passed so each card is clipped to ±height/2.
            cards[ slot ].Render( plays[ index ], covers, center, cardWidth, cardScale, viewportHeight );
        }
        widgets.SyncHitAreas();
    }

    /// <summary>
    /// Re-places the label around its current offset only when Set reports a change.
    /// </summary>
    private static void SetLabel( NativeLabel label, string value, float width, float fontSize )
    {
        if( !label.Set( value, UnityEngine.Color.white ) ) return;
        PlaceLabel( label, label.Text.GetComponent<ifapp.Game.UI.Common.Constrained2D>().constrained2DTransform.offset, width, fontSize );
    }

    /// <summary>
    /// The finally block releases the widgets and card textures even if unregistering the scroll
    /// view throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if( scroll != null )
            {
                ifapp.Game.UI.Common.UIManager._ftA()?._ItA( scroll );
            }
        }
        finally
        {
            widgets.Dispose();
            foreach( var card in cards ) card.Dispose();
            cards.Clear();
        }
    }
}

/// <summary>
/// Owns one texture that is redrawn only when the play, the cover image or the cover error differs
/// from the last render.
/// </summary>
internal sealed class BrowserCard : System.IDisposable
{
    private readonly BrowserGraphic graphic;
    private UnityEngine.Texture2D? texture;
    private RankedPlay? bound;
    private PixelImage? cover;
    private string? coverError;

    internal BrowserCard( BrowserWidgets widgets, UnityEngine.Transform parent ) => graphic = widgets.Graphic( parent, "Results.Card", UnityEngine.Texture2D.whiteTexture, UnityEngine.Color.white );

    /// <summary>
    /// Clearing the bound play forces a redraw on the next Render.
    /// </summary>
    internal void Invalidate() => bound = null;
    internal void Hide() => graphic.Layout.gameObject.SetActive( false );

    internal void Render( RankedPlay play, CoverCache covers, UnityEngine.Vector2 center, float width, float scale, float height )
    {
        var image = covers.GetPixels( play.Chart, out string? error );
        if( bound != play || cover != image || coverError != error )
        {
            // The placeholder text reads as loading while there is no error, and as unavailable
            // once an error is reported.
            var pixels = B50Image.RenderCard( play, image, error == null ? "封面加载中" : "封面不可用" );
            // The texture is created once from the first render's dimensions. Later renders upload
            // into the same texture, so their pixel buffers must match that width and height.
            // HideAndDontSave keeps Unity from unloading it, so Dispose must destroy it.
            if( texture == null ) texture = new UnityEngine.Texture2D( pixels.Width, pixels.Height, UnityEngine.TextureFormat.RGBA32, false ) { name = "PotentialSystem.ResultCard", hideFlags = UnityEngine.HideFlags.HideAndDontSave, wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
            texture.LoadRawTextureData( new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>( pixels.Rgba ) );
            texture.Apply( false, false );
            bound = play;
            cover = image;
            coverError = error;
        }
        // The texture is non-null here because bound starts null, so the first call always takes
        // the redraw branch.
        graphic.Show( center, new UnityEngine.Vector2( width, B50Image.CardHeight * scale ), texture!, -height / 2, height / 2 );
    }

    public void Dispose()
    {
        if( texture != null ) UnityEngine.Object.Destroy( texture );
        texture = null;
    }
}

/// <summary>
/// Builds an invisible-sized row object holding one label cloned from a score template. Alive turns
/// false once the row is disposed.
/// </summary>
internal sealed class NativeScoreLine : System.IDisposable
{
    private const float Width = 310;
    private ifapp.Game.UI.Common.Constrained2D? row;
    private NativeLabel? value;
    private readonly float fontSize;

    internal bool Alive => row != null;

    internal NativeScoreLine( UnityEngine.Transform parent, FastText.FastText scoreTemplate )
    {
        fontSize = scoreTemplate.FontSize;
        var go = new UnityEngine.GameObject( "InFalsus.PotentialSystem.ChartValue" );
        try
        {
            // The object stays inactive while its layout component is configured and is activated
            // only after the edited transform is assigned back.
            go.SetActive( false );
            go.transform.SetParent( parent, false );
            row = go.AddComponent<ifapp.Game.UI.Common.Constrained2D>();
            var transform = row.constrained2DTransform;
            transform.transform = go.transform;
            transform.type = ifapp.Game.UI.Common.Constrained2DType.ZERO;
            transform.sizeInPixels = UnityEngine.Vector2.zero;
            transform.sizeInParentNormalized = UnityEngine.Vector2.zero;
            transform.anchor = new UnityEngine.Vector2( .5f, .5f );
            transform.parentAlignment = ifapp.Game.UI.Common.Constrained2DAlignment.CENTER;
            transform.offset = new UnityEngine.Vector2( 0, 40 );
            transform.renderableScale = UnityEngine.Vector2.one;
            transform.color = UnityEngine.Color.white;
            transform.zPosition = -.2f;
            transform.overrideMaterialRenderQueueOffset = 12;
            row.constrained2DTransform = transform;
            go.SetActive( true );
            row._rQA();
            row._RQA();
            row._PQA( 63 );
            value = new NativeLabel( scoreTemplate, go.transform, "ChartValue.Text", new UnityEngine.Vector2( .5f, .5f ), ifapp.Game.UI.Common.Constrained2DAlignment.LEFT, UnityEngine.Vector2.zero, fontSize );
        }
        catch
        {
            // If the failure happened before the layout component existed, Dispose cannot reach
            // the object through row, so it is destroyed here.
            if( row == null ) UnityEngine.Object.Destroy( go );
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Empty text hides the row. Otherwise the label is re-placed only when its text changed, and
    /// text wider than 280 pixels gets a smaller font.
    /// </summary>
    internal void Set( string text, UnityEngine.Color tint )
    {
        if( row == null || value == null ) return;
        row.gameObject.SetActive( text.Length > 0 );
        if( text.Length == 0 ) return;
        if( value.Set( text, tint ) )
            NativePotentialPage.PlaceLabel( value, UnityEngine.Vector2.zero, 280, fontSize );
    }

    public void Dispose()
    {
        value?.Dispose();
        value = null;
        if( row != null ) UnityEngine.Object.Destroy( row.gameObject );
        row = null;
    }
}
