namespace App.Data
{
    /// <summary>
    /// The patient privacy column of the practice database. Values are powers of two and can be
    /// combined; 0 is no restriction.
    /// </summary>
    internal enum PrivacyFlags
    {
        DoNotContact = 1,
        DoNotCall = 2,
        DoNotText = 4
    }
}
