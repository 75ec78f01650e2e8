/*
 * Each LateUpdate rescales the listed visuals by the ratio of this object's current X scale to its
 * X scale at Init, starting from each visual's own scale at Init.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    // 壊れる柱: 当たり判定 (このオブジェクト) の縮みに合わせて、
    // 見た目のオブジェクトも Init 時の大きさからの比率で縮める
    internal class CrumbleVisualSync : MonoBehaviour
    {
        readonly List<(Transform Visual, Vector3 InitialScale)> _visuals = new List<(Transform, Vector3)>();
        float _initialSize;

        public void Init(IEnumerable<Transform> visuals)
        {
            _initialSize = transform.localScale.x;
            foreach (Transform visual in visuals)
                _visuals.Add((visual, visual.localScale));
        }

        void LateUpdate()
        {
            if (_initialSize <= 0f) return;
            // Example: X scale 4 at Init and 3 now gives 0.75, so a visual that started at (2,2,2)
            // becomes (1.5,1.5,1.5).
            float ratio = transform.localScale.x / _initialSize;
            foreach ((Transform visual, Vector3 initial) in _visuals)
                if (visual != null) visual.localScale = initial * ratio;
        }
    }
}
