/*
 * Calls Animate each frame with seconds since this component's first Update.
 */
using UnityEngine;

namespace DoomLoader.Unity
{
    public sealed class TextureAnimator : MonoBehaviour
    {
        public LevelBuilder Builder;
        float _start = -1f;

        void Update()
        {
            if (Builder == null) return;
            if (_start < 0f) _start = Time.time;
            Builder.Animate(Time.time - _start);
        }
    }
}
