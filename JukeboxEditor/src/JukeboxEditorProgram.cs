/*
 * Starts a Windows Forms application whose main window is a JukeboxEditor, and holds the plain
 * Track and Album records. Adx reads big-endian header fields from an ADX byte array. It then
 * decodes its 4-bit frames into 16-bit PCM samples for a preview. The samples are returned as a
 * complete WAV file in memory.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Generic;

internal static class JukeboxEditorProgram {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new JukeboxEditor());
    }
}

internal class Track {
    public string File, Name, Path;
    public long Offset, Size;
    public double Seconds;
}

internal class Album {
    public string Tab, Title, Folder;
    public List<Track> Tracks = new List<Track>();
}

internal static class Adx {
    private static int Be16(byte[] b, int at) { return (b[at] << 8) | b[at + 1]; }
    /// <summary>
    /// Each byte is widened to uint before shifting, so the result is always non-negative, even
    /// above 2^31.
    /// </summary>
    private static long Be32(byte[] b, int at) { return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | (uint)b[at + 3]; }

    // channels, rate, samples
    public static bool Header(byte[] b, out int channels, out int rate, out long samples) {
        channels = 0; rate = 0; samples = 0;
        // Needs at least 20 bytes starting 0x80 0x00; on failure every output stays zero.
        if (b.Length < 20 || b[0] != 0x80 || b[1] != 0) return false;
        channels = b[7]; rate = (int)Be32(b, 8); samples = Be32(b, 12);
        return channels > 0 && rate > 0;
    }

    // Loop-free ADX to PCM WAV, for the preview.
    public static byte[] ToWav(byte[] b) {
        int channels, rate; long samples;
        if (!Header(b, out channels, out rate, out samples)) throw new InvalidDataException("not an ADX file");
        // Sample data begins at the offset stored in bytes 2–3 plus 4; cut comes from bytes 16–17.
        int start = Be16(b, 2) + 4, cut = Be16(b, 16);
        if (b[4] != 3 || b[5] != 18 || b[6] != 4 || b[19] != 0 || cut == 0 || channels > 8)
            throw new InvalidDataException("an ADX kind the preview cannot play");

        // The decoder's prediction coefficients, from the high-pass cutoff.
        float a = (float)Math.Cos(2 * Math.PI * cut / rate);
        float b1 = 1.4142135f - a, b2 = 0.41421354f;
        float c = (b1 - (float)Math.Sqrt((b1 + b2) * (b1 - b2))) / b2;
        // Both coefficients are fixed point with 12 fractional bits, matching the >> 12 in the
        // decoding step.
        int hist1a = (short)(c * 8192), hist2a = (short)(c * c * -4096);

        MemoryStream data = new MemoryStream();
        BinaryWriter w = new BinaryWriter(data);
        // Reserves 44 bytes for the WAV header, filled in once the data length is known.
        w.Write(new byte[44]);

        // Keeps the last two decoded samples for each channel across frames, since each prediction
        // uses them.
        int[,] prev = new int[channels, 2];
        long done = 0; short[] one = new short[32 * channels];
        // Each pass decodes one 18-byte frame per channel (32 samples each) and stops at the
        // sample count or when a full set of frames no longer fits.
        for (int at = start; done < samples && at + 18 * channels <= b.Length; at += 18 * channels) {
            if (b[at] == 0x80 && b[at + 1] == 0x01) break;       // CRI ADX's end of the stream
            for (int channel = 0; channel < channels; channel++) {
                int frame = at + channel * 18;
                int scale = (short)Be16(b, frame) + 1;
                for (int i = 0; i < 32; i++) {
                    int d = b[frame + 2 + i / 2];
                    // Even i takes the high nibble and odd i the low one; XOR 8 then minus 8 gives
                    // a signed value, so nibble 0xF becomes -1 and 0x7 becomes 7.
                    int code = ((i & 1) != 0 ? d & 0xF : d >> 4) ^ 8;
                    int f = (code - 8) * scale + ((hist1a * prev[channel, 0] + hist2a * prev[channel, 1]) >> 12);
                    f = f > 32767 ? 32767 : f < -32768 ? -32768 : f;
                    prev[channel, 1] = prev[channel, 0]; prev[channel, 0] = f;
                    one[i * channels + channel] = (short)f;
                }
            }
            // Trims the final frame; with 100 samples, done is 96 after three frames, so only 4
            // are written.
            long take = Math.Min(32L, samples - done);
            for (long i = 0; i < take * channels; i++) w.Write(one[i]);
            done += take;
        }
        w.Flush();
        byte[] wav = data.ToArray();
        int len = wav.Length - 44;
        // The stream writes into wav itself, overwriting the reserved header bytes in place.
        using (BinaryWriter h = new BinaryWriter(new MemoryStream(wav))) {
            // 36 + len is the RIFF size: the whole file minus the 8-byte RIFF tag and size.
            h.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); h.Write(36 + len);
            h.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); h.Write(16);
            h.Write((short)1); h.Write((short)channels); h.Write(rate);
            h.Write(rate * channels * 2); h.Write((short)(channels * 2)); h.Write((short)16);
            h.Write(System.Text.Encoding.ASCII.GetBytes("data")); h.Write(len);
        }
        return wav;
    }
}
