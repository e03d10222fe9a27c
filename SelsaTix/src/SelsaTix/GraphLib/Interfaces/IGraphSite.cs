namespace SelsaTix.GraphLib.Interfaces
{
    /// <summary>
    /// Marks a canvas that shapes can be sited on. Shapes take a site in a constructor but do not
    /// keep it, because the canvas that adds a shape is what draws and moves it; so the interface
    /// asks nothing of the site.
    /// </summary>
    public interface IGraphSite
    {
    }
}
