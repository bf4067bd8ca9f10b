namespace WellaRio.Core;

/// <summary>The product's name, version and web addresses as the program shows them.</summary>
public static class Branding
{
    public const string ProductName = "WellaRio";
    public const string Version = "1.0.0";

    /// <summary>Web pages the program links to.</summary>
    public static class Urls
    {
        public const string Purchase = "https://wellario.example/buy/";
        public const string Company = "https://wellario.example/";
        public const string Recovery = "https://wellario.example/recovery-service/";
    }
}
