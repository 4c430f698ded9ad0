namespace CyveTix
{
    // Which sections of a two-column item tooltip may join the left column after the combat
    // section: the set bonus, then magic effects; the set bonus only; or the UI mod's own split.
    public enum ItemTipLeftOverflow
    {
        SetThenMagic,
        Set,
        SplitEqually,
    }
}
