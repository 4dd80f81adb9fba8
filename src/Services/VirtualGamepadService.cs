/*
 * Drives a virtual gamepad through the HIDMaestro library, creating the controller on first use
 * and reporting forward motion as either the left stick's vertical axis or the right trigger.
 * Every public call takes one lock, so creation, state updates and disposal never interleave. The
 * first creation removes every existing virtual controller once per instance, then loads the
 * profiles, installs the driver, creates a controller from the named profile and centers its
 * sticks. Dispose releases the controller and the context; a later call builds them again but
 * skips the removal step.
 */
using HIDMaestro;

namespace QuaroRia.Services;

public sealed class VirtualGamepadService : IDisposable
{
    private const string DefaultProfileId = "xbox-one-original";

    private readonly object _syncRoot = new();
    private HMContext? _context;
    private HMController? _controller;
    private bool _startupCleanupCompleted;

    public void Enable()
    {
        lock (_syncRoot)
        {
            EnsureController();
        }
    }

    public void SetForward(float value)
    {
        // Maps 0..1 onto a stick value falling from 0.5 to 0: an input of 0.6 gives 0.5 - 0.3 =
        // 0.2, and anything outside the range is clamped first.
        var leftStickY = 0.5f - Math.Clamp(value, 0f, 1f) / 2f;

        lock (_syncRoot)
        {
            SubmitState(EnsureController(), leftStickY, 0f);
        }
    }

    public void SetRightTrigger(float value)
    {
        var rightTrigger = Math.Clamp(value, 0f, 1f);

        lock (_syncRoot)
        {
            SubmitState(EnsureController(), 0.5f, rightTrigger);
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            DisposeControllerState();
        }
    }

    private HMController EnsureController()
    {
        if (_controller != null)
        {
            return _controller;
        }

        if (!_startupCleanupCompleted)
        {
            HMContext.RemoveAllVirtualControllers();
            _startupCleanupCompleted = true;
        }

        _context ??= new HMContext();
        _context.LoadDefaultProfiles();
        _context.InstallDriver();

        var profile = _context.GetProfile(DefaultProfileId)
            ?? throw new InvalidOperationException("HIDMaestro Xbox One profile was not found.");
        _controller = _context.CreateController(profile);
        SubmitState(_controller, 0.5f, 0f);
        return _controller;
    }

    private static void SubmitState(
        HMController controller,
        float leftStickY,
        float rightTrigger)
    {
        var state = new HMGamepadState
        {
            Axes = HMGamepadStateHelpers.StandardAxes(
                controller.Profile,
                leftStickX: 0.5f,
                leftStickY: leftStickY,
                rightStickX: 0.5f,
                rightStickY: 0.5f,
                leftTrigger: 0f,
                rightTrigger: rightTrigger),
        };

        controller.SubmitState(ref state);
    }

    private void DisposeControllerState()
    {
        _controller?.Dispose();
        _controller = null;
        _context?.Dispose();
        _context = null;
    }
}
