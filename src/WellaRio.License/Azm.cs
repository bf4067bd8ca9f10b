namespace A;

/// <summary>
/// The licence part's fixed texts: user messages, the date format, the machine-id salt and
/// separator, the registry key, the DPAPI entropy and the stored file names.
/// </summary>
internal static class Azm
{
    internal static class aB
    {
        public const string A = "Free edition: no licence key is installed. Recovered data can be viewed; saving it needs a licence.";
    }

    internal static class aC
    {
        public const string A = "The installed licence key is not valid.";
    }

    /// <summary>
    /// Evaluate appends the machine ID and aE.B to this text.
    /// </summary>
    internal static class aD
    {
        public const string A = "The installed licence key was issued for another machine (this machine's ID: ";
    }

    /// <summary>
    /// Closing pieces: B follows a machine ID, C an expired date, D any other date.
    /// </summary>
    internal static class aE
    {
        public const string B = ").";
        public const string C = ". Renew the licence to save recovered data again.";
        public const string D = ".";
    }

    internal static class aF
    {
        /// <summary>
        /// Followed by the expiry date in the aZ.B format and aE.C.
        /// </summary>
        public const string A = "The licence expired on ";

        /// <summary>
        /// The built-in verification key (SubjectPublicKeyInfo). Empty: no key pair is made for
        /// this program, so every key fails verification.
        /// </summary>
        public static readonly byte[] C = [];
    }

    internal static class aH
    {
        public const string A = "Licensed until ";
    }

    internal static class aI
    {
        public const string A = "The licence expires in ";
    }

    /// <summary>
    /// A is placed between the day count and the expiry date.
    /// </summary>
    internal static class aJ
    {
        public const string A = " days, on ";
        public const string C = "-";
    }

    /// <summary>
    /// Message that Check and CheckSize return when the feature is allowed.
    /// </summary>
    internal static class aK
    {
        public const string A = "";
    }

    internal static class aL
    {
        public const string A = "The licence has expired. Renew it to save recovered data.";
    }

    internal static class aM
    {
        public const string A = "Saving recovered data needs a Pro or Enterprise licence.";
    }

    internal static class aN
    {
        public const string A = "The Pro edition works with up to 500 GB of data; larger data needs the Enterprise edition.";
    }

    internal static class aO
    {
        public const string A = "The licence key is not valid.";
    }

    internal static class aP
    {
        public const string A = "Trial keys cannot be activated.";
    }

    /// <summary>
    /// Activate appends the machine ID and aE.D to this text.
    /// </summary>
    internal static class aQ
    {
        public const string A = "This licence key was issued for another machine. This machine's ID is ";
    }

    internal static class aR
    {
        public const string A = "This licence key has expired or carries no expiry date.";
    }

    internal static class aS
    {
        public const string C = "WellaRio-Machine-Id:";
    }

    internal static class aT
    {
        public const string C = @"SOFTWARE\Microsoft\Cryptography";
    }

    internal static class aU
    {
        public const string C = "MachineGuid";
    }

    internal static class aV
    {
        public const string A = "WellaRio.License.Store";
    }

    internal static class aW
    {
        public const string A = "license.key";
    }

    internal static class aX
    {
        public const string A = "purchase-code.txt";
    }

    internal static class aY
    {
        public const string A = ".tmp";
    }

    /// <summary>
    /// B is the format of every expiry date in Evaluate's messages: four-digit year, then month and
    /// day.
    /// </summary>
    internal static class aZ
    {
        public const string A = "The installed licence key carries no expiry date.";
        public const string B = "yyyy-MM-dd";
    }
}
