// Stand-in for a sound card's output device: this machine has no sound device. It takes the samples of what it
// plays at the pace a sound card would (in 100 ms blocks) and lets them go; any device name is this one device.
using System;
using System.Threading;
using NAudio.Wave;

namespace SoundCard
{
    public class SoundCardOutput : IDisposable
    {
        private const int BlockMs = 100;
        private IWaveProvider _source;
        private Thread _thread;
        private volatile bool _stopping;

        private readonly string _deviceName;

        public event EventHandler PlaybackStopped;

        public SoundCardOutput(string deviceName)
        {
            _deviceName = deviceName;
        }

        public void Init(IWaveProvider source)
        {
            _source = source;
        }

        public void Play()
        {
            _stopping = false;
            _thread = new Thread(PlayBlocks) { IsBackground = true, Name = "SoundCard " + _deviceName };
            _thread.Start();
        }

        public void Stop() => _stopping = true;

        private void PlayBlocks()
        {
            var buffer = new byte[_source.WaveFormat.AverageBytesPerSecond * BlockMs / 1000 / _source.WaveFormat.BlockAlign * _source.WaveFormat.BlockAlign];
            var next = DateTime.UtcNow;
            int read;
            while (!_stopping && (read = _source.Read(buffer, 0, buffer.Length)) > 0)
            {
                next = next.AddMilliseconds(1000.0 * read / _source.WaveFormat.AverageBytesPerSecond);
                var wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => Stop();
    }
}
