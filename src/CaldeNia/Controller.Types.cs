using UnityEngine;

namespace CaldeNia
{
    public partial class Controller : MonoBehaviour
    {
        //활 단계
        private enum BowPhase
        {
            /// <summary>
            /// None is the default value, so an unset phase reads as no bow action.
            /// </summary>
            None,
            Draw,
            Hold,
            Fire,
        }

        //판정 라인 구조체.
        private struct SkinnedPair
        {
            //축1, 축2
            public Vector3 AxisRight;
            /// <summary>
            /// A default struct leaves every axis, offset, range and radius zero.
            /// </summary>
            public Vector3 AxisLeft;

            //오프셋1, 오프셋2
            public Vector3 OffsetRight;
            public Vector3 OffsetLeft;

            //판정 거리 범위.
            public Vector2 RangeRight;
            public Vector2 RangeLeft;

            //판정 반경
            public float RadiusRight;
            public float RadiusLeft;

        }
    }
}
