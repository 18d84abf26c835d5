/*
 * Tests NotificationManager's queueing, stacking, expiry, actions and swipe handling without real
 * windows. Create gives the manager one 1920-pixel-wide screen of the chosen height and a view
 * factory that appends each FakeView to _views, so _views[i] is the i-th toast that was given a
 * window. ActionTaken appends to _actions, so that list holds only actions the manager forwards.
 * Time advances only through explicit Tick calls, and the tests assert on the last position and
 * opacity the manager pushed to each view.
 */
using Welvarex.NotificationHost;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Tests.Notifications;

public sealed class NotificationManagerTests
{
    private readonly List<FakeView> _views = [];
    private readonly List<(ToastNotification, NotificationActionKind)> _actions = [];

    /// <summary>
    /// screenHeight defaults to 1040 so a tall enough screen is the normal case; a small height
    /// limits how many toasts fit.
    /// </summary>
    private NotificationManager Create(NotificationConfig config, int screenHeight = 1040)
    {
        var screen = new ScreenArea(new PixelBox(0, 0, 1920, screenHeight), 1, true);
        var manager = new NotificationManager(() => [screen], (toast, _) =>
        {
            var view = new FakeView(toast);
            _views.Add(view);
            return view;
        });
        manager.Configure(config);
        manager.ActionTaken += (toast, action) => _actions.Add((toast, action));
        return manager;
    }

    /// <summary>
    /// One more toast than may show is queued without a window. With height 1040 and MaxVisible 2,
    /// three Shows give two views; with height 200 and MaxVisible 4, two Shows give one view
    /// because only one fits.
    /// </summary>
    [Theory]
    [InlineData(1040, 2, 2)]
    [InlineData(200, 4, 1)] // only one expanded toast fits on the screen
    public void Toasts_beyond_what_may_show_wait_and_follow_when_one_leaves(int screenHeight, int maxVisible, int visible)
    {
        var manager = Create(new NotificationConfig { MaxVisible = maxVisible }, screenHeight);

        for (int i = 0; i <= visible; i++) manager.Show(new ToastNotification());
        Assert.Equal((visible, visible), (manager.VisibleCount, _views.Count));

        // Dismissing the first toast closes its view and lets the waiting toast take a new one, so
        // the visible count stays the same while views grows by one.
        manager.Dismiss(_views[0].Notification.Id);
        Assert.True(_views[0].Closed);
        Assert.Equal((visible, visible + 1), (manager.VisibleCount, _views.Count));

        // CloseAll must close every view created, including the one promoted from the queue, and
        // leave nothing visible.
        manager.CloseAll();
        Assert.All(_views, v => Assert.True(v.Closed));
        Assert.Equal(0, manager.VisibleCount);
    }

    [Fact]
    public void Newest_toast_sits_nearest_the_corner()
    {
        // With BottomRight and NewestNearCorner the second toast must end up lower on screen, with
        // the larger Y, than the first; after a one-second Tick its opacity has reached 1.
        var manager = Create(new NotificationConfig { Corner = ToastCorner.BottomRight, NewestNearCorner = true });
        manager.Show(new ToastNotification());
        manager.Show(new ToastNotification());
        manager.Tick(TimeSpan.FromSeconds(1));

        Assert.True(_views[1].Last.Y > _views[0].Last.Y);
        Assert.Equal(1, _views[1].Last.Opacity);
    }

    [Fact]
    public void Toast_expires_after_its_duration_but_not_while_hovered()
    {
        // Hovered time does not count toward DurationSeconds: after 5 hovered seconds and 1.5
        // unhovered the toast is still open, and only at 2.5 unhovered seconds (past the 2-second
        // duration) does it close.
        var manager = Create(new NotificationConfig { DurationSeconds = 2 });
        manager.Show(new ToastNotification());

        _views[0].IsHovered = true;
        manager.Tick(TimeSpan.FromSeconds(5));
        Assert.False(_views[0].Closed);

        _views[0].IsHovered = false;
        manager.Tick(TimeSpan.FromSeconds(1.5));
        Assert.False(_views[0].Closed);
        manager.Tick(TimeSpan.FromSeconds(1));
        Assert.True(_views[0].Closed);
    }

    /// <summary>
    /// Every action closes the toast; Open and MarkRead are also reported through ActionTaken with
    /// the toast, while Close produces no entry.
    /// </summary>
    [Theory]
    [InlineData(NotificationActionKind.Open, true)]
    [InlineData(NotificationActionKind.MarkRead, true)]
    [InlineData(NotificationActionKind.Close, false)]
    public void Actions_close_the_toast_and_only_Close_stays_in_the_host(NotificationActionKind action, bool forwarded)
    {
        var manager = Create(new NotificationConfig());
        manager.Show(new ToastNotification { MessageId = "m1" });

        _views[0].Raise(action);

        Assert.True(_views[0].Closed);
        Assert.Equal(forwarded ? [(_views[0].Notification, action)] : [], _actions);
    }

    /// <summary>
    /// A 60-pixel sideways drag does not close a fixed toast but a −200 one does. With Draggable
    /// the 200-pixel drag moves the toast by dx and keeps it open, while a fixed toast that stays
    /// open is back at its start X after the 0.1-second Tick.
    /// </summary>
    [Theory]
    [InlineData(false, 60, false)]
    [InlineData(false, -200, true)]
    [InlineData(true, 200, false)]
    public void Sideways_swipe_closes_unless_the_toast_is_draggable(bool draggable, int dx, bool closed)
    {
        var manager = Create(new NotificationConfig { Draggable = draggable });
        manager.Show(new ToastNotification());
        manager.Tick(TimeSpan.FromSeconds(1));
        var start = _views[0].Last;

        // Sends an intermediate move and then the final one with the same offset, as a drag would
        // end.
        _views[0].Drag(dx, 0, false);
        _views[0].Drag(dx, 0, true);
        manager.Tick(TimeSpan.FromSeconds(0.1));

        Assert.Equal(closed, _views[0].Closed);
        // Closing by swipe is not reported as an action.
        Assert.Empty(_actions);
        if (!closed) Assert.Equal(start.X + (draggable ? dx : 0), _views[0].Last.X);
    }

    /// <summary>
    /// Records the last coordinates given through Show or Update, and lets tests raise the two
    /// events the manager subscribes to.
    /// </summary>
    private sealed class FakeView(ToastNotification notification) : IToastView
    {
        public ToastNotification Notification => notification;
        public bool IsHovered { get; set; }
        public bool Closed { get; private set; }
        public (int X, int Y, double Opacity) Last { get; private set; }
        public event Action<IToastView, NotificationActionKind>? ActionRequested;
        public event Action<IToastView, int, int, bool>? DragMoved;
        public void Show(int x, int y, double opacity) => Last = (x, y, opacity);
        public void Update(int x, int y, double opacity) => Last = (x, y, opacity);
        public void Close() => Closed = true;
        public void Raise(NotificationActionKind action) => ActionRequested?.Invoke(this, action);
        public void Drag(int dx, int dy, bool final) => DragMoved?.Invoke(this, dx, dy, final);
    }
}
