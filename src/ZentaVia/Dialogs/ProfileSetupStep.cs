namespace ZentaVia.Dialogs;

/// <summary>Where the user is in setting up their profile (their e-mail account for receipts).</summary>
public enum ProfileSetupStep
{
    None,
    VerificationSuccess,
    Complete,
}
