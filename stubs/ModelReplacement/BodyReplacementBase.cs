// Stand-in for a player-model replacement mod: a replacement body whose avatar copies the rotations
// of the player's body bones onto the replacement model's bones of the same names once a frame.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public class BodyReplacementBase : MonoBehaviour
    {
        public AvatarUpdater avatar { get; private set; }

        /// <summary>Stand-in setup: the model whose bones follow the player's body.</summary>
        public void Assign(Transform model) => avatar = new AvatarUpdater(GetComponent<PlayerControllerB>().thisPlayerModel, model);

        private void LateUpdate() => avatar?.Update();
    }

    public class AvatarUpdater
    {
        private readonly SkinnedMeshRenderer _player;
        private readonly Dictionary<string, Transform> _bones = new();

        public AvatarUpdater(SkinnedMeshRenderer player, Transform model)
        {
            _player = player;
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) _bones[t.name] = t;
        }

        public void Update()
        {
            foreach (Transform b in _player.bones)
                if (b != null && _bones.TryGetValue(b.name, out Transform mine)) mine.localRotation = b.localRotation;
        }
    }
}
