/*
 * Reports a change when selection toggles, or when the index moves while selected.
 */
namespace LocalSuteraSwap;

static class OutfitSelection
{
    internal static bool Changed(bool wasSelected, int previousIndex, bool selected, int index) => wasSelected != selected || (selected && previousIndex != index);
}
