// Stand-in for Unity's Input System package (namespace UnityEngine.InputSystem). Plain: holds the values set on it.

namespace UnityEngine.InputSystem
{
    public class InputControl { }
    public class InputDevice : InputControl { }
    public class Keyboard : InputDevice { }
    public class Mouse : InputDevice { }
    public class Gamepad : InputDevice { }
}
