/*
 * Kinds of documentation link; Wiki is 0, the default value, and Video is 4.
 */
namespace MacroTrader.Domain
{
    public enum DocumentationLinkType
    {
        Wiki,
        DemoPageSource,
        ControlSource,
        StyleSource,
        Video
    }
}
