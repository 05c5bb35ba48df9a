// Plain stand-in of the Godot API for building and running the client without the engine:
// audio buses, streams and players keep their settings; no sound is made.
#nullable disable
namespace Godot;

public static class AudioServer
{
    private sealed class Bus
    {
        public string Name = "";
        public float VolumeDb;
        public bool Mute;
        public string Send = "";
    }

    private static readonly List<Bus> _buses = new() { new Bus { Name = "Master" } };

    public static int BusCount => _buses.Count;

    /// <summary>Adds a bus named "New Bus" at the position (-1: at the end).</summary>
    public static void AddBus(int atPosition = -1)
    {
        var bus = new Bus { Name = "New Bus", Send = "Master" };
        if (atPosition < 0 || atPosition >= _buses.Count) _buses.Add(bus);
        else _buses.Insert(atPosition, bus);
    }

    /// <summary>The index of the bus with the name, or -1.</summary>
    public static int GetBusIndex(StringName busName) => _buses.FindIndex(b => b.Name == busName);

    public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => _buses[busIdx].Send = send;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => _buses[busIdx].VolumeDb = volumeDb;
    public static void SetBusMute(int busIdx, bool enable) => _buses[busIdx].Mute = enable;
}

public partial class AudioStream : Resource
{
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
}

/// <summary>A player node: Play and Stop set <see cref="Playing"/>; the position counts time since Play.</summary>
public partial class AudioStreamPlayer : Node
{
    private AudioStream _stream;
    private bool _playing;
    private float _from;
    private ulong _startMsec;

    public StringName Bus { get; set; } = "Master";
    public float PitchScale { get; set; } = 1f;
    public float VolumeDb { get; set; }

    /// <summary>Setting another stream stops the player.</summary>
    public AudioStream Stream
    {
        get => _stream;
        set { Stop(); _stream = value; }
    }

    public bool Playing => _playing;

    public void Play(float fromPosition = 0f)
    {
        if (_stream == null) return;
        _playing = true;
        _from = fromPosition;
        _startMsec = Time.GetTicksMsec();
    }

    public void Stop() => _playing = false;

    /// <summary>Seconds into the stream while playing, else 0.</summary>
    public float GetPlaybackPosition() => _playing ? _from + (Time.GetTicksMsec() - _startMsec) / 1000f * PitchScale : 0f;
}
