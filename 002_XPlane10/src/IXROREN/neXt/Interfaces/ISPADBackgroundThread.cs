namespace IXROREN.neXt.Interfaces.Base
{
    /// <summary>
    /// A background thread that runs an ISPADBackgroundWorker's work when signalled.
    /// </summary>
    public interface ISPADBackgroundThread
    {
        bool IsPaused { get; }
        string WorkerName { get; }
        void Pause();
        void Continue();
        void Start();
        void Stop();
        void Signal();
        void SetArgument(object argument);
        void SetScheduleOnTimeout(bool mode);
        bool CanContinue();
    }

    /// <summary>
    /// The work that an ISPADBackgroundThread runs.
    /// </summary>
    public interface ISPADBackgroundWorker
    {
        void BackgroundProcessingStart(ISPADBackgroundThread workerThread, object argument);
        void BackgroundProcessingDoWork(ISPADBackgroundThread workerThread, object argument);
        void BackgroundProcessingStop(ISPADBackgroundThread workerThread, object argument);
        void BackgroundProcessingContinue(ISPADBackgroundThread workerThread, object argument);
    }
}
