namespace RalriRix;

internal static partial class SelfTests
{
    /// <summary>
    /// Passes when the action throws T; returning normally throws with the check's name, as Ok
    /// does, and any other exception propagates.
    /// </summary>
    private static void Throws<T>(string name, Action action) where T : Exception
    {
        try { action(); }
        catch (T) { return; }
        throw new Exception(name);
    }
}
