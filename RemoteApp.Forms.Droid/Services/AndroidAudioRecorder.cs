/*
 * Captures mono 16-bit PCM at the RTP sample rate from the voice-communication source. Callers
 * pull samples synchronously with Read after Start. Mute stops the current AudioRecord and Unmute
 * restarts the same one. Before the first Start, both do nothing.
 */
using System;
using Android.Media;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using Serilog;

namespace RemoteApp.Forms.Droid.Services
{
    public class AndroidAudioRecorder : IAudioRecorder
    {
        private readonly RtpAudioSettings _rtpAudioSettings;
        private readonly ILogger _logger;
        private const string _tag = "AndroidAudioRecorder";

        private AudioRecord _audioRecord;
        public bool IsEventDriven => false;

        public AndroidAudioRecorder(RtpAudioSettings rtpAudioSettings, ILogger logger)
        {
            _rtpAudioSettings = rtpAudioSettings;
            _logger = logger;
        }

        public void Start()
        {
            var minBufferSize = AudioRecord.GetMinBufferSize(_rtpAudioSettings.SampleRate, ChannelIn.Mono, Encoding.Pcm16bit);
            // Created anew on every Start with the smallest buffer the device allows for this
            // rate; the previous recorder is released first.
            _audioRecord?.Release();
            _audioRecord = new AudioRecord(AudioSource.VoiceCommunication, _rtpAudioSettings.SampleRate, ChannelIn.Mono, Encoding.Pcm16bit, minBufferSize);
            _audioRecord.StartRecording();
        }

        public void Read(short[] buffer)
        {
            // Reads SamplesPerPacket samples into the buffer from index 0, so the buffer must be
            // at least that long. Calling this before Start throws NullReferenceException, because
            // _audioRecord is still null.
            _audioRecord.Read(buffer, 0, _rtpAudioSettings.SamplesPerPacket);
        }

        public void Mute()
        {
            _audioRecord?.Stop();
        }

        public void Unmute()
        {
            _audioRecord?.StartRecording();
        }

        public void RegisterAudioCallback(Action<short[]> audioCallback)
        {
          // Matches IsEventDriven being false; samples are pulled through Read instead.
          throw new InvalidOperationException("Android Audio Recorder doesn't support event driven operation.");
        }
    }
}
