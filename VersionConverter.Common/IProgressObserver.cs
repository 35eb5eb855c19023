namespace VersionConverter.Common
{
    public interface IProgressObserver
    {
        void NotifyProgress(string message);

        /// <param name="progress">The share of the current step done so far, from 0 to 1.</param>
        void NotifyProgress(double progress, string message);
    }
}
