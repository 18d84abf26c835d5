namespace Welvarex.Desktop.ViewModels;

/// <summary>The sidebar views and the board's columns — one list, three lenses.</summary>
public enum TaskView { Inbox, Today, Upcoming, Completed, List }
