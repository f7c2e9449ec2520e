/*
 * Three immutable event-argument types describe a transmission recording: its start (frequency,
 * channel, mode, target file, local start time), its stop (duration, size, and whether the file
 * was kept or deleted as too short), and a failure. Every value is set once in a constructor and
 * exposed read-only, and each type carries a FilePath.
 */
using NAudio.Wave;
using System;

namespace LandaLia
{
    public sealed class SdrPlayTransmissionRecordingStartedEventArgs : EventArgs
    {
        public SdrPlayTransmissionRecordingStartedEventArgs(
            double frequencyHz,
            string frequencyMHz,
            string channelName,
            string mode,
            string filePath,
            DateTime startedLocalTime)
        {
            FrequencyHz = frequencyHz;
            // The MHz text is stored as passed and is not computed from frequencyHz, so the two
            // agree only if the caller makes them agree.
            FrequencyMHz = frequencyMHz;
            ChannelName = channelName;
            Mode = mode;
            FilePath = filePath;
            StartedLocalTime = startedLocalTime;
        }

        public double FrequencyHz { get; }
        public string FrequencyMHz { get; }
        public string ChannelName { get; }
        public string Mode { get; }
        public string FilePath { get; }
        public DateTime StartedLocalTime { get; }
    }

    public sealed class SdrPlayTransmissionRecordingStoppedEventArgs : EventArgs
    {
        public SdrPlayTransmissionRecordingStoppedEventArgs(
            string filePath,
            TimeSpan duration,
            long fileSizeBytes,
            bool fileWasSaved,
            bool fileWasDeletedAsTooShort)
        {
            FilePath = filePath;
            Duration = duration;
            FileSizeBytes = fileSizeBytes;
            // The constructor does not check these two flags against each other or against
            // duration; both are kept exactly as given.
            FileWasSaved = fileWasSaved;
            FileWasDeletedAsTooShort = fileWasDeletedAsTooShort;
        }

        public string FilePath { get; }
        public TimeSpan Duration { get; }
        public long FileSizeBytes { get; }
        public bool FileWasSaved { get; }
        public bool FileWasDeletedAsTooShort { get; }
    }

    public sealed class SdrPlayTransmissionRecordingErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Both arguments are stored as passed, with no null check.
        /// </summary>
        public SdrPlayTransmissionRecordingErrorEventArgs(Exception exception, string filePath)
        {
            Exception = exception;
            FilePath = filePath;
        }

        public Exception Exception { get; }
        public string FilePath { get; }
    }

}
