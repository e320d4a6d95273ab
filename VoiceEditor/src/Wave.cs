using System;
using System.IO;
using System.Text;

// Reads a PCM or float WAV of any channel count and rate as the 16-bit mono 48 kHz
// samples the game plays, and writes such samples back as a plain WAV.
static class Wave
{
    const int Rate = 48000;

    public static short[] ReadMono48k(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("not a WAV file");
        int format = -1, channels = 0, rate = 0, bits = 0;
        long dataAt = -1, dataSize = 0;
        // Chunks are an id and a size, then the body and a pad byte when the size is odd.
        for (long at = 12; at + 8 <= b.Length; )
        {
            string id = Encoding.ASCII.GetString(b, (int)at, 4);
            long size = BitConverter.ToUInt32(b, (int)at + 4);
            if (id == "fmt ")
            {
                if (size < 16 || at + 24 > b.Length) throw new InvalidDataException("truncated format chunk");
                format = BitConverter.ToUInt16(b, (int)at + 8);
                channels = BitConverter.ToUInt16(b, (int)at + 10);
                rate = BitConverter.ToInt32(b, (int)at + 12);
                bits = BitConverter.ToUInt16(b, (int)at + 22);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                // subformat GUID, 24 bytes into the chunk.
                if (format == 0xFFFE)
                {
                    if (size < 40 || at + 34 > b.Length) throw new InvalidDataException("truncated format chunk");
                    format = BitConverter.ToUInt16(b, (int)at + 32);
                }
            }
            else if (id == "data")
            {
                dataAt = at + 8;
                // A size past the end of the file, as a cut-off recording has, is read up to the end.
                dataSize = Math.Min(size, b.Length - dataAt);
            }
            at += 8 + size + (size & 1);
        }
        if (format < 0) throw new InvalidDataException("no format chunk");
        if (dataAt < 0) throw new InvalidDataException("no data chunk");
        bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
        if (!(pcm || format == 3 && bits == 32) || channels == 0 || rate <= 0)
            throw new InvalidDataException("unsupported encoding (format " + format + ", " + bits + " bits)");

        // Each frame is mixed to one value on the 16-bit scale, the average of its channels.
        int width = bits / 8;
        long frames = dataSize / (width * channels);
        double[] mono = new double[frames];
        for (long f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int at = (int)(dataAt + (f * channels + c) * width);
                if (format == 3) sum += BitConverter.ToSingle(b, at) * 32768.0;
                else if (bits == 8) sum += (b[at] - 128) * 256.0;
                else if (bits == 16) sum += BitConverter.ToInt16(b, at);
                else if (bits == 24) sum += ((b[at] << 8) | (b[at + 1] << 16) | (b[at + 2] << 24)) / 65536.0;
                else sum += BitConverter.ToInt32(b, at) / 65536.0;
            }
            mono[f] = sum / channels;
        }

        // Linear interpolation between the two nearest source frames; 48 kHz stays as it is.
        long count = rate == Rate ? frames : frames * Rate / rate;
        short[] data = new short[count];
        for (long i = 0; i < count; i++)
        {
            double pos = (double)i * rate / Rate;
            long j = (long)pos;
            double next = j + 1 < frames ? mono[j + 1] : mono[j];
            double value = Math.Round(mono[j] + (next - mono[j]) * (pos - j));
            data[i] = (short)Math.Max(-32768, Math.Min(32767, value));
        }
        return data;
    }

    // A 16-bit mono 48 kHz PCM WAV with the plain 44-byte header.
    public static void Write(string path, short[] data)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + data.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(Rate);
            w.Write(Rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data.Length * 2);
            foreach (short s in data) w.Write(s);
        }
    }
}
