namespace App.Data
{
    /// <summary>
    /// The patient status column of the practice database. Values not listed (0 included) are
    /// patients neither inactive nor deleted.
    /// </summary>
    internal enum PatientStatus
    {
        Inactive = 1,
        Deleted = 2
    }
}
