using PetCompanion.Core.Placement;
using PetCompanion.Wpf.Companion;
using Xunit;

public class PointerTests
{
    [Fact]
    public void A_press_that_stays_inside_the_threshold_is_a_click()
    {
        var drag = new DragGesture(6);
        drag.Press(new ScreenPoint(100, 100));
        Assert.Null(drag.Move(new ScreenPoint(104, 97)));
        Assert.Equal(GestureResult.Click, drag.Release(new ScreenPoint(104, 97)));
        Assert.False(drag.IsPressed);
    }

    [Fact]
    public void A_drag_reports_the_whole_way_from_the_press_then_each_step()
    {
        var drag = new DragGesture(6);
        drag.Press(new ScreenPoint(100, 100));
        Assert.Equal(new ScreenPoint(10, -2), drag.Move(new ScreenPoint(110, 98)));
        Assert.Equal(new ScreenPoint(5, 5), drag.Move(new ScreenPoint(115, 103)));
        Assert.Equal(GestureResult.DragEnded, drag.Release(new ScreenPoint(115, 103)));
    }

    [Fact]
    public void A_glide_walks_at_its_speed_within_its_time_limits()
    {
        // 300 px at 600 px/s is half a second.
        var glide = Glide.Create(new ScreenPoint(0, 0), new ScreenPoint(-300, 0), 600, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(2500));
        Assert.Equal(-1, glide.Direction);
        Assert.Equal(new ScreenPoint(-150, 0), glide.Advance(TimeSpan.FromMilliseconds(250)));
        Assert.False(glide.IsComplete);
        Assert.Equal(new ScreenPoint(-300, 0), glide.Advance(TimeSpan.FromMilliseconds(300)));
        Assert.True(glide.IsComplete);

        // A short hop still takes the minimum time.
        var hop = Glide.Create(new ScreenPoint(0, 0), new ScreenPoint(10, 0), 600, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(2500));
        hop.Advance(TimeSpan.FromMilliseconds(200));
        Assert.False(hop.IsComplete);
    }
}
