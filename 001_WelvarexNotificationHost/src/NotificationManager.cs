using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>Keeps the toast stack: at most MaxVisible toasts (and no more than fit on the screen) are shown at
/// the chosen corner, the rest wait in arrival order. A toast lives DurationSeconds, paused while the pointer
/// rests on it, and slides and fades in from the screen edge. A sideways swipe closes it; with Draggable it can
/// be dropped anywhere instead. Every method runs on the UI thread; HostApp drives Tick.</summary>
internal sealed class NotificationManager
{
    private static readonly TimeSpan SlideIn = TimeSpan.FromMilliseconds(220);

    /// <summary>A sideways drag past this share of the window width closes the toast.</summary>
    private const double SwipeShare = 0.35;

    private readonly Func<IReadOnlyList<ScreenArea>> _screens;
    private readonly Func<ToastNotification, NotificationConfig, IToastView> _createView;
    private readonly List<Entry> _visible = []; // oldest first
    private readonly List<ToastNotification> _queue = [];

    public NotificationManager(Func<IReadOnlyList<ScreenArea>> screens,
        Func<ToastNotification, NotificationConfig, IToastView> createView)
    {
        _screens = screens;
        _createView = createView;
    }

    /// <summary>Raised for Open and MarkRead; closing a toast stays inside the host.</summary>
    public event Action<ToastNotification, NotificationActionKind>? ActionTaken;

    public NotificationConfig Config { get; private set; } = new();

    public int VisibleCount => _visible.Count;

    /// <summary>Applies to toasts shown from now on; the stack's corner and order follow at once.</summary>
    public void Configure(NotificationConfig config) => Config = config.Normalized();

    public void Show(ToastNotification toast)
    {
        _queue.Add(toast);
        Pump();
    }

    public void Dismiss(string id)
    {
        _queue.RemoveAll(t => t.Id == id);
        if (_visible.Find(e => e.View.Notification.Id == id) is { } entry) Remove(entry);
        Pump();
    }

    public void CloseAll()
    {
        _queue.Clear();
        foreach (Entry entry in _visible.ToList()) Remove(entry);
    }

    public void Tick(TimeSpan delta)
    {
        foreach (Entry entry in _visible.ToList())
        {
            entry.Age += delta;
            if (!entry.View.IsHovered && entry.Drag is null) entry.Remaining -= delta;
            if (entry.Remaining <= TimeSpan.Zero) Remove(entry);
        }
        Pump();
    }

    private ScreenArea Screen() => ToastLayout.PickScreen(_screens(), Config.MonitorIndex);

    /// <summary>Moves waiting toasts into free slots, then lays the stack out.</summary>
    private void Pump()
    {
        // Nothing shown or waiting: nothing to place or lay out, so the idle tick skips the screen lookup.
        if (_visible.Count == 0 && _queue.Count == 0) return;
        ScreenArea screen = Screen();
        int capacity = Math.Min(Config.MaxVisible, ToastLayout.FitCount(Config.Mode, screen));
        while (_queue.Count > 0 && _visible.Count < capacity)
        {
            ToastNotification toast = _queue[0];
            _queue.RemoveAt(0);
            IToastView view = _createView(toast, Config);
            view.ActionRequested += OnActionRequested;
            view.DragMoved += OnDragMoved;
            _visible.Add(new Entry(view, Config.Mode, TimeSpan.FromSeconds(Config.DurationSeconds)));
        }
        Layout(screen);
    }

    private void Layout(ScreenArea screen)
    {
        // Toasts the user dropped elsewhere keep their place and leave no hole in the stack.
        List<Entry> stacked = _visible.Where(e => e.Moved is null).ToList();
        foreach (Entry entry in _visible)
        {
            (int x, int y) = entry.Moved ?? ToastLayout.SlotPosition(Config.Corner, entry.Mode, screen,
                ToastLayout.SlotOf(stacked.IndexOf(entry), stacked.Count, Config.NewestNearCorner));
            double shown = Math.Min(1, entry.Age / SlideIn);
            double opacity = shown;
            if (entry.Moved is null) x += (int)Math.Round((1 - shown) * ToastLayout.SlideDistance(Config.Corner, entry.Mode, screen.Scale));

            if (entry.Drag is (int dx, int dy))
            {
                if (Config.Draggable)
                {
                    y += dy;
                }
                else
                {
                    // A swipe follows the pointer sideways only and fades as it goes.
                    int width = ToastLayout.WindowPixels(entry.Mode, screen.Scale).Width;
                    opacity *= Math.Max(0.2, 1 - Math.Abs(dx) / (double)width);
                }
                x += dx;
            }

            entry.Position = (x, y);
            if (entry.Shown)
            {
                entry.View.Update(x, y, opacity);
            }
            else
            {
                entry.View.Show(x, y, opacity);
                entry.Shown = true;
            }
        }
    }

    private void Remove(Entry entry)
    {
        _visible.Remove(entry);
        entry.View.Close();
    }

    private void OnActionRequested(IToastView view, NotificationActionKind action)
    {
        if (_visible.Find(e => e.View == view) is not { } entry) return;

        // Any action closes its toast.
        Remove(entry);
        Pump();
        if (action != NotificationActionKind.Close) ActionTaken?.Invoke(entry.View.Notification, action);
    }

    /// <summary>dx and dy are measured from the press point; final marks the release.</summary>
    private void OnDragMoved(IToastView view, int dx, int dy, bool final)
    {
        if (_visible.Find(e => e.View == view) is not { } entry) return;

        ScreenArea screen = Screen();
        entry.Drag = (dx, dy);
        Layout(screen);
        if (!final) return;

        entry.Drag = null;
        if (Config.Draggable)
        {
            entry.Moved = entry.Position;
        }
        else if (Math.Abs(dx) > SwipeShare * ToastLayout.WindowPixels(entry.Mode, screen.Scale).Width)
        {
            Remove(entry);
        }
        Pump();
    }

    private sealed class Entry(IToastView view, ToastMode mode, TimeSpan lifetime)
    {
        public IToastView View { get; } = view;
        public ToastMode Mode { get; } = mode;
        public TimeSpan Remaining { get; set; } = lifetime;
        public TimeSpan Age { get; set; }
        public bool Shown { get; set; }
        public (int X, int Y) Position { get; set; }
        public (int X, int Y)? Moved { get; set; }
        public (int Dx, int Dy)? Drag { get; set; }
    }
}
