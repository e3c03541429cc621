// Stand-ins for the small outside packages the game uses: Cinemachine's free-look camera rig, MaterialUI's
// ripple effect and the REFERENCE.UI loading overlay. They keep what they are told and draw nothing.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineFreeLook : MonoBehaviour
    {
        public Transform m_Follow;
        public Transform m_LookAt;
    }
}

namespace MaterialUI
{
    public class RippleConfig : Behaviour { }
}

namespace REFERENCE.UI
{
    public static class SceneLoadingOverlay
    {
        public static bool visible = true;

        public static void Hide()
        {
            visible = false;
        }
    }
}
