// Stand-in for the Rocky companion mod: its instance, whether he is awake, and the path-planning
// fields the plugin resets after a flight.
using UnityEngine;

namespace RockyCompanion
{
    public class Rocky : MonoBehaviour
    {
        public static Rocky Instance { get; private set; }
        public bool IsAwake { get; set; } = true;
        private Vector3[] _path = new Vector3[0];
        private float _nextPath = 5f, _stuck = 1f;
        private Vector3 _lastPos;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
