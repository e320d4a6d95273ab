/*
 * Tests Wave's reading of WAV files into 48 kHz mono 16-bit samples, and its writing of clips.
 * Each test has File_ build a WAV in a temp folder unique to the test instance, then passes its
 * path to Wave.ReadMono48k. The returned samples are compared with a 16-bit ramp or a known
 * constant. Dispose deletes the folder and everything in it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// Wave as VoiceEditor.Add uses it: any WAV in, 48 kHz mono clip out.
public class WaveTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "wave-" + Guid.NewGuid().ToString("N"));

    public WaveTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    // A RIFF/WAVE file; extensible puts the format in a WAVE_FORMAT_EXTENSIBLE header, and extra
    // adds an odd-sized chunk, with its pad byte, before the data.
    string File_(string name, int format, int channels, int rate, int bits, byte[] data, bool extensible = false, bool extra = false)
    {
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        // The RIFF size field is written as 0, not as the real file length.
        w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(extensible ? 40 : 16);
        w.Write((short)(extensible ? 0xFFFE : format)); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        // This writes cbSize 22, the valid bits, a channel mask of 0, and the real format code as
        // the first two bytes of the sub-format GUID, then 14 zero bytes. That makes the 24 bytes
        // beyond the basic 16.
        if (extensible) { w.Write((short)22); w.Write((short)bits); w.Write(0); w.Write((short)format); w.Write(new byte[14]); }
        // The chunk declares 3 bytes, and a zero pad byte follows so that the data chunk starts on
        // an even offset.
        if (extra) { w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); }
        w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, m.ToArray());
        return path;
    }

    /// <summary>
    /// The ramp is 200 samples from -30000 up to 29700 in steps of 300, all within short range.
    /// </summary>
    static short[] Ramp() { return Enumerable.Range(0, 200).Select(i => (short)(i * 300 - 30000)).ToArray(); }

    [Fact]
    public void StereoAt44kHzComesBackAsAveragedMonoAt48kHz()
    {
        // 441 frames at 44.1 kHz make 10 ms, which at 48 kHz is 480 samples. The left channel
        // holds 1000 and the right 3000, so each mono sample should average to 2000.
        byte[] data = new byte[441 * 4];
        for (int i = 0; i < 441; i++) { BitConverter.GetBytes((short)1000).CopyTo(data, i * 4); BitConverter.GetBytes((short)3000).CopyTo(data, i * 4 + 2); }
        short[] mono = Wave.ReadMono48k(File_("stereo.wav", 1, 2, 44100, 16, data));
        Assert.Equal(480, mono.Length);
        Assert.All(mono, s => Assert.Equal(2000, s));
    }

    [Fact]
    public void EightTwentyFourBitAndFloatMatchTheir16BitTwin()
    {
        short[] ramp = Ramp();
        short[] twin = Wave.ReadMono48k(File_("16.wav", 1, 1, 48000, 16, ramp.SelectMany(BitConverter.GetBytes).ToArray()));
        Assert.Equal(ramp, twin);
        // Unsigned 8-bit keeps only the high byte plus a bias of 128, so -30000 becomes -118 + 128
        // = 10. The read-back value may fall up to 256 below the twin.
        byte[] eight = ramp.Select(s => (byte)((s >> 8) + 128)).ToArray();
        // Little-endian 24-bit puts 0x80 in the low byte under the 16-bit sample, so reading it
        // back may round up by one.
        byte[] twentyFour = ramp.SelectMany(s => new byte[] { 0x80, (byte)s, (byte)(s >> 8) }).ToArray();
        byte[] floats = ramp.SelectMany(s => BitConverter.GetBytes(s / 32768f)).ToArray();
        Assert.All(Wave.ReadMono48k(File_("8.wav", 1, 1, 48000, 8, eight)).Zip(twin, (a, b) => a - b), d => Assert.InRange(d, -256, 0));
        Assert.All(Wave.ReadMono48k(File_("24.wav", 1, 1, 48000, 24, twentyFour)).Zip(twin, (a, b) => a - b), d => Assert.InRange(d, 0, 1));
        Assert.Equal(twin, Wave.ReadMono48k(File_("float.wav", 3, 1, 48000, 32, floats)));
    }

    [Fact]
    public void ExtensibleHeaderAndAChunkBeforeDataAreRead()
    {
        short[] ramp = Ramp();
        byte[] data = ramp.SelectMany(BitConverter.GetBytes).ToArray();
        Assert.Equal(ramp, Wave.ReadMono48k(File_("ext.wav", 1, 1, 48000, 16, data, true, true)));
    }

    [Fact]
    public void WhatIsNotAReadableWavThrowsWithAReason()
    {
        string text = Path.Combine(dir, "notes.wav");
        File.WriteAllText(text, "just some text, renamed");
        Assert.Contains("not a WAV", Assert.Throws<InvalidDataException>(() => Wave.ReadMono48k(text)).Message);
        string full = File_("cut.wav", 1, 1, 48000, 16, new byte[8]);
        // Keeping 30 bytes cuts the file inside the 16-byte fmt body, which ends at byte 36.
        File.WriteAllBytes(full, File.ReadAllBytes(full).Take(30).ToArray());
        Assert.Contains("truncated", Assert.Throws<InvalidDataException>(() => Wave.ReadMono48k(full)).Message);
        // Format code 2 with 4 bits is Microsoft ADPCM, a compressed format.
        string adpcm = File_("adpcm.wav", 2, 1, 22050, 4, new byte[8]);
        Assert.Contains("unsupported", Assert.Throws<InvalidDataException>(() => Wave.ReadMono48k(adpcm)).Message);
    }

    [Fact]
    public void WrittenClipReadsBackTheSameSamples()
    {
        string path = Path.Combine(dir, "clip.wav");
        Wave.Write(path, Ramp());
        // A 44-byte header is followed by 200 samples of 2 bytes each.
        Assert.Equal(44 + 400, new FileInfo(path).Length);
        Assert.Equal(Ramp(), Wave.ReadMono48k(path));
    }
}
