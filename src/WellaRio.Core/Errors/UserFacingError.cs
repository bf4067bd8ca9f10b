namespace WellaRio.Core.Errors;

/// <summary>An error as the user sees it: what happened, what it means and what to do.</summary>
public sealed class UserFacingError
{
    public UserFacingError(string title, string summary, string advice, string? technicalDetails)
    {
        Title = title;
        Summary = summary;
        Advice = advice;
        TechnicalDetails = technicalDetails;
    }

    public string Title { get; }
    public string Summary { get; }
    public string Advice { get; }
    public string? TechnicalDetails { get; }

    /// <summary>The one-line form written to the log.</summary>
    public string Message => $"{Title}: {Summary}";

    /// <summary>The text of the error box: summary, advice, then the technical details.</summary>
    public override string ToString() =>
        Summary + Environment.NewLine + Environment.NewLine + Advice
        + (TechnicalDetails == null ? string.Empty : Environment.NewLine + Environment.NewLine + TechnicalDetails);
}
