namespace MacroTrader.Domain
{
    /// <summary>
    /// One documentation link of a demo item. DemoItem lists none, so nothing reads its members.
    /// </summary>
    public class DocumentationLink
    {
    }
}
