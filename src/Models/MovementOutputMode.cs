namespace QuaroRia.Models;

/// <summary>
/// Specifies the virtual-input route used for bicycle movement.
/// </summary>
public enum MovementOutputMode
{
    /// <summary>
    /// The left stick's Y axis carries forward movement.
    /// </summary>
    Gamepad,
    /// <summary>
    /// Uses right trigger pressure, with the left stick held centred.
    /// </summary>
    GamepadRightTrigger,
    VrChatOsc,
    WKey,
}
