// Stand-in for the HIDMaestro virtual gamepad SDK, which is not served. It holds only what
// VirtualGamepadService calls. No driver is installed and no controller reaches Windows: it lets
// the gamepad code run.
namespace HIDMaestro;

public sealed class HMProfile(string id)
{
    public string Id { get; } = id;
}

public sealed class HMContext : IDisposable
{
    private readonly List<HMProfile> _profiles = [];

    public static void RemoveAllVirtualControllers()
    {
    }

    public void LoadDefaultProfiles()
    {
        if (_profiles.Count == 0)
        {
            _profiles.Add(new HMProfile("xbox-one-original"));
        }
    }

    public void InstallDriver()
    {
    }

    public HMProfile? GetProfile(string id) => _profiles.Find(profile => profile.Id == id);

    public HMController CreateController(HMProfile profile) => new(profile);

    public void Dispose()
    {
    }
}

public sealed class HMController(HMProfile profile) : IDisposable
{
    public HMProfile Profile { get; } = profile;

    public void SubmitState(ref HMGamepadState state)
    {
    }

    public void Dispose()
    {
    }
}

public struct HMGamepadState
{
    public float[] Axes { get; set; }
}

public static class HMGamepadStateHelpers
{
    public static float[] StandardAxes(
        HMProfile profile,
        float leftStickX,
        float leftStickY,
        float rightStickX,
        float rightStickY,
        float leftTrigger,
        float rightTrigger) =>
        [leftStickX, leftStickY, rightStickX, rightStickY, leftTrigger, rightTrigger];
}
