/*
 * Holds the per-request limits and checks a simulation's timing, equipment count and
 * recorded-state count against them. ValidateRequest first validates the limits themselves, then
 * derives the step count with Steps and the state count with States, and throws
 * InvalidDataException at the first limit that is exceeded.
 */
using System;
using System.IO;

namespace FENTEVIK.Exchange
{
    /// <summary>Processing limits for one simulation request.</summary>
    public sealed class ProcessingLimits
    {
        public int MaxSteps { get; set; } = 10000;
        public int MaxEquipment { get; set; } = 30;
        public int MaxRecordedStates { get; set; } = 500;
        public int MaxRuntimeSeconds { get; set; } = 120;
        public int MaxRunsPerDay { get; set; } = 5;
        public int MaxRuntimeSecondsPerDay { get; set; } = 600;
        public int MaxRecordingMB { get; set; } = 60;
        public int MemoryMB { get; set; } = 2048;

        public void Validate()
        {
            // Runtime must be 60 to 604800 seconds in whole minutes (90 fails, 120 passes), and
            // the daily runtime must cover at least one run.
            if (MaxSteps < 1 || MaxSteps > 10000000 || MaxEquipment < 1 ||
                MaxRecordedStates < 2 || MaxRecordedStates > 1000001 ||
                MaxRuntimeSeconds < 60 || MaxRuntimeSeconds > 604800 ||
                MaxRuntimeSeconds % 60 != 0 || MaxRunsPerDay < 1 ||
                MaxRuntimeSecondsPerDay < MaxRuntimeSeconds ||
                MaxRecordingMB < 1 || MaxRecordingMB > 4096 ||
                MemoryMB < 512 || MemoryMB > 32768)
            {
                throw new InvalidDataException("Invalid processing limits. Runtime must be a whole number of minutes; daily time must cover one run.");
            }
        }

        /// <summary>Computes the checked step count for the given timing.</summary>
        public static long Steps(double duration, double step)
        {
            if (!Positive(duration) || !Positive(step))
            {
                throw new InvalidDataException("Choose finite, positive simulation timing values.");
            }
            // The step count rounds up, so 3600 / 7 = 514.29 gives 515 steps, and it must lie
            // between 1 and 1,000,000,000.
            return CheckedCount(Math.Ceiling(duration / step));
        }

        /// <summary>Counts the states recorded for the given timing and recording interval.</summary>
        public static long States(double duration, double step, double interval)
        {
            long steps = Steps(duration, step);
            if (!Positive(interval))
            {
                throw new InvalidDataException("Choose a finite, positive recording interval.");
            }
            // When every step is recorded, the initial state adds one more, so 10 steps give 11
            // states.
            if (interval <= step) return steps + 1;
            const double tolerance = 1e-9;
            // The tolerance absorbs floating-point error so that an exact multiple is not floored
            // one short. With the manifest defaults of 3600, 1 and 300 this gives 3600 steps and
            // floor(3599 / 300) = 11 records, so the result is min(3601, 2 + 11) = 13.
            double records = Math.Floor((steps - 1) * step / interval + tolerance);
            return Math.Min(steps + 1, 2 + (long)records);
        }

        /// <summary>
        /// Rejects zero, negatives, NaN and both infinities.
        /// </summary>
        private static bool Positive(double x) { return x > 0 && !double.IsNaN(x) && !double.IsInfinity(x); }
        private static long CheckedCount(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x) || x < 1 || x > 1000000000)
            {
                throw new InvalidDataException("Simulation timing exceeds the supported range.");
            }
            return (long)x;
        }

        public void ValidateRequest(double duration, double step, double interval, int equipment)
        {
            // The limits are checked before use, so a malformed policy entry fails even for a
            // small request.
            Validate();
            if (Steps(duration, step) > MaxSteps)
            {
                throw new InvalidDataException("Simulation exceeds the processing limit of " +
                    MaxSteps + " steps. Reduce duration or increase the time step.");
            }
            if (equipment > MaxEquipment)
            {
                throw new InvalidDataException("Circuit exceeds the processing limit of " + MaxEquipment + " equipment items.");
            }
            if (States(duration, step, interval) > MaxRecordedStates)
            {
                throw new InvalidDataException("Recording exceeds the limit of " + MaxRecordedStates +
                    " states. Increase the recording interval.");
            }
        }
    }
}
