// Stand-in for the Unity engine's video player (there is no engine here): it plays nothing for a
// length the host sets, then reports its loop point once.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        /// <summary>Stand-in only: seconds the video lasts.</summary>
        public double length = 3.0;

        public double time { get; private set; }

        bool _ended;

        void Update()
        {
            if (_ended) return;
            time += Time.deltaTime;
            if (time < length) return;
            _ended = true;
            loopPointReached?.Invoke(this);
        }
    }
}
