/*
 * Plays 16-bit mono PCM at the RTP sample rate through an Android AudioTrack. Incoming blocks are
 * gathered in a buffer sized to the track's minimum and written only when it is full. The
 * constructor sets speakerphone from preferences and starts the track, and a preferences-changed
 * handler keeps speakerphone in step afterwards. Mute and Unmute switch audio focus through Stop
 * and Start only when the mute state changes. While muted, Play drops its data and only delays.
 */
using System;
using System.Threading.Tasks;
using global::Android.Content;
using global::Android.Media;
using global::Android.OS;
using global::Android.Runtime;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using Java.Lang;
using AudioFormat = global::Android.Media.AudioFormat;
using Math = System.Math;

namespace RemoteApp.Forms.Droid.Services
{
  public class AndroidAudioPlayer : Java.Lang.Object, IAudioPlayer, AudioManager.IOnAudioFocusChangeListener
  {
    private readonly AudioTrack _audioTrack;
    private readonly AudioManager _audioManager;
    private readonly IEditablePreferences _sharedEditablePreferences;
    private readonly RtpAudioSettings _rtpAudioSettings;
    private bool _muted;
    /// <summary>
    /// Holds samples not yet written to the track; _amountOfDataInBuffer counts how many of its
    /// slots are filled, from index 0.
    /// </summary>
    private short[] _buffer;
    private int _amountOfDataInBuffer;

    public bool IsEventDriven => false;

    public AndroidAudioPlayer(AudioManager audioManager, IEditablePreferences sharedEditablePreferences, RtpAudioSettings rtpAudioSettings)
    {
      _sharedEditablePreferences = sharedEditablePreferences;
      _audioManager = audioManager;
      _rtpAudioSettings = rtpAudioSettings;
      sharedEditablePreferences.PreferencesChanged += SharedPreferences_PreferencesChanged;

      audioManager.Mode = Mode.Normal;
      audioManager.SpeakerphoneOn = sharedEditablePreferences.UseSpeakerphone;
      var minBufferSize = AudioTrack.GetMinBufferSize(_rtpAudioSettings.SampleRate, ChannelOut.Mono, global::Android.Media.Encoding.Pcm16bit);
      // GetMinBufferSize returns a size in bytes, and each 16-bit sample takes two bytes, so
      // halving it gives the length in samples.
      _buffer = new short[minBufferSize / 2];

      _audioTrack = new AudioTrack.Builder()
        .SetAudioAttributes(new AudioAttributes.Builder()
          .SetUsage(AudioUsageKind.Media)
          .SetContentType(AudioContentType.Speech)
          .SetFlags(AudioFlags.LowLatency)
          .Build())
        .SetAudioFormat(new AudioFormat.Builder()
          .SetEncoding(global::Android.Media.Encoding.Pcm16bit)
          .SetChannelMask(ChannelOut.Mono)
          .SetSampleRate(_rtpAudioSettings.SampleRate)
          .Build())
        .Build();

      _audioTrack.Play();
    }

    private void SharedPreferences_PreferencesChanged(object sender, System.EventArgs e)
    {
      _audioManager.SpeakerphoneOn = _sharedEditablePreferences.UseSpeakerphone;
    }

    /// <summary>
    /// Writes each sample little-endian, low byte first, so buffer must be at least twice as long
    /// as data.
    /// </summary>
    private void ToByteArray(short[] data, byte[] buffer)
    {
      for (var i = 0; i < data.Length; i++)
      {
        buffer[i * 2] = (byte)data[i];
        buffer[i * 2 + 1] = (byte)(data[i] >> 8);
      }
    }

    public async Task Play(short[] data)
    {
      if (_muted)
      {
        // If we are muted, just sleep for time approximatly equal to the waiting time imposed by the WRITE_BLOCKING flag when audio is playing.
        await Task.Delay(20);
        return;
      }

      // If data fits, it is appended. Otherwise the buffer is topped up, written and reset, and
      // the rest starts a new fill. Example: buffer 960, holding 900, data 160: 60 are copied, 960
      // are written, the count resets to 0, then 100 are copied to the start.
      var bufferSpace = _buffer.Length - _amountOfDataInBuffer;
      var amountToCopy = Math.Min(data.Length, bufferSpace);

      Array.Copy(data, 0, _buffer, _amountOfDataInBuffer, amountToCopy);
      _amountOfDataInBuffer += amountToCopy;

      if (_amountOfDataInBuffer == _buffer.Length)
      {
          _audioTrack.Write(_buffer, 0, _buffer.Length);
          // Yields after the track write so other queued work can run before the next packet is
          // handled.
          await Task.Yield();
          _amountOfDataInBuffer = 0;
      }

      var amountRemaining = data.Length - amountToCopy;
      // A remainder exists only when the buffer was just filled, written and reset, so copying it
      // to index 0 overwrites nothing pending.
      if (amountRemaining > 0)
      {
        Array.Copy(data, amountToCopy, _buffer, 0, amountRemaining);
        _amountOfDataInBuffer += amountRemaining;
      }
    }

    public void Start()
    {
      _audioManager.Mode = Mode.Normal;

      // Audio focus requests are made only on Android 8.0 (API 26) and later; older devices just
      // get the mode reset.
      if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
      {
        var focusRequestBuilder = new AudioFocusRequestClass.Builder(AudioFocus.Gain);

        _audioManager.RequestAudioFocus(focusRequestBuilder.Build());
      }
    }

    public void Stop()
    {
      _audioManager.Mode = Mode.Normal;

      if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
      {
        var focusRequestBuilder = new AudioFocusRequestClass.Builder(AudioFocus.Gain);

        // Abandons focus using a newly built request with the same Gain setting, not the object
        // passed to RequestAudioFocus.
        _audioManager.AbandonAudioFocusRequest(focusRequestBuilder.Build());
      }
    }

    /// <summary>
    /// Focus changes are ignored, so playback goes on whatever other apps do.
    /// </summary>
    public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
    {
    }

    public void RegisterAudioCallback(Func<(short[] buffer, Action<JitterBufferEntry> returnfunc, JitterBufferEntry entry)> audioCallback)
    {
      // Matches IsEventDriven being false; callers are expected to push samples through Play.
      throw new PlatformNotSupportedException("Event driven audio is not supported on android, use synchronous playback instead.");
    }

    public void Mute()
    {
      // Stop runs only on the first Mute, so repeated calls don't abandon focus again.
      if (!_muted)
      {
        Stop();
      }
      _muted = true;
    }

    public void Unmute()
    {
      if (_muted)
      {
        Start();
      }
      _muted = false;
    }
  }
}
