/*
 * Owner-drawn horizontal slider that picks an integer between Minimum and Maximum, defaulting to
 * the 80–255 opacity range. Every change goes through the Value setter, which clamps the value,
 * repaints and raises ValueChanged only when the value really changes. Mouse presses and drags map
 * a pixel x to a value through SetValueFromX. Painting maps the value back to a pixel with
 * ValueToX, and both use the same inset track rectangle. Arrow, page, Home and End keys also set
 * Value. With a transparent BackColor, the slider paints its parent's background, or a ToolStrip's
 * rendered background, behind itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

internal sealed class OpacitySlider : Control
{
    public event EventHandler? ValueChanged;

    /// <summary>
    /// These defaults match the DefaultValue attributes on the properties below.
    /// </summary>
    private int _minimum = 80;
    private int _maximum = 255;
    private int _value = 192;
    /// <summary>
    /// Set by a left press and cleared by a left release; only while it is set does mouse movement
    /// change the value.
    /// </summary>
    private bool _dragging;
    private bool _hovering;

    public OpacitySlider()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor,
            true);

        TabStop = false;
        BackColor = Color.Transparent;
        Size = new Size(128, 22);
    }

    [DefaultValue(80)]
    public int Minimum
    {
        get => _minimum;
        set
        {
            if (value == _minimum)
            {
                return;
            }

            _minimum = value;
            // Raising Minimum above Maximum pulls Maximum up with it, which keeps the clamp in the
            // Value setter well formed.
            if (_maximum < _minimum)
            {
                _maximum = _minimum;
            }

            // Reassigning the current value re-runs the clamp, so a value now below the new
            // minimum is raised and ValueChanged fires.
            Value = _value;
            Invalidate();
        }
    }

    [DefaultValue(255)]
    public int Maximum
    {
        get => _maximum;
        set
        {
            if (value == _maximum)
            {
                return;
            }

            // Maximum is never stored below Minimum; a request lower than Minimum collapses the
            // range to a single value.
            _maximum = Math.Max(value, _minimum);
            Value = _value;
            Invalidate();
        }
    }

    [DefaultValue(192)]
    public int Value
    {
        get => _value;
        set
        {
            // For example, setting 300 with the default 80–255 range stores 255.
            int clamped = Math.Min(Math.Max(value, _minimum), _maximum);
            // Returning early here keeps ValueChanged from firing on no-op assignments such as
            // Home pressed at the minimum.
            if (clamped == _value)
            {
                return;
            }

            _value = clamped;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        Rectangle track = GetTrackRect();
        // A transparent control has no usable color of its own, so the track shades come from the
        // parent's color, or SystemColors.Control when there is no parent.
        Color baseColor = BackColor == Color.Transparent ? Parent?.BackColor ?? SystemColors.Control : BackColor;
        Color trackFill = _hovering ? ControlPaint.LightLight(baseColor) : ControlPaint.Light(baseColor);
        Color trackActive = _hovering ? ControlPaint.Light(ForeColor) : ForeColor;
        Color trackBorder = _hovering ? ControlPaint.DarkDark(baseColor) : ControlPaint.Dark(baseColor);
        using var trackBrush = new SolidBrush(trackFill);
        using var activeBrush = new SolidBrush(trackActive);
        using var trackPen = new Pen(trackBorder);
        e.Graphics.FillRectangle(trackBrush, track);
        e.Graphics.DrawRectangle(trackPen, track);

        int thumbCenterX = ValueToX(_value);
        // The filled part runs from the track's left edge to the thumb center. Its width is
        // floored at 0 and drawn only when positive.
        Rectangle activeTrack = new(track.X, track.Y, Math.Max(0, thumbCenterX - track.X), track.Height);
        if (activeTrack.Width > 0)
        {
            e.Graphics.FillRectangle(activeBrush, activeTrack);
        }

        Rectangle thumb = GetThumbRect(thumbCenterX);
        using var thumbBrush = new SolidBrush(ControlPaint.LightLight(ForeColor));
        using var thumbPen = new Pen(_hovering ? ControlPaint.DarkDark(ForeColor) : ControlPaint.Dark(ForeColor));
        e.Graphics.FillEllipse(thumbBrush, thumb);
        e.Graphics.DrawEllipse(thumbPen, thumb);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (BackColor == Color.Transparent)
        {
            if (Parent is ToolStrip toolStrip)
            {
                var state = e.Graphics.Save();
                // Shifting by the control's own offset makes the ToolStrip paint its background at
                // the right place under the slider. The saved state is restored so OnPaint draws
                // in this control's own coordinates.
                e.Graphics.TranslateTransform(-Left, -Top);
                toolStrip.Renderer.DrawToolStripBackground(new ToolStripRenderEventArgs(e.Graphics, toolStrip));
                e.Graphics.Restore(state);
                return;
            }

            if (Parent is not null)
            {
                using var parentBrush = new SolidBrush(Parent.BackColor);
                e.Graphics.FillRectangle(parentBrush, ClientRectangle);
                return;
            }
        }

        base.OnPaintBackground(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _dragging = true;
        // Taking focus lets the arrow and page keys reach OnKeyDown after a click.
        Focus();
        SetValueFromX(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging)
        {
            return;
        }

        SetValueFromX(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left)
        {
            _dragging = false;
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hovering = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovering = false;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // The arrow keys would otherwise count as dialog keys and move through the menu instead of
        // reaching OnKeyDown.
        return keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        switch (e.KeyCode)
        {
            case Keys.Left:
                // Stepping past either end is harmless because the Value setter clamps and ignores
                // a result that equals the current value.
                Value--;
                e.Handled = true;
                break;
            case Keys.Right:
                Value++;
                e.Handled = true;
                break;
            case Keys.PageDown:
                Value -= 10;
                e.Handled = true;
                break;
            case Keys.PageUp:
                Value += 10;
                e.Handled = true;
                break;
            case Keys.Home:
                Value = _minimum;
                e.Handled = true;
                break;
            case Keys.End:
                Value = _maximum;
                e.Handled = true;
                break;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Invalidate();
    }

    private Rectangle GetTrackRect()
    {
        const int height = 6;
        int y = (ClientSize.Height - height) / 2;
        // The track is inset by 8 pixels on each side. Its width is kept at least 1 so
        // SetValueFromX never divides by zero on a very narrow control.
        return new Rectangle(8, y, Math.Max(1, ClientSize.Width - 16), height);
    }

    private Rectangle GetThumbRect(int thumbCenterX)
    {
        const int size = 12;
        // The thumb is clamped to stay inside the client area even when the value sits at either
        // end.
        int left = Math.Min(Math.Max(thumbCenterX - (size / 2), 0), Math.Max(0, ClientSize.Width - size));
        int y = (ClientSize.Height - size) / 2;
        return new Rectangle(left, y, size, size);
    }

    private int ValueToX(int value)
    {
        Rectangle track = GetTrackRect();
        // With a one-value range there is no ratio to compute, so the thumb sits at the track's
        // left edge.
        if (_maximum == _minimum)
        {
            return track.X;
        }

        // On the default 128-pixel width, the track is x 8 with width 112. Value 192 gives ratio
        // 112/175 = 0.64, and 0.64 × 112 = 71.68 rounds to 72, so x = 80.
        double ratio = (double)(value - _minimum) / (_maximum - _minimum);
        return track.X + (int)Math.Round(ratio * track.Width);
    }

    private void SetValueFromX(int x)
    {
        Rectangle track = GetTrackRect();
        // The pointer x is clamped to the track first, so dragging beyond either end gives Minimum
        // or Maximum.
        double ratio = (Math.Min(Math.Max(x, track.X), track.Right) - track.X) / (double)track.Width;
        // On the default size, x = 64 gives ratio 56/112 = 0.5, and 0.5 × 175 = 87.5. Math.Round
        // rounds that to even, 88, so Value becomes 168.
        Value = _minimum + (int)Math.Round(ratio * (_maximum - _minimum));
    }
}
