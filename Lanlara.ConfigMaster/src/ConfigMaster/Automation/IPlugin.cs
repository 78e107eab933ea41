namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// A desktop plug-in: built by the host with its parameterless constructor, given the
    /// Application once, and unloaded when the program ends.
    /// </summary>
    public interface IPlugin
    {
        Application Application { set; }
        string Name { get; }
        string Version { get; }
        void Unload();
    }
}
