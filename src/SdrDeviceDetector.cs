/*
 * Probes for SDRplay and RTL-SDR receivers and gathers the findings into one SdrDetectionResult.
 * Detect runs the steps in a fixed order. The SDRplay probe runs first, then the RTL-SDR probe,
 * then SelectDevice picks from the First* entries those probes set. CreateStatusMessage runs last
 * because it reads SelectedDevice. Each probe catches its own exceptions, so one failing library
 * leaves the other probe's findings intact. DetectAsync runs the same work on a thread-pool
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia
{
    /// <summary>
    /// Result of one detection pass; the probes fill it in and Detect then adds the selection and
    /// the status text.
    /// </summary>
    public sealed class SdrDetectionResult
    {
        public DateTime DetectionTimeUtc { get; set; }

        /// <summary>
        /// True only when an SDRplay device reports itself as both RSP1B and available;
        /// FirstSdrPlayDevice is set under the same test, so the two always agree.
        /// </summary>
        public bool HasSdrPlayRsp1B { get; set; }

        public bool HasRtlSdr { get; set; }

        public bool SdrPlayApiAvailable { get; set; }

        public bool RtlSdrLibraryAvailable { get; set; }

        public string SdrPlayError { get; set; } = string.Empty;

        public string RtlSdrError { get; set; } = string.Empty;

        public DetectedSdrDevice? FirstSdrPlayDevice { get; set; }

        public DetectedSdrDevice? FirstRtlSdrDevice { get; set; }

        public DetectedSdrDevice? SelectedDevice { get; set; }

        public string StatusMessage { get; set; } = string.Empty;

        /// <summary>
        /// Holds every SDRplay device the scanner returned, including ones that are not RSP1B or
        /// not available, so it can be non-empty while HasSdrPlayRsp1B is false.
        /// </summary>
        public List<DetectedSdrDevice> SdrPlayDevices { get; } = new();

        public List<DetectedSdrDevice> RtlSdrDevices { get; } = new();

        public bool HasAnyDevice => HasSdrPlayRsp1B || HasRtlSdr;

        public bool HasBothDevices => HasSdrPlayRsp1B && HasRtlSdr;

        /// <summary>
        /// Reports None whenever nothing was selected, including when an Only* preference names a
        /// kind that was not found.
        /// </summary>
        public SdrDeviceType SelectedDeviceType => SelectedDevice?.DeviceType ?? SdrDeviceType.None;
    }

    public sealed class DetectedSdrDevice
    {
        public SdrDeviceType DeviceType { get; set; }

        public int Index { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Manufacturer { get; set; } = string.Empty;

        public string Product { get; set; } = string.Empty;

        public string Serial { get; set; } = string.Empty;

        public bool IsAvailable { get; set; }

        public string ApiVersion { get; set; } = string.Empty;

        /// <summary>
        /// Uses Product when it has text, otherwise Name, and appends the serial in brackets only
        /// when one is present; Product "X" with Serial "7" gives "X [7]", while an empty Product
        /// with Name "Y" and no serial gives "Y".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string baseName = string.IsNullOrWhiteSpace(Product)
                    ? Name
                    : Product;

                if (string.IsNullOrWhiteSpace(Serial))
                {
                    return baseName;
                }

                return $"{baseName} [{Serial}]";
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public static class SdrDeviceDetector
    {
        public static SdrDetectionResult Detect(
            PreferredSdrDevice preferredDevice = PreferredSdrDevice.SdrPlayFirst)
        {
            SdrDetectionResult result = new()
            {
                DetectionTimeUtc = DateTime.UtcNow
            };

            DetectSdrPlay(result);
            DetectRtlSdr(result);

            result.SelectedDevice = SelectDevice(result, preferredDevice);
            result.StatusMessage = CreateStatusMessage(result);

            return result;
        }

        /// <summary>
        /// The token is checked once, before Detect starts: a token that is already cancelled
        /// yields a cancelled task, but a probe that is already running is not interrupted.
        /// </summary>
        public static Task<SdrDetectionResult> DetectAsync(
            PreferredSdrDevice preferredDevice = PreferredSdrDevice.SdrPlayFirst,
            CancellationToken cancellationToken = default)
        {
            return Task.Run(
                () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return Detect(preferredDevice);
                },
                cancellationToken);
        }

        /// <summary>
        /// Marks the API available as soon as the scanner returns, even with zero devices; an
        /// exception from the scanner or from building entries clears that flag, keeps the message
        /// and writes the full exception to Trace.
        /// </summary>
        private static void DetectSdrPlay(SdrDetectionResult result)
        {
            try
            {
                IReadOnlyList<SdrPlayMemoryScanner.SdrPlayDeviceInfo> devices =
                    SdrPlayMemoryScanner.GetConnectedDevices();

                result.SdrPlayApiAvailable = true;

                foreach (SdrPlayMemoryScanner.SdrPlayDeviceInfo device in devices)
                {
                    // ApiVersion is formatted with two decimal places in the current culture, so
                    // 3.1 becomes "3.10" where the decimal separator is a point.
                    result.SdrPlayDevices.Add(
                        new DetectedSdrDevice
                        {
                            DeviceType = SdrDeviceType.SdrPlayRsp1B,
                            Index = device.Index,
                            Name = device.Model,
                            Manufacturer = "SDRplay",
                            Product = device.Model,
                            Serial = device.Serial,
                            IsAvailable = device.IsAvailable,
                            ApiVersion = device.ApiVersion.ToString("F2")
                        });
                }

                result.HasSdrPlayRsp1B = devices.Any(device =>
                    device.IsRsp1B &&
                    device.IsAvailable);

                // Takes the first device, in scanner order, that passes the same
                // RSP1B-and-available test as the flag above, so the selectable SDRplay entry is
                // never an unavailable unit.
                SdrPlayMemoryScanner.SdrPlayDeviceInfo? firstRsp1B = devices.FirstOrDefault(device =>
                    device.IsRsp1B &&
                    device.IsAvailable);

                if (firstRsp1B != null)
                {
                    result.FirstSdrPlayDevice = new DetectedSdrDevice
                    {
                        DeviceType = SdrDeviceType.SdrPlayRsp1B,
                        Index = firstRsp1B.Index,
                        Name = firstRsp1B.Model,
                        Manufacturer = "SDRplay",
                        Product = firstRsp1B.Model,
                        Serial = firstRsp1B.Serial,
                        IsAvailable = firstRsp1B.IsAvailable,
                        ApiVersion = firstRsp1B.ApiVersion.ToString("F2")
                    };
                }
            }
            catch (Exception exception)
            {
                result.SdrPlayApiAvailable = false;
                result.SdrPlayError = exception.Message;

                Trace.WriteLine(
                    $"SDRplay detection error: {exception}");
            }
        }

        /// <summary>
        /// Every device the RTL-SDR scanner lists counts as available. The checked cast throws
        /// OverflowException for an index that does not fit in an int, and the catch below handles
        /// that exception like any other.
        /// </summary>
        private static void DetectRtlSdr(SdrDetectionResult result)
        {
            try
            {
                IReadOnlyList<RtlSdrMemoryScanner.RtlSdrDeviceInfo> devices =
                    RtlSdrMemoryScanner.GetConnectedDevices();

                result.RtlSdrLibraryAvailable = true;

                foreach (RtlSdrMemoryScanner.RtlSdrDeviceInfo device in devices)
                {
                    result.RtlSdrDevices.Add(
                        new DetectedSdrDevice
                        {
                            DeviceType = SdrDeviceType.RtlSdr,
                            Index = checked((int)device.Index),
                            Name = device.Name,
                            Manufacturer = device.Manufacturer,
                            Product = device.Product,
                            Serial = device.Serial,
                            IsAvailable = true
                        });
                }

                result.HasRtlSdr = devices.Count > 0;

                // FirstRtlSdrDevice is set exactly when HasRtlSdr is true, so the flag and the
                // entry always agree.
                RtlSdrMemoryScanner.RtlSdrDeviceInfo? firstDevice =
                    devices.FirstOrDefault();

                if (firstDevice != null)
                {
                    result.FirstRtlSdrDevice = new DetectedSdrDevice
                    {
                        DeviceType = SdrDeviceType.RtlSdr,
                        Index = checked((int)firstDevice.Index),
                        Name = firstDevice.Name,
                        Manufacturer = firstDevice.Manufacturer,
                        Product = firstDevice.Product,
                        Serial = firstDevice.Serial,
                        IsAvailable = true
                    };
                }
            }
            catch (Exception exception)
            {
                result.RtlSdrLibraryAvailable = false;
                result.RtlSdrError = exception.Message;

                Trace.WriteLine(
                    $"RTL-SDR detection error: {exception}");
            }
        }

        /// <summary>
        /// Returns one of the two First* entries or null. With SdrPlayFirst and both present, the
        /// RSP1B wins; with OnlyRtlSdr and only an RSP1B present, the result is null. Enum values
        /// with no case of their own follow the SdrPlayFirst rule.
        /// </summary>
        private static DetectedSdrDevice? SelectDevice(
            SdrDetectionResult result,
            PreferredSdrDevice preference)
        {
            switch (preference)
            {
                case PreferredSdrDevice.RtlSdrFirst:
                    return result.FirstRtlSdrDevice ??
                           result.FirstSdrPlayDevice;

                case PreferredSdrDevice.OnlySdrPlay:
                    return result.FirstSdrPlayDevice;

                case PreferredSdrDevice.OnlyRtlSdr:
                    return result.FirstRtlSdrDevice;

                case PreferredSdrDevice.SdrPlayFirst:
                default:
                    return result.FirstSdrPlayDevice ??
                           result.FirstRtlSdrDevice;
            }
        }

        private static string CreateStatusMessage(SdrDetectionResult result)
        {
            // Checks run in priority order: devices found, then library failures, then the plain
            // no-device text. When both kinds are found the selection is never null, because both
            // First* entries exist and every preference returns one of them.
            if (result.HasSdrPlayRsp1B && result.HasRtlSdr)
            {
                return
                    $"Detected SDRplay RSP1B and RTL-SDR. " +
                    $"Selected: {result.SelectedDevice?.DisplayName}.";
            }

            if (result.HasSdrPlayRsp1B)
            {
                return
                    $"Detected SDRplay RSP1B. " +
                    $"Serial: {result.FirstSdrPlayDevice?.Serial}.";
            }

            if (result.HasRtlSdr)
            {
                return
                    $"Detected RTL-SDR. " +
                    $"Device: {result.FirstRtlSdrDevice?.DisplayName}.";
            }

            // Reached only when no qualifying device was found. For example, an SDRplay API that
            // loads but reports no available RSP1B, together with a failing RTL-SDR library, falls
            // through to the RTL-SDR message.
            if (!result.SdrPlayApiAvailable &&
                !result.RtlSdrLibraryAvailable)
            {
                return
                    "No SDR receiver detected. " +
                    "SDRplay API and RTL-SDR library are unavailable.";
            }

            if (!result.SdrPlayApiAvailable)
            {
                return
                    "No SDR receiver detected. " +
                    "The SDRplay API is not installed or cannot be loaded.";
            }

            if (!result.RtlSdrLibraryAvailable)
            {
                return
                    "No SDR receiver detected. " +
                    "The RTL-SDR library cannot be loaded.";
            }

            // Both libraries loaded, but neither produced a qualifying device.
            return "No supported SDR receiver is connected.";
        }
    }

    public enum SdrDeviceType
    {
        None,
        SdrPlayRsp1B,
        RtlSdr
    }

    /// <summary>
    /// Preference read by SelectDevice; the Only* values never fall back to the other kind of
    /// device.
    /// </summary>
    public enum PreferredSdrDevice
    {
        SdrPlayFirst,
        RtlSdrFirst,
        OnlySdrPlay,
        OnlyRtlSdr
    }
}
