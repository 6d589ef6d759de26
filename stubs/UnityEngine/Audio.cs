// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour { }

    // A clip "plays" as state only: time runs with the frames; no sound is output.
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float time { get; set; }
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }

        public void Play() { if (clip != null) isPlaying = true; }
        public void Stop() { isPlaying = false; time = 0; }

        internal void Advance(float dt)
        {
            if (!isPlaying) return;
            if (clip == null) { Stop(); return; }
            time += dt * System.Math.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0) time %= clip.length; else Stop();
        }
    }
}
