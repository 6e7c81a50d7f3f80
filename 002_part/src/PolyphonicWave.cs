/*
 * Plays one in-memory WAV clip on a small pool of voices, so rapid keystroke clicks overlap
 * instead of waiting for each other. Each voice is a SoundPlayer over its own copy of the bytes
 * and counts as busy until the clip length has passed; Play takes a free voice, or drops the
 * call when none is free. The caller owns Stream and disposes it after the player. Under Mono the
 * voices sound together; on Windows SoundPlayer has one sound per process, so a cue cuts the last.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;

internal sealed class PolyphonicWave : IDisposable
{
    const int Voices = 8;
    SoundPlayer[] voices = new SoundPlayer[0];
    long[] busyUntil = new long[Voices];
    int next, clipMs;
    public Stream Stream { get; set; }
    public int AvailableVoices { get { return voices.Length; } }
    public int Submitted { get; private set; }
    public int BusyDrops { get; private set; }
    public PolyphonicWave(Stream wav) { Stream = wav; }

    /// <summary>
    /// Reads the whole current Stream from its start. The clip length comes from the byte rate at
    /// offset 28 of the canonical 44-byte header. A failed load leaves no voices.
    /// </summary>
    public void Load()
    {
        Stop(); Release();
        Stream.Position = 0; var copy = new MemoryStream(); Stream.CopyTo(copy); Stream.Position = 0;
        byte[] bytes = copy.ToArray(); if (bytes.Length < 44) return;
        clipMs = (int)((bytes.Length - 44) * 1000L / Math.Max(1, BitConverter.ToInt32(bytes, 28))) + 1;
        var loaded = new SoundPlayer[Voices];
        try { for (int i = 0; i < Voices; i++) { loaded[i] = new SoundPlayer(new MemoryStream(bytes, false)); loaded[i].Load(); } }
        catch (Exception) { foreach (var p in loaded) if (p != null) { p.Stream.Dispose(); p.Dispose(); } return; }
        voices = loaded;
    }

    /// <summary>Starts the clip on the next free voice and returns at once.</summary>
    public void Play()
    {
        long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; if (voices.Length == 0) return;
        for (int tried = 0; tried < voices.Length; tried++, next = (next + 1) % voices.Length)
        {
            if (busyUntil[next] > now) continue;
            busyUntil[next] = now + clipMs; voices[next].Play(); next = (next + 1) % voices.Length; Submitted++; return;
        }
        BusyDrops++;
    }

    /// <summary>
    /// Plays and waits for the clip length; SoundPlayer.PlaySync is not used because it never
    /// returns on some audio back ends.
    /// </summary>
    public void PlaySync() { Play(); Thread.Sleep(Math.Min(1000, clipMs)); }

    public void Stop() { foreach (var p in voices) p.Stop(); Array.Clear(busyUntil, 0, Voices); }

    void Release() { foreach (var p in voices) { p.Stream.Dispose(); p.Dispose(); } voices = new SoundPlayer[0]; }

    public void Dispose() { Stop(); Release(); }
}
