/*
 * Scales 16-bit audio packets in place by an adaptive gain, then adapts that gain from each
 * packet's own level. Each ApplyInPlace call multiplies and clamps every sample by the current
 * gain while summing the squares of the original samples, then hands the packet RMS to UpdateGain.
 * UpdateGain stores it in a ring of recent values, takes the 20th largest, and moves the gain
 * toward the ratio of a fixed target RMS to that value, rising slowly and falling quickly.
 */
using System;

namespace HeadExtension.Core.Services
{
    public class AutomaticGainControl : IGainControl
    {
        /// <summary>
        /// Starts at unity; growth steps only raise it and reductions are clamped back to 1, so it
        /// stays at or above 1.
        /// </summary>
        private float _gain = 1;

        private const float GainGrowthRate = 0.01f;
        private const float GainReductionRate = 0.2f;

        private const int HistoryInSeconds = 10;

        private const int PacketsPerSecond = 50;

        private const float ScaleFactor = 0.2f;

        private const float AmplitudeToRmsFactor = 0.7071f; // 1/sqrt(2) i.e. sine 
        private const float IdealRms = 4633.7676f;
        // Playback gain will be FAR too high if we rely on too few large packets from the client
        private const int PacketsToIgnore = 20;

        private int _packetRmsHistoryIndex;
        /// <summary>
        /// Ring of 500 packet RMS values (10 s at 50 packets per second); slots not yet written
        /// stay 0.
        /// </summary>
        private readonly short[] _packetRmsHistory = new short[PacketsPerSecond*HistoryInSeconds];

        private int[] _largestBuffer = new int[PacketsToIgnore];

        public void ApplyInPlace(short[] data)
        {
            // find the RMS of this packet for gain calculation
            float packetSqTotal = 0;

            // avoid boxing and just loop inline
            for (var i = 0; i < data.Length; ++i)
            {
                var sample = data[i];
                packetSqTotal += sample*sample;
                // apply to each sample as we loop through
                var scaled = sample*_gain;
                // Clamping to the short range makes loud samples saturate instead of wrapping when
                // cast.
                if (scaled > short.MaxValue) scaled = short.MaxValue;
                else if (scaled < short.MinValue) scaled = short.MinValue;
                data[i] = (short)scaled;
            }

            // Uses the unscaled samples, so the gain reacts to the input level rather than to its
            // own output.
            var packetRms = (short)Math.Sqrt(packetSqTotal / data.Length);
            UpdateGain(packetRms);
        }

        // approximation as we don't want the cost of sorting in this context
        private void FindNthLargest(int[] largest)
        {
            for (var i = 0; i < largest.Length; ++i)
            {
                largest[i] = 0;
            }

            // Keeps largest in descending order: each history value goes into the first slot it
            // beats, and the shift drops the smallest.
            for (var pos = 0; pos < _packetRmsHistory.Length; ++pos)
            {
                for (var index = 0; index < largest.Length; ++index)
                {
                    var currentRms = _packetRmsHistory[pos];
                    var currentLargest = largest[index];
                    if (currentRms <= currentLargest) continue;
                    RightShift(largest, index);
                    largest[index] = currentRms;
                    break;

                }
            }
        }

        private void RightShift(int[] largest, int start)
        {
            var valueToInsert = largest[start];
            for (var i = start + 1; i < largest.Length; ++i)
            {
                var toReplace = largest[i];
                largest[i] = valueToInsert;
                valueToInsert = toReplace;
            }
        }

        private void UpdateGain(short packetRms)
        {
            _packetRmsHistory[_packetRmsHistoryIndex] = packetRms;
            _packetRmsHistoryIndex = (_packetRmsHistoryIndex + 1)%_packetRmsHistory.Length;
            FindNthLargest(_largestBuffer);
            // The last slot holds the 20th largest RMS, so a few loud outlier packets cannot set
            // the gain alone.
            var nthLargestRms = _largestBuffer[_largestBuffer.Length - 1];

            // For example, an nth-largest RMS of 2000 gives a ratio of about 2.317; from a gain of
            // 1, one growth step gives about 1.0132.
            var ratioToMax = nthLargestRms == 0 ? 1 : IdealRms/nthLargestRms;

            if (ratioToMax > _gain)
            {
                _gain += (ratioToMax - _gain) * GainGrowthRate;
                return;
            }

            if (ratioToMax < _gain)
            {
                _gain -= (_gain - ratioToMax)*GainReductionRate;
            }

            // never reduce
            if (_gain < 1.0f)
            {
                _gain = 1.0f;
            }
        }
    }
}
