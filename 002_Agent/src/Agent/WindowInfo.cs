namespace Agent;

/// <summary>A game instance's top-level window, as the app lists and picks it.</summary>
public sealed record WindowInfo(IntPtr Hwnd, int Pid, string Title);
