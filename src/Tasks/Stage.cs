namespace Quavavo.Britetix.Tasks
{
    /// <summary>Die Abschnitte einer <see cref="TaskSequence"/>, in ihrer Reihenfolge.</summary>
    public enum Stage
    {
        /// <summary>
        /// Declaration order is the order of the sections; Retry comes before Pre.
        /// </summary>
        Retry,
        Pre,
        Main,
        Post,
    }
}
