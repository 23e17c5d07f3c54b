/*
 * Decodes an embedded RIFF wave stream into a Unity AudioClip by walking its chunks. The fmt chunk
 * supplies channels, rate and bit depth, data supplies the samples, and other chunks are skipped.
 * Only 16-bit data is accepted; each sample is scaled into Unity's float range.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ShockwaveGrenade;

// A small reader for the embedded 16-bit PCM wave files.
internal static class Wav
{
    public static AudioClip Load(Stream s, string name)
    {
        if (s == null)
        {
            Plugin.Log.LogError($"Shockwave: sound {name} is missing.");
            return null;
        }
        // The stream is disposed here, so callers hand it over.
        using (s)
        using (var reader = new BinaryReader(s))
        {
            // "RIFF", file size, "WAVE"
            reader.ReadBytes(12);
            // These defaults apply when no fmt chunk comes before data.
            int channels = 1;
            int rate = 44100;
            int bits = 16;
            byte[] data = null;
            // The loop stops once eight bytes or fewer remain.
            while (reader.BaseStream.Position < reader.BaseStream.Length - 8L)
            {
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    reader.ReadInt16();
                    channels = reader.ReadInt16();
                    rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                    // fmt chunks longer than 16 bytes carry extra fields, skipped so the next
                    // chunk header is read in place.
                    if (size > 16) reader.ReadBytes(size - 16);
                }
                else if (id == "data")
                {
                    data = reader.ReadBytes(size);
                    break;
                }
                else
                {
                    reader.ReadBytes(size);
                }
            }
            if (data == null || bits != 16)
            {
                Plugin.Log.LogError($"Shockwave: sound {name} isn't 16-bit PCM.");
                return null;
            }
            int count = data.Length / 2;
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
                samples[i] = System.BitConverter.ToInt16(data, i * 2) / 32768f;
            // The length is in frames: 88200 interleaved stereo values make 44100 frames.
            AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
