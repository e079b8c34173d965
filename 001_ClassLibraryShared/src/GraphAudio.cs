/*
 * Turns a stream of 16-bit integer samples into 44.1 kHz mono 16-bit audio. CopySamplesFromEphys
 * resamples input into a float CircularBuffer, and the WaveOutPlayer pulls from that buffer
 * through waveFiller. The producer side and the player's callback share only that buffer.
 * CreateResetCircularBuffer must run before anything is copied or played. StartAudio then begins
 * output, and FinishPlaying or CleanUpAfterDone ends it. The Wait methods and AddSilence keep the
 * UI responsive while they poll, pumping DoEvents and sleeping 5 ms per pass.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using WaveLib;

namespace ClassLibraryShared
{
    public class GraphAudio
    {
        /// <summary>
        /// Device format used by StartAudio: 44100 samples per second, 16 bits, one channel.
        /// </summary>
        public const int DEFAULT_AUDIO_RATE = 44100;
        public const int AUDIO_BUFFER_SIZE_IN_BYTES = 2048;
        public const int NUM_AUDIO_BUFFERS = 8;

        public delegate void DrawAudioCursorDelegate();

        /// <summary>
        /// Length of audioSum; the shifting code in CopySamplesFromEphys treats it as two
        /// overlapping averaging windows.
        /// </summary>
        private const int movingWindowSize = 2;    // Number of samples to average

        public WaveOutPlayer waveOutPlayer;
        public bool audioPlaybackStarted { get; private set; }

        /// <summary>
        /// Fractional count of output samples owed to the buffer; it carries between calls so rate
        /// conversion stays continuous across chunks.
        /// </summary>
        double audioPosition;
        int numSummedEphysSamples = 0;
        double[] audioSum = new double[movingWindowSize];
        public double audioVolume = 1;

        int usvUpsampleRatio = 4;
        double[] upsampleBuffer;
        /// <summary>
        /// Last input sample of the previous call, used as the start point for interpolating the
        /// first sample of the next call.
        /// </summary>
        double lastSampleValue;

        public CircularBuffer<float> circularBuffer;
        /// <summary>
        /// Count of samples handed to the device, silence padding included; StartAudio resets it.
        /// </summary>
        public long samplesWritten;

        /// <summary>
        /// Keeps the existing buffer if its capacity already matches and only clears it; otherwise
        /// it builds a new one.
        /// </summary>
        public void CreateResetCircularBuffer(int size)
        {
            audioPosition = 0;
            audioSum[0] = audioSum[1] = 0;
            if (circularBuffer == null || circularBuffer.MaxCapacity != size)
                circularBuffer = new CircularBuffer<float>(size);
            else
                circularBuffer.Clear();
        }

        public void StartAudio()
        {
            samplesWritten = 0;
            try
            {
                waveOutPlayer = new WaveOutPlayer(-1, new WaveFormat(DEFAULT_AUDIO_RATE, 16, 1), AUDIO_BUFFER_SIZE_IN_BYTES, NUM_AUDIO_BUFFERS, waveFiller, null);
                audioPlaybackStarted = true;
            }
            catch (Exception e)
            {
                // On failure the player is null and audioPlaybackStarted keeps its previous value;
                // AddSilence checks for the null player.
                MessageBox.Show("Unable to start audio output: " + e.Message);
                waveOutPlayer = null;
            }
        }

        public void RequestFinishAudio()
        {
            if (waveOutPlayer != null)
                waveOutPlayer.RequestStop();
        }

        public void CleanUpAfterDone()
        {
            waveOutPlayer = null;
            audioPlaybackStarted = false;
        }

        /// <summary>
        /// Player callback: fills sizeInBytes bytes of device memory, two bytes per sample, so 2048
        /// bytes take 1024 samples.
        /// </summary>
        private void waveFiller(IntPtr data, int sizeInBytes)
        {
            byte[] buffer = new byte[sizeInBytes];
            if (circularBuffer == null)
                return;

            int numAudioSamples = sizeInBytes / 2;
            int byteCounter = 0;
            int numAudioSamplesDone = 0;
            while (numAudioSamplesDone < numAudioSamples && !circularBuffer.IsEmpty)
            {
                int curSample = (int)circularBuffer.Remove();
                // The arithmetic shift gives the signed high byte. For 40000, 40000 >> 8 = 156,
                // which is over 127, so the sample clamps to 32767.
                int highByte = curSample >> 8;
                if (highByte > 127)
                {
                    highByte = 127;
                    curSample = 32767;
                }
                else if (highByte < -128)
                {
                    highByte = -128;
                    curSample = -32768;
                }
                // Writes the low byte first, giving little-endian PCM.
                buffer[byteCounter++] = (byte)(curSample & 0xFF);
                buffer[byteCounter++] = (byte)(highByte);
                numAudioSamplesDone++;
                samplesWritten++;
            }
            // Padding runs only when input ran out, so the device always gets a full block; an
            // underrun plays as silence.
            if (circularBuffer.IsEmpty)
            {
                while (numAudioSamplesDone < numAudioSamples)
                {
                    buffer[byteCounter++] = 0;
                    buffer[byteCounter++] = 0;
                    numAudioSamplesDone++;
                    samplesWritten++;
                }
            }
            // Copies the managed block into the unmanaged buffer the player supplied.
            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, data, sizeInBytes);
        }

        /// <summary>
        /// Reads samples from offset up to lastSampleToCopy. A null ephysSamples produces
        /// zero-input samples, which AddSilence relies on when it passes scale 0.
        /// </summary>
        public void CopySamplesFromEphys(double audioToEphysRatio, int lastSampleToCopy, short[] ephysSamples, float scale, int offset)
        {
            // A quarter-scale factor applied to every output sample on both paths.
            scale *= 0.25f;
            int samplesCopied = 0;
            if (audioToEphysRatio < 1)
            {
                // user has asked for a sample rate above 44.1kHz, which is more than the audio can handle
                // so we are going to upsample to 176kHz then average down to the requested rate
                if (upsampleBuffer == null || upsampleBuffer.Length < lastSampleToCopy * usvUpsampleRatio)
                    upsampleBuffer = new double[lastSampleToCopy * usvUpsampleRatio];

                if (ephysSamples != null)
                {
                    // Linear interpolation at positions 0, .25, .5 and .75 between the previous
                    // and the current sample. For a previous value of 0 and a new value of 100
                    // this gives 0, 25, 50, 75.
                    for (int j = 0; j < lastSampleToCopy; j++)
                    {
                        double newEphysSampleValue = (double)ephysSamples[j];
                        for (int i = 0; i < usvUpsampleRatio; i++)
                        {
                            double position = (double)i / usvUpsampleRatio;
                            upsampleBuffer[(j * usvUpsampleRatio) + i] = (lastSampleValue * (1 - position))
                                + (newEphysSampleValue * position);
                        }
                        lastSampleValue = newEphysSampleValue;
                    }
                }
                // Each upsampled value advances the output position by a quarter of the ratio, so
                // the output rate stays the same as without upsampling.
                double audioToEphysRatioWithUpsample = audioToEphysRatio / usvUpsampleRatio;
                // this copy loop is similar to the one in the other half, but incorporates ephys and audio
                // buffer size differences
                for (int i = offset * usvUpsampleRatio; i < lastSampleToCopy * usvUpsampleRatio; i++)
                {
                    // add and average some samples to attempt to cut the original 44kHz sample rate in half
                    if (ephysSamples != null)
                    {
                        // Every value goes into both windows. At output, slot 0 holds the sum
                        // since the last two outputs, while numSummedEphysSamples counts only
                        // since the last one; the later division by 2.0 offsets this.
                        for (int k = 0; k < movingWindowSize; k++)
                        {
                            audioSum[k] += upsampleBuffer[i];
                        }
                    }
                    numSummedEphysSamples++;

                    audioPosition += audioToEphysRatioWithUpsample;
                    if (circularBuffer.IsFull)
                        return;
                    // One output sample is due each time the position passes 1; the fractional
                    // remainder is kept.
                    if (audioPosition >= 1)
                    {
                        audioPosition--;
                        float mySample = (float)((audioSum[0] / (double)numSummedEphysSamples) * (double)scale / 2.0);

                        circularBuffer.Add(mySample);
                        // move elements in array
                        for (int k = 0; k < movingWindowSize - 1; k++)
                        {
                            // Shifts the window: slot 1's sum since the last output becomes slot
                            // 0, and slot 1 restarts at zero.
                            audioSum[k] = audioSum[k + 1];
                        }
                        audioSum[movingWindowSize - 1] = 0;
                        numSummedEphysSamples = 0;
                        samplesCopied++;
                    }
                }
            }
            else
            {
                // Declared outside the loop, so a null input keeps it at 0 for every sample.
                float sample = 0;
                for (int i = offset; i < lastSampleToCopy; i++)
                {
                    if (circularBuffer.IsFull)
                        return;
                    if (ephysSamples != null) 
                        sample = ((float)ephysSamples[i] * scale);

                    // Repeats each input sample by the ratio. With a ratio of 1.5, positions 1.5
                    // and 0.5 emit two copies and leave -0.5; the next sample reaches 1.0 and
                    // emits one, averaging 1.5.
                    audioPosition += audioToEphysRatio;
                    while (audioPosition > 0.0 && !circularBuffer.IsFull)
                    {
                        circularBuffer.Add(sample);
                        samplesCopied++;
                        audioPosition--;
                    }
                }
            }
        }

        /// <summary>
        /// When playing, it waits for the buffer to drain and then for the player to stop;
        /// otherwise it only requests a stop. Either way it cleans up and clears the caller's flag.
        /// </summary>
        public void FinishPlaying(DrawAudioCursorDelegate drawAudioCursor, ref bool AudioButtonPlaying)
        {
            if (AudioButtonPlaying)
            {
                WaitEmpty(drawAudioCursor, ref AudioButtonPlaying);
                RequestFinishAudio();
                while (waveOutPlayer.IsRunning())
                {
                    drawAudioCursor();
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            }
            else // not finished
                RequestFinishAudio();
            CleanUpAfterDone();
            AudioButtonPlaying = false;
        }

        public bool WaitCapacity(int capacityDesired, DrawAudioCursorDelegate drawAudioCursorDelegate, ref bool AudioButtonPlaying)
        {
            // Asking for 100 raises this to 101, and the loop then waits until at least 102 slots
            // are free.
            capacityDesired++;      // so it can't appear to be empty after insertion :-)
            if (circularBuffer.MaxCapacity < capacityDesired)
                return false;   // data won't fit in buffer
            while (circularBuffer.RemainingCapacity <= capacityDesired)
            {
                // Wait for buffer to empty
                drawAudioCursorDelegate();
                Application.DoEvents();
                Thread.Sleep(5);
                // The flag can be cleared by UI events processed in DoEvents; this or a stopped
                // player ends the wait with false.
                if (!AudioButtonPlaying || !waveOutPlayer.IsRunning())
                    return false;   // waiting playback to stop and audio has stopped
            }
            return true;
        }

        public  bool WaitEmpty(DrawAudioCursorDelegate drawAudioCursor, ref bool AudioButtonPlaying)
        {
            // Wait for buffer to empty
            while (!circularBuffer.IsEmpty)
            {
                drawAudioCursor();
                Application.DoEvents();
                Thread.Sleep(5);
                if (!AudioButtonPlaying || !waveOutPlayer.IsRunning())
                    return false;   // waiting playback to stop and audio has stopped
            }
            return true;
        }

        /// <summary>
        /// gapSize is counted in input samples and is converted to audio samples through
        /// audioToEphysRatio.
        /// </summary>
        public void AddSilence(long gapSize, double audioToEphysRatio, ref bool AudioButtonPlaying, DrawAudioCursorDelegate drawAudioCursorDelegate)
        {
            while (gapSize > 0)
            {
                // Splits the gap into pieces of at most 512; 1200 becomes 512, 512 and 176.
                int chunkSize = (int)Math.Min(512, gapSize);
                // Starts playback once free space is no more than twice the next chunk in audio
                // samples, so the buffer is nearly full before the player begins draining it.
                if (!audioPlaybackStarted && circularBuffer.RemainingCapacity <= chunkSize * audioToEphysRatio * 2)
                {
                    StartAudio();
                    if (waveOutPlayer == null)
                    {
                        AudioButtonPlaying = false;
                        return;
                    }
                    audioPlaybackStarted = true;
                }
                if (!WaitCapacity((int)(chunkSize * audioToEphysRatio), drawAudioCursorDelegate, ref AudioButtonPlaying))
                {
                    AudioButtonPlaying = false;
                    return;
                }
                if (!AudioButtonPlaying)
                    return;

                // A null sample array with scale 0 makes every emitted sample zero.
                CopySamplesFromEphys(audioToEphysRatio, chunkSize, null, 0, 0);
                gapSize -= chunkSize;
            }
        }
    }
}
