namespace WellaRio.License;

/// <summary>Licence edition; a missing, unknown or refused key counts as Trial (the free edition).</summary>
public enum Edition
{
    Trial,
    Pro,
    Enterprise,
}
