namespace Bridge.Kit.Ipc;

/// <summary>
/// The base of an app's list of method names; each app keeps its names as constants of its own.
/// </summary>
public abstract class Methods
{
    protected Methods()
    {
    }
}
