namespace Quavavo.Britetix.Tasks
{
    /// <summary>Nimmt Status und Fortschritt entgegen, solange der zurückgegebene Rahmen lebt.</summary>
    public interface IStatusUpdateReceiver
    {
        /// <summary>
        /// The tasks wrap each returned frame in using, so the status lasts until it is disposed.
        /// </summary>
        StatusUpdateFrame StatusUpdate(string status, double progress);

        StatusUpdateFrame StatusUpdate(double progress);

        StatusUpdateFrame StatusUpdate(string status);
    }
}
