namespace VersionConverter.Common
{
    /// <summary>
    /// Reports one step to its parent: the step's own progress (0 to 1) is scaled by its weight
    /// and added to where the parent stood when the step began; its messages get the prefix.
    /// </summary>
    public class NestedProgressObserver : IProgressObserver
    {
        private readonly IProgressObserver _parent;
        private readonly double _weight;
        private readonly double _start;
        private double _progress;

        public NestedProgressObserver(IProgressObserver parent, double weight)
        {
            _parent = parent;
            _weight = weight;
            _start = (parent as NestedProgressObserver)?._progress ?? 0;
        }

        public string ProgressMessagePrefix { get; set; }

        public void NotifyProgress(string message)
        {
            NotifyProgress(_progress, message);
        }

        public void NotifyProgress(double progress, string message)
        {
            _progress = progress;
            if (!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(ProgressMessagePrefix))
                message = $"{ProgressMessagePrefix}: {message}";
            _parent.NotifyProgress(_start + progress * _weight, message);
        }

        /// <summary>Completes the step's share, whatever the step reported.</summary>
        public void FinallyNotify()
        {
            NotifyProgress(1, null);
        }
    }
}
