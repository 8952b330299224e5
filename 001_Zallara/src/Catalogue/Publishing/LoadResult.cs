namespace Catalogue.Publishing
{
    /// <summary>The outcome of loading a catalogue</summary>
    internal enum LoadResult
    {
        /// <summary>The load completed</summary>
        LoadSuccessful,

        /// <summary>The load failed</summary>
        LoadFailed,

        /// <summary>The load was aborted</summary>
        LoadAborted
    }
}
