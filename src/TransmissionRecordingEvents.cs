/*
 * Three immutable event-data classes describe a transmission recording starting, stopping, or
 * failing. Each constructor copies its arguments into get-only properties without validating them,
 * so the values never change after construction.
 */
using System;

namespace LandaLia
{
    /// <summary>
    /// Event data for transmission recording started event.
    /// </summary>
    public sealed class TransmissionRecordingStartedEventArgs : EventArgs
    {
        public double FrequencyHz { get; }
        /// <summary>
        /// The text form is supplied by the caller rather than computed from FrequencyHz, so the
        /// two values agree only if the caller makes them agree.
        /// </summary>
        public string FrequencyMHz { get; }
        public string ChannelName { get; }
        public string Mode { get; }
        public string FilePath { get; }
        /// <summary>
        /// The value is stored as given; the constructor does not convert it to local time.
        /// </summary>
        public DateTime StartedLocalTime { get; }

        public TransmissionRecordingStartedEventArgs(double frequencyHz, string frequencyMHz, string channelName, string mode, string filePath, DateTime startedLocalTime)
        {
            FrequencyHz = frequencyHz;
            FrequencyMHz = frequencyMHz;
            ChannelName = channelName;
            Mode = mode;
            FilePath = filePath;
            StartedLocalTime = startedLocalTime;
        }
    }

    /// <summary>
    /// Event data for transmission recording stopped event.
    /// </summary>
    public sealed class TransmissionRecordingStoppedEventArgs : EventArgs
    {
        public string FilePath { get; }
        public TimeSpan Duration { get; }
        public long FileSizeBytes { get; }
        /// <summary>
        /// These two flags are set independently, and no combination is rejected.
        /// </summary>
        public bool FileWasSaved { get; }
        public bool FileWasDeletedAsTooShort { get; }

        public TransmissionRecordingStoppedEventArgs(string filePath, TimeSpan duration, long fileSizeBytes, bool fileWasSaved, bool fileWasDeletedAsTooShort)
        {
            FilePath = filePath;
            Duration = duration;
            FileSizeBytes = fileSizeBytes;
            FileWasSaved = fileWasSaved;
            FileWasDeletedAsTooShort = fileWasDeletedAsTooShort;
        }
    }

    /// <summary>
    /// Event data for transmission recording error event.
    /// </summary>
    public sealed class TransmissionRecordingErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The exception and path are stored without null checks.
        /// </summary>
        public Exception Exception { get; }
        public string FilePath { get; }

        public TransmissionRecordingErrorEventArgs(Exception exception, string filePath)
        {
            Exception = exception;
            FilePath = filePath;
        }
    }
}
