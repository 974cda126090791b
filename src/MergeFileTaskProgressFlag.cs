namespace PS3Merge
{
    /// <summary>
    /// Tells MainWindow which progress bar to reset before a MergeFileTaskProgress applies.
    /// </summary>
    enum MergeFileTaskProgressFlag
    {
        None,
        ResetSingle,
        ResetGeneral
    }
}
