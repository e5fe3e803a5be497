/*
 * Lets TryAcquire succeed once per frame value and refuses repeats of the last granted frame.
 */
namespace LocalSuteraSwap;

internal sealed class AttachmentBudget
{
    private int lastFrame = -1;
    internal bool TryAcquire(int frame)
    {
        if (lastFrame == frame) return false;
        lastFrame = frame;
        return true;
    }
}
