using GalriTro;

namespace GalriTro.Tests;

/// <summary>The rules the shared UI pieces carry: caught-exception record, scroller, scroll column, theme.</summary>
public class UiInfraTests
{
    private sealed class WheelScroll : DarkScrollPanel
    {
        public void Wheel(int delta) => OnMouseWheel(new HandledMouseEventArgs(MouseButtons.None, 0, 10, 10, delta));
    }

    [Fact]
    public void Caught_counts_notes_from_any_thread_until_reset()
    {
        Caught.Reset();
        Parallel.For(0, 40, i => Caught.Note("UiInfraTests:" + i, new InvalidOperationException("HTTP 500: x" + i)));

        Assert.Equal(40, Caught.Report());
        Assert.Contains(Caught.All, e => e.Where == "UiInfraTests:7" && e.Detail == "HTTP 500: x7");
        Caught.Reset();
        Assert.Equal(0, Caught.Report());
    }

    [Fact]
    public void DarkScrollPanel_fits_content_to_view_and_wheel_scrolls_within_bounds()
    {
        using var scroll = new WheelScroll { Size = new Size(300, 200) };
        var inner = new Panel { Width = 500, Height = 900 };
        scroll.Content = inner;
        Assert.True(inner.Width <= scroll.ClientSize.Width, "content wider than the view: " + inner.Width);
        Assert.Equal(0, inner.Top);

        scroll.Wheel(-120);
        Assert.True(inner.Top < 0, "wheel down did not scroll");
        for (int i = 0; i < 50; i++) scroll.Wheel(-120);
        Assert.Equal(200 - 900, inner.Top);           // stops with the content's bottom at the view's bottom
        inner.Height = 300;                            // content shrinks: the view follows
        Assert.Equal(200 - 300, inner.Top);
        for (int i = 0; i < 50; i++) scroll.Wheel(120);
        Assert.Equal(0, inner.Top);
    }

    [Fact]
    public void ScrollColumn_wraps_cards_within_the_view_and_grows_to_hold_them()
    {
        using var host = new Form { ClientSize = new Size(320, 200) };
        var (scroll, flow) = Design.ScrollColumn(Color.Black, new Padding(10), FlowDirection.LeftToRight);
        host.Controls.Add(scroll);
        for (int i = 0; i < 9; i++) flow.Controls.Add(new Panel { Size = new Size(90, 60), Margin = new Padding(3) });
        host.PerformLayout(); flow.PerformLayout();

        Assert.All(flow.Controls.Cast<Control>(), c => Assert.True(c.Right <= scroll.ClientSize.Width, "card past the view: " + c.Right));
        int bottom = flow.Controls.Cast<Control>().Max(c => c.Bottom);
        Assert.True(bottom > 200, "cards did not wrap into rows");
        Assert.True(flow.Height >= bottom, $"flow {flow.Height} shorter than its cards {bottom}");
    }

    [Fact]
    public void Theme_colours_follow_the_current_style_and_native_calls_never_throw()
    {
        var saved = AppSettings.Current.ThemeStyle;
        try
        {
            AppSettings.Current.ThemeStyle = "dark_glow";
            var darkBg = Theme.BgDark; var darkText = Theme.TextWhite;
            AppSettings.Current.ThemeStyle = "light";
            Assert.NotEqual(darkBg, Theme.BgDark);
            Assert.True(Theme.TextWhite.GetBrightness() < Theme.BgDark.GetBrightness(), "light style text is not darker than its background");
            Assert.True(darkText.GetBrightness() > darkBg.GetBrightness());
        }
        finally { AppSettings.Current.ThemeStyle = saved; }

        using var f = new Form();
        using var box = new RichTextBox();
        f.Controls.Add(box);
        Theme.EnableDarkTitleBar(f.Handle);
        Theme.StyleDarkScrollbars(box);
    }
}
