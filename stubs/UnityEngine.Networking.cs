// Stand-in for the engine's audio clips and web requests (UnityEngine, UnityEngine.Networking): an
// AudioClip holds interleaved float samples in memory; UnityWebRequestMultimedia.GetAudioClip reads a
// file:// URI at once when sent; DownloadHandlerAudioClip.GetContent decodes the bytes for real by
// AudioType: WAV is parsed here (RIFF chunks; PCM 8/16/24/32-bit, IEEE float 32/64-bit), Ogg Vorbis
// decoding hands on to NVorbis (NuGet 0.10.5) and MP3 decoding hands on to NLayer (NuGet 3.0.1).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14,
        S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24
    }

    public sealed class AudioClip : Object
    {
        /// <summary>Length in sample frames (samples per channel).</summary>
        internal int Samples { get; private set; }
        internal int Channels { get; private set; }
        internal int Frequency { get; private set; }
        /// <summary>Interleaved samples, Samples * Channels long.</summary>
        internal float[] Data { get; private set; }

        public float length { get { return Frequency > 0 ? (float)Samples / Frequency : 0f; } }

        /// <summary>
        /// stream is ignored here, and every clip holds all its samples in memory; the engine,
        /// given stream true, fills a streamed clip through a reader callback instead.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, Samples = lengthSamples, Channels = channels, Frequency = frequency,
                Data = new float[(long)lengthSamples * channels]
            };
        }

        /// <summary>
        /// Copies interleaved samples in from frame offsetSamples; what does not fit is dropped.
        /// False when data is null or the offset lies outside the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            long start = (long)offsetSamples * Channels;
            if (data == null || offsetSamples < 0 || start > Data.Length) return false;
            Array.Copy(data, 0, Data, start, Math.Min(data.Length, Data.Length - start));
            return true;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal readonly string Url;
        internal readonly AudioType Type;
        internal byte[] Bytes;
        bool sent, disposed;

        internal UnityWebRequest(string url, AudioType type) { Url = url; Type = type; }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Does the whole request at once: the operation returned is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent");
            sent = true;
            try
            {
                var uri = new Uri(Url);
                if (!uri.IsFile) throw new NotSupportedException("only file:// URIs are supported, not '" + Url + "'");
                Bytes = File.ReadAllBytes(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                      e is ArgumentException || e is UriFormatException ||
                                      e is NotSupportedException || e is System.Security.SecurityException)
            {
                result = Result.ConnectionError;
                error = "Cannot read file: " + e.Message;
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose() { disposed = true; Bytes = null; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal readonly UnityWebRequest Request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { Request = request; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>
        /// Decodes the downloaded bytes by the request's AudioType. Throws InvalidOperationException
        /// for a request that did not succeed, InvalidDataException for empty or undecodable data.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (www.result != UnityWebRequest.Result.Success || www.Bytes == null)
                throw new InvalidOperationException("Cannot get an audio clip: the request did not succeed (" +
                                                    (www.error ?? www.result.ToString()) + ")");
            byte[] b = www.Bytes;
            if (b.Length == 0) throw new InvalidDataException("the audio data is empty (0 bytes)");
            float[] data; int channels, rate;
            // Only WAV, Ogg Vorbis and MPEG decode here, while the engine also accepts other types
            // such as AIFF. Every other type throws InvalidDataException.
            switch (www.Type)
            {
                case AudioType.WAV: data = AudioDecoders.Wav(b, out channels, out rate); break;
                case AudioType.OGGVORBIS: data = AudioDecoders.Ogg(b, out channels, out rate); break;
                case AudioType.MPEG: data = AudioDecoders.Mp3(b, out channels, out rate); break;
                default: throw new InvalidDataException("audio type " + www.Type + " is not supported");
            }
            int frames = channels > 0 ? data.Length / channels : 0;
            if (frames == 0 || rate <= 0)
                throw new InvalidDataException("the " + www.Type + " data holds no audio samples");
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(www.Url).LocalPath),
                                        frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    internal static class AudioDecoders
    {
        internal static float[] Wav(byte[] b, out int channels, out int rate)
        {
            if (b.Length < 12 || Id(b, 0) != "RIFF" || Id(b, 8) != "WAVE")
                throw new InvalidDataException("not a valid WAV file (no RIFF/WAVE header)");
            int format = 0, bits = 0; channels = 0; rate = 0;
            long dataAt = -1, dataLen = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Id(b, pos);
                long size = BitConverter.ToUInt32(b, (int)pos + 4);
                pos += 8;
                long avail = Math.Min(size, b.Length - pos); // a truncated last chunk keeps what is there
                if (id == "fmt ")
                {
                    if (avail < 16) throw new InvalidDataException("not a valid WAV file (fmt chunk too short)");
                    int p = (int)pos;
                    format = BitConverter.ToUInt16(b, p);
                    channels = BitConverter.ToUInt16(b, p + 2);
                    rate = BitConverter.ToInt32(b, p + 4);
                    bits = BitConverter.ToUInt16(b, p + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the real format code leads the SubFormat GUID.
                    if (format == 0xFFFE && avail >= 26) format = BitConverter.ToUInt16(b, p + 24);
                }
                else if (id == "data" && dataAt < 0) { dataAt = pos; dataLen = avail; }
                pos += size + (size & 1); // chunks are padded to an even length
            }
            if (channels <= 0 || rate <= 0 || dataAt < 0)
                throw new InvalidDataException("not a valid WAV file (missing fmt or data chunk)");
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool flt = format == 3 && (bits == 32 || bits == 64);
            if (!pcm && !flt)
                throw new InvalidDataException("unsupported WAV encoding (format 0x" + format.ToString("X4") +
                                               ", " + bits + "-bit)");
            int size1 = bits / 8;
            long count = dataLen / ((long)size1 * channels) * channels;
            var outp = new float[count];
            for (long i = 0; i < count; i++)
            {
                int p = (int)(dataAt + i * size1);
                outp[i] = flt ? (bits == 32 ? BitConverter.ToSingle(b, p) : (float)BitConverter.ToDouble(b, p))
                    : bits == 8 ? (b[p] - 128) / 128f
                    : bits == 16 ? BitConverter.ToInt16(b, p) / 32768f
                    : bits == 24 ? ((b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) >> 8) / 8388608f
                    : BitConverter.ToInt32(b, p) / 2147483648f;
            }
            return outp;
        }

        internal static float[] Ogg(byte[] b, out int channels, out int rate)
        {
            try
            {
                using (var r = new NVorbis.VorbisReader(new MemoryStream(b, false), false))
                {
                    channels = r.Channels; rate = r.SampleRate;
                    return ReadAll(r.ReadSamples, channels);
                }
            }
            catch (Exception e) when (!(e is InvalidDataException))
            {
                throw new InvalidDataException("not a valid Ogg Vorbis file: " + e.Message, e);
            }
        }

        internal static float[] Mp3(byte[] b, out int channels, out int rate)
        {
            try
            {
                using (var m = new NLayer.MpegFile(new MemoryStream(b, false)))
                {
                    channels = m.Channels; rate = m.SampleRate;
                    return ReadAll(m.ReadSamples, channels);
                }
            }
            catch (Exception e) when (!(e is InvalidDataException))
            {
                throw new InvalidDataException("not a valid MP3 file: " + e.Message, e);
            }
        }

        /// <summary>Calls read(buffer, offset, count) until it gives 0; returns all samples read.</summary>
        static float[] ReadAll(Func<float[], int, int, int> read, int channels)
        {
            if (channels <= 0) throw new InvalidDataException("the stream reports " + channels + " channels");
            var all = new float[1 << 16];
            int n = 0, chunk = 4096 * channels, got;
            while (true)
            {
                if (all.Length - n < chunk) Array.Resize(ref all, Math.Max(all.Length * 2, n + chunk));
                if ((got = read(all, n, chunk)) <= 0) break;
                n += got;
            }
            Array.Resize(ref all, n);
            return all;
        }

        static string Id(byte[] b, long at) { return Encoding.ASCII.GetString(b, (int)at, 4); }
    }
}
