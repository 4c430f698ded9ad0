namespace CyveTix
{
    // Where the XP card sits: right of the hotbar slots, at the HUD root's top-left, or under
    // the food bar.
    public enum XpBarAnchor
    {
        RightOfSlots,
        TopLeft,
        UnderFoodBar,
    }
}
