namespace Brimevel.Iconsee
{
    // Values of the Language option.
    public enum LanguageMode { Auto, English, Russian }

    // Values of the TeamPanelPosition option.
    public enum TeamPanelPlacement { BelowMap, LeftOfMap }
}
