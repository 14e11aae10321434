// Stand-in for the Input System's controls. Plain: holds the values set on it.

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : UnityEngine.InputSystem.InputControl { }
    public class StickControl : UnityEngine.InputSystem.InputControl { }
    public class DpadControl : UnityEngine.InputSystem.InputControl { }
}
