using WellaRio.Reports;

namespace WellaRio.Services;

/// <summary>What the user is working on: the open database or dump, and the case it belongs to.</summary>
public sealed class WorkspaceState
{
    private DatabaseSession? _current;

    /// <summary>Raised whenever <see cref="Current"/> changes, possibly off the UI thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// The open session, or null. Replacing it closes the previous one, so its files are released.
    /// </summary>
    public DatabaseSession? Current
    {
        get => _current;
        set
        {
            var previous = _current;
            if (ReferenceEquals(previous, value)) return;
            _current = value;
            previous?.Dispose();
            Changed?.Invoke();
        }
    }

    /// <summary>The case details the reports carry; never null.</summary>
    public CaseInfo Case { get; } = new();
}
