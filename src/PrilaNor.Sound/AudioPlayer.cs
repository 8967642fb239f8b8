/*
 * Plays a WAV file on a named sound card, one sound at a time per player. Play stops any current
 * sound, then builds a reader, an optional looping stream and a volume stage before starting
 * output. The field _output marks the current sound, so the stop handler of a replaced output does
 * not clear its successor's state. Each output disposes its own reader when its playback stops.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PrilaNor.Helper;
using SoundCard;

namespace PrilaNor.Sound
{
    public class AudioEventArgs : EventArgs
    {
        public string FileName { get; }

        public AudioEventArgs(string fileName)
        {
            FileName = fileName;
        }
    }

    /// <summary>
    /// Plays a WAV file once or in a loop on the named output device.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private readonly string _device;
        private readonly LoggerService _logger;
        private readonly object _lock = new object();
        private SoundCardOutput _output;

        public event Action<AudioEventArgs> OnAudioStarted;
        public event Action<AudioEventArgs> OnAudioStopped;

        /// <summary>
        /// Set under the lock; it is true from just before output starts until this output stops or
        /// is replaced.
        /// </summary>
        public bool IsPlaying { get; private set; }

        public AudioPlayer(string device, LoggerService logger)
        {
            _device = device;
            _logger = logger;
        }

        public void PlayOnce(string file, float volume) => Play(file, volume, false);

        public void PlayLoop(string file, float volume) => Play(file, volume, true);

        private void Play(string file, float volume, bool loop)
        {
            // The previous output is told to stop before the new one is built.
            Stop();
            var reader = new WaveFileReader(file);
            SoundCardOutput output = null;
            try
            {
                // VolumeSampleProvider multiplies samples by this factor, so 1 leaves them
                // unchanged.
                var samples = new VolumeSampleProvider((loop ? new LoopStream(reader) : (WaveStream)reader).ToSampleProvider()) { Volume = volume };
                output = new SoundCardOutput(_device);
                output.Init(new SampleToWaveProvider(samples));
            }
            catch
            {
                // After a failed setup, both the output and the reader are released and the error
                // passes to the caller, leaving the player stopped.
                output?.Dispose();
                reader.Dispose();
                throw;
            }
            output.PlaybackStopped += (_, __) =>
            {
                lock (_lock)
                {
                    // Only the current output clears the state; a late callback from a replaced
                    // output must not mark the new sound as stopped.
                    if (_output == output)
                    {
                        _output = null;
                        IsPlaying = false;
                    }
                }
                // Each reader lives until its own playback ends, so a replaced sound's reader is
                // released by its own handler.
                reader.Dispose();
                _logger.LogDebug($"Stopped {file} on {_device}");
                OnAudioStopped?.Invoke(new AudioEventArgs(file));
            };
            lock (_lock)
            {
                // Published before Play, so the stop callback of a very short sound finds its
                // output still current.
                _output = output;
                IsPlaying = true;
            }
            output.Play();
            _logger.LogDebug($"Playing {file} on {_device} at volume {volume}{(loop ? ", looping" : "")}");
            OnAudioStarted?.Invoke(new AudioEventArgs(file));
        }

        public void Stop()
        {
            SoundCardOutput output;
            lock (_lock)
            {
                output = _output;
                _output = null;
                IsPlaying = false;
            }
            // Called outside the lock, so the stop callback, which takes the same lock, is not
            // held up by it.
            output?.Stop();
        }

        public void Dispose() => Stop();

        /// <summary>A sound that starts again at its end.</summary>
        private class LoopStream : WaveStream
        {
            private readonly WaveStream _source;

            public LoopStream(WaveStream source)
            {
                _source = source;
            }

            public override WaveFormat WaveFormat => _source.WaveFormat;
            public override long Length => _source.Length;

            public override long Position
            {
                get => _source.Position;
                set => _source.Position = value;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int total = 0;
                while (total < count)
                {
                    int read = _source.Read(buffer, offset + total, count - total);
                    if (read == 0)
                    {
                        // A source that yields nothing even at position 0 is empty; breaking here
                        // avoids an endless loop.
                        if (_source.Position == 0) break;
                        // Rewinding at the end fills the rest of the buffer from the start, so the
                        // consumer never sees a looped sound end.
                        _source.Position = 0;
                    }
                    total += read;
                }
                return total;
            }
        }
    }
}
