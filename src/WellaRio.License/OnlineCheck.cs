namespace WellaRio.License;

/// <summary>The licence server's answer to a validation request.</summary>
public enum OnlineCheck
{
    /// <summary>The purchase code is valid for this machine.</summary>
    Valid,

    /// <summary>The server refused the purchase code or machine.</summary>
    Invalid,

    /// <summary>The licence has been revoked; the local key must be removed.</summary>
    Revoked,

    /// <summary>The server could not be reached or gave no usable answer.</summary>
    Unreachable,
}
