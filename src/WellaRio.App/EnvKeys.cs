namespace WellaRio.App;

/// <summary>
/// Names the program shares with the operating system: its environment variable and its named mutexes.
/// </summary>
public static class EnvKeys
{
    /// <summary>Environment variable that moves the data folder (settings, logs, licence); unset means the default.</summary>
    public const string DataRoot = "WELLARIO_DATA_ROOT";

    /// <summary>Mutex held while a copy of the program runs in this session.</summary>
    public const string InstanceMutexName = "WellaRio.Instance";

    /// <summary>Machine-wide mutex an installer looks for to see whether the program is running.</summary>
    public const string RunMutexName = @"Global\WellaRio.Running";
}
